#!/usr/bin/env python3
# Stand-in for the published Flowseal lists (raw.githubusercontent.com/.../.service/), Discord's
# gateway and YouTube's generate_204: an HTTPS server on 127.0.0.1:443 that serves version.txt,
# ipset-service.txt and hosts from this folder and answers the two probes with their status.
# Argument: the folder that holds cert.pem and key.pem (made by the start script).
import http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
lists = "/Flowseal/zapret-discord-youtube/main/.service/"


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host, name = self.headers.get("Host", "").split(":")[0], self.path[len(lists):]
        if host == "raw.githubusercontent.com" and self.path.startswith(lists) and name in ("version.txt", "ipset-service.txt", "hosts"):
            with open(os.path.join(here, name), "rb") as f:
                self.reply(200, f.read())
        elif host == "discord.com" and self.path == "/api/v10/gateway":
            self.reply(200, b'{"url":"wss://gateway.discord.gg"}')
        elif host == "www.youtube.com" and self.path == "/generate_204":
            self.reply(204, b"")
        else:
            self.reply(404, b"")

    def reply(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(sys.argv[1], "cert.pem"), os.path.join(sys.argv[1], "key.pem"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
