/*
 * Maintains a local install of the winws tool, built from one pinned release archive that must
 * match a SHA-256 hash. ReadBundle pulls the strategy scripts out of the archive as argument
 * strings and keeps the bin and lists files in memory. Prepare writes those files under Program
 * Files and checks the executables. winws then runs either as a child process or as a Windows
 * service. Execute is the entry point: it runs one named action and returns the current state and
 * a message. Settings are checked against the loaded bundle, saved to settings.json, and written
 * into the lists and bin folders by ApplyFiles before each start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Web.Script.Serialization;


/// <summary>
/// Dispose stops any winws child started by StartManual and releases the shared HttpClient.
/// </summary>
internal sealed class ZapretEngine : IDisposable {
    internal const string UpstreamVersion = "1.10.4";
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Matches "general" alone or "general" followed by a bracketed suffix of upper-case letters,
    /// digits and spaces, for example "general (ALT 2)".
    /// </summary>
    static readonly Regex Strategy = new Regex("^general(?: \\([A-Z0-9 ]+\\))?$");
    /// <summary>
    /// Allows only a flat file name of letters, digits and underscores ending in .bin, so a chosen
    /// template name cannot contain a path separator.
    /// </summary>
    static readonly Regex BinName = new Regex("^[a-z0-9_]+\\.bin$", RegexOptions.IgnoreCase);
    const string ServiceName = "RZapret";
    const string Project = "https://raw.githubusercontent.com/Flowseal/zapret-discord-youtube/main/.service/";
    const string RootEntry = "zapret-discord-youtube-" + UpstreamVersion + "/";
    const string UpstreamArchive = "zapret-discord-youtube-" + UpstreamVersion + ".zip";
    const string UpstreamSha256 = "291AF673BD0238506F9548E0E94CA0ABF244000F4C9A06960544FB01C5F97B34";
    const string UpstreamDownload = "https://github.com/Flowseal/zapret-discord-youtube/releases/download/" + UpstreamVersion + "/" + UpstreamArchive;
    const string DisabledIpSet = "203.0.113.113/32\r\n";
    /// <summary>
    /// Bundle entries keyed by their path inside the archive root, such as "bin/winws.exe",
    /// compared case-insensitively. They are used to install files, to verify exe/dll/sys hashes
    /// and to supply fake templates.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Strategy name mapped to its winws argument string, which still contains the %BIN%, %LISTS%,
    /// %GameFilterTCP% and %GameFilterUDP% placeholders that Arguments fills in.
    /// </summary>
    readonly Dictionary<string, string> profiles = new Dictionary<string, string>(StringComparer.Ordinal);
    readonly string root;
    readonly string settingsPath;
    readonly bool test;
    /// <summary>
    /// The winws child started by StartManual, or null. manualProfile holds its profile so State
    /// can report it.
    /// </summary>
    Process manual;
    string manualProfile;
    Settings settings;

    /// <summary>
    /// Lower-case property names are the JSON keys used by JavaScriptSerializer. Validate limits
    /// game to disabled/all/tcp/udp and ipset to none/any/loaded; an empty fake name means the
    /// bundle's own ACTIVE_ file.
    /// </summary>
    internal sealed class Settings {
        public string profile { get; set; }
        public string game { get; set; }
        public string tcp { get; set; }
        public string udp { get; set; }
        public string ipset { get; set; }
        public bool auto { get; set; }
        public string discordFake { get; set; }
        public string gameFake { get; set; }
    }

    /// <summary>
    /// Normalises a comma-separated list of ports or ranges. Each part is trimmed and rebuilt from
    /// parsed integers. Example: "443, 1024-65535" becomes "443,1024-65535", "0080-80" becomes
    /// "80", and "0", "65536" or "90-80" throw. Empty input or input longer than 90 characters is
    /// rejected before parsing.
    /// </summary>
    static string Ports(string value) {
        if(String.IsNullOrEmpty(value) || value.Length > 90) throw new ArgumentException("Укажи порт от 1 до 65535 или диапазон.");
        string[] parts = value.Split(',');
        for(int i=0;i<parts.Length;i++) {
            Match m=Regex.Match(parts[i].Trim(), @"^(\d{1,5})(?:-(\d{1,5}))?$", RegexOptions.CultureInvariant);
            int a,b;
            // a<1, b>65535 and a<=b together bound both ends of the range. A single port reuses
            // group 1 as b, so a==b.
            if(!m.Success || !int.TryParse(m.Groups[1].Value,out a) || !int.TryParse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value,out b) || a<1 || b>65535 || a>b) throw new ArgumentException("Укажи порт от 1 до 65535 или диапазон.");
            parts[i]=(a==b?a.ToString():a+"-"+b);
        }
        return String.Join(",", parts);
    }

    /// <summary>
    /// Profiles must already be loaded, because the profile name is looked up there. This call
    /// mutates value by replacing tcp and udp with their normalised form. A null field fails: a
    /// null game or ipset is not in its allowed list, and a null fake is rejected explicitly.
    /// </summary>
    void Validate(Settings value) {
        if(value == null || value.profile == null || !profiles.ContainsKey(value.profile) || !new[] {"disabled","all","tcp","udp"}.Contains(value.game) || !new[] {"none","any","loaded"}.Contains(value.ipset)) throw new ArgumentException("Неизвестный профиль или режим.");
        value.tcp = Ports(value.tcp);
        value.udp = Ports(value.udp);
        // A fake name must be empty or name an existing bundle .bin file. Names starting with
        // ACTIVE_ are refused because those are the targets that ApplyFake overwrites.
        foreach(string fake in new[] {value.discordFake, value.gameFake}) if(fake == null || (fake.Length > 0 && (!BinName.IsMatch(fake) || fake.StartsWith("ACTIVE_", StringComparison.OrdinalIgnoreCase) || !files.ContainsKey("bin/" + fake)))) throw new ArgumentException("Неизвестный шаблон.");
    }

    /// <summary>
    /// testRoot replaces the Program Files location. The defaults apply only when settings.json is
    /// absent. If the file exists, the bundle is read first because Validate needs profiles and
    /// files, and an invalid file makes the constructor throw instead of falling back to the
    /// defaults.
    /// </summary>
    internal ZapretEngine(string testRoot = null) {
        test = testRoot != null;
        root=testRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"R Zapret","engine-"+UpstreamVersion);
        settingsPath=Path.Combine(root,"settings.json");
        settings=new Settings {profile="general",game="disabled",tcp="1024-65535",udp="1024-65535",ipset="none",auto=true,discordFake="",gameFake=""};
        RejectReparse(root);
        if(File.Exists(settingsPath)) {
            ReadBundle();
            Settings loaded=Json.Deserialize<Settings>(File.ReadAllText(settingsPath,Utf8));
            Validate(loaded);
            settings=loaded;
        }
        // Used for probes and raw downloads: no proxy, no redirects, a 6-second timeout and a 4
        // MiB response cap.
        network=new HttpClient(new HttpClientHandler { UseProxy=false, AllowAutoRedirect=false }) {Timeout=TimeSpan.FromSeconds(6), MaxResponseContentBufferSize=4194304};
    }

    string Binary { get { return Path.Combine(root,"bin","winws.exe"); } }
    /// <summary>
    /// Returns early once all 22 profiles are loaded. Otherwise it clears both maps and rebuilds
    /// them from the archive, which is kept in root's parent folder. Every entry must sit under
    /// RootEntry or the whole bundle is rejected.
    /// </summary>
    void ReadBundle() {
        if(profiles.Count == 22) return;
        profiles.Clear(); files.Clear();
        string download=Path.Combine(Path.GetDirectoryName(root),UpstreamArchive);
        using(MemoryStream stream=new MemoryStream(LoadArchive(download),false)) using(ZipArchive archive=new ZipArchive(stream,ZipArchiveMode.Read))
            foreach(ZipArchiveEntry entry in archive.Entries) {
                if(!entry.FullName.StartsWith(RootEntry,StringComparison.Ordinal)) throw new InvalidDataException("Неизвестный путь в архиве.");
                string name=entry.FullName.Substring(RootEntry.Length);
                string stem=Path.GetFileNameWithoutExtension(name);
                bool strategy=name.EndsWith(".bat",StringComparison.Ordinal) && Strategy.IsMatch(stem);
                // Keeps only direct children of bin and lists; the patterns contain no slash, so
                // nested folders and bare directory entries such as "bin/" are skipped.
                bool wanted=Regex.IsMatch(name,@"^(?:bin/[a-z0-9_.]+|lists/[a-z0-9_.-]+)$",RegexOptions.IgnoreCase);
                if(!strategy && !wanted) continue;
                byte[] bytes;
                using(Stream input=entry.Open()) using(MemoryStream memory=new MemoryStream()) { input.CopyTo(memory); bytes=memory.ToArray(); }
                if(!strategy) { files.Add(name,bytes); continue; }
                string script=Utf8.GetString(bytes);
                // Finds the first line starting with "start" that launches "%BIN%winws.exe". It
                // captures the rest of that line plus the non-empty lines that follow, which hold
                // the batch continuation lines.
                Match command=Regex.Match(script,@"(?im)^start[^\r\n]*?""%BIN%winws\.exe""([^\r\n]*(?:\r?\n[^\r\n]+)*)");
                if(!command.Success) throw new InvalidDataException("Нет команды для "+stem);
                // Joins continuations: a caret at the end of a line, plus the line break and the
                // indentation around it, becomes one space. Example: "--wf-tcp=80,443 ^\r\n
                // --filter-udp=x" becomes "--wf-tcp=80,443 --filter-udp=x". Caret-escaped
                // exclamation marks are then unescaped.
                string args=Regex.Replace(command.Groups[1].Value,@"\^[ \t]*\r?\n[ \t]*"," ").Replace("^!","!").Trim();
                string leftover=Regex.Replace(args,@"%(?:BIN|LISTS|GameFilterTCP|GameFilterUDP)%","");
                // Once the known placeholders are removed, any remaining %, ^ or line break means
                // batch syntax this parser cannot turn into plain arguments.
                if(!args.StartsWith("--wf-tcp=",StringComparison.Ordinal) || leftover.IndexOfAny(new[]{'\r','\n','%','^'}) >= 0) throw new InvalidDataException("Неподдерживаемый профиль "+stem);
                profiles.Add(stem,args);
            }
        // Dictionary.Add throws on a repeated name. With the exact count of 22 and the presence of
        // winws.exe, this confirms the archive has the expected layout.
        if(profiles.Count != 22 || !files.ContainsKey("bin/winws.exe")) throw new InvalidDataException("Неполный пакет Flowseal.");
    }
    /// <summary>
    /// Looks in the target folder, then the application folder, then the user's Downloads. A
    /// candidate must have the exact byte size before it is hashed. A valid copy found elsewhere is
    /// copied to path, so later loads find it first.
    /// </summary>
    byte[] LoadArchive(string path) {
        string downloads=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
        foreach(string folder in new[] {Path.GetDirectoryName(path),AppDomain.CurrentDomain.BaseDirectory,downloads}) {
            string candidate=Path.Combine(folder,UpstreamArchive);
            if(!File.Exists(candidate) || new FileInfo(candidate).Length != 1518649) continue;
            byte[] existing=File.ReadAllBytes(candidate);
            if(!ValidArchive(existing)) continue;
            if(candidate != path) {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Write(path,existing);
            }
            return existing;
        }
        // Outside test mode it downloads the release. Only network errors and timeouts fall
        // through to the final IOException; a hash mismatch propagates as InvalidDataException.
        if(!test) try {
            using(HttpClient client=new HttpClient {Timeout=TimeSpan.FromSeconds(24),MaxResponseContentBufferSize=2097152}) {
                byte[] bytes=client.GetByteArrayAsync(UpstreamDownload).GetAwaiter().GetResult();
                if(!ValidArchive(bytes)) throw new InvalidDataException("Контрольная сумма пакета Flowseal не совпала.");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Write(path,bytes);
                return bytes;
            }
        } catch(HttpRequestException) {} catch(TaskCanceledException) {}
        throw new IOException("Не удалось получить Flowseal "+UpstreamVersion+". Скачай оригинальный "+UpstreamArchive+" с GitHub и положи его рядом с R Zapret.exe.");
    }
    /// <summary>
    /// BitConverter produces upper-case hex pairs separated by dashes. With the dashes removed, the
    /// string compares directly with the upper-case constant.
    /// </summary>
    static bool ValidArchive(byte[] bytes) { using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","")==UpstreamSha256; }
    /// <summary>
    /// Walks from path up to the drive root. Levels that do not exist yet are skipped; any existing
    /// junction or symbolic link in the chain throws.
    /// </summary>
    static void RejectReparse(string path) {
        for(DirectoryInfo info=new DirectoryInfo(path); info!=null; info=info.Parent)
            if(info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка R Zapret находится по ссылке.");
    }
    /// <summary>
    /// Installs only when root is missing and never rewrites an existing root. It always re-checks
    /// that exe, dll and sys files match the bundle bytes; list files and other files are not
    /// compared.
    /// </summary>
    void Prepare() {
        RejectReparse(root); ReadBundle();
        if(!Directory.Exists(root)) {
            string parent=Path.GetDirectoryName(root);
            Directory.CreateDirectory(parent);
            // Files are first written to a uniquely named sibling and then moved into place, so
            // root never appears half-written. The finally block deletes the sibling if the move
            // did not happen.
            string temp=Path.Combine(parent,"install-"+Guid.NewGuid().ToString("N"));
            try {
                foreach(KeyValuePair<string,byte[]> file in files) {
                    string target=Path.Combine(temp,file.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target,file.Value);
                }
                // Written after the bundle files, so this content replaces any bundle entry with
                // the same name.
                File.WriteAllText(Path.Combine(temp,"lists","list-general-user.txt"),"# User hosts\r\ndomain.example.abc\r\n",Utf8);
                File.WriteAllText(Path.Combine(temp,"lists","list-exclude-user.txt"),"domain.example.abc\r\n",Utf8);
                File.WriteAllText(Path.Combine(temp,"lists","ipset-exclude-user.txt"),DisabledIpSet,Utf8);
                Directory.Move(temp,root);
            } finally { if(Directory.Exists(temp)) Directory.Delete(temp,true); }
        }
        // Checked again inside root, since bin or lists could themselves be links even when root
        // is not.
        RejectReparse(Path.Combine(root,"bin")); RejectReparse(Path.Combine(root,"lists"));
        using(SHA256 sha=SHA256.Create()) foreach(KeyValuePair<string,byte[]> expected in files.Where(f => Regex.IsMatch(f.Key,@"\.(exe|dll|sys)$",RegexOptions.IgnoreCase))) {
            string path=Path.Combine(root,expected.Key);
            // The file on disk must exist, must not be a reparse point, and its hash must equal
            // the hash of the bundle's bytes.
            if(!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || !sha.ComputeHash(File.ReadAllBytes(path)).SequenceEqual(sha.ComputeHash(expected.Value))) throw new InvalidDataException("Повреждён компонент "+Path.GetFileName(path));
        }
    }
    /// <summary>
    /// Writes to a uniquely named sibling, then swaps it in with File.Replace or File.Move, so path
    /// never holds partial content. The finally block removes the sibling if the swap failed.
    /// </summary>
    static void Write(string path,byte[] bytes) {
        string temp=path+"."+Guid.NewGuid().ToString("N");
        try { File.WriteAllBytes(temp,bytes); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
        finally { if(File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// service is the profile recorded for the installed service, or "" when there is none. active
    /// is that service profile whenever a service is installed, otherwise the manual profile; it is
    /// "" when nothing runs.
    /// </summary>
    internal object State() {
        string owned=OwnedService();
        bool running=ServiceRunning() || (manual!=null && !manual.HasExited);
        return new { settings.profile, settings, service=owned, state=running ? "on" : "off", active=running ? (owned=="" ? manualProfile : owned) : "" };
    }
    /// <summary>
    /// Quotes one argument in the usual Windows command-line way: a run of backslashes before a
    /// quote or before the end is doubled, and each quote becomes \". Example: C:\a b\ gives "C:\a
    /// b\\" and a"b gives "a\"b".
    /// </summary>
    static string Quote(string value) { return "\"" + Regex.Replace(value,@"(\\*)(""|$)",m=>m.Groups[1].Value+m.Groups[1].Value+(m.Groups[2].Value=="\"" ? "\\\"" : "")) + "\""; }
    static void Sc(params string[] args) {
        // Every argument, including keywords such as "binPath=", goes through Quote. Standard
        // output is read to the end before WaitForExit so a full pipe cannot stall the child. A
        // non-zero exit code throws with sc's output.
        using(Process process=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"),String.Join(" ",args.Select(Quote))){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true})) {
            string output=process.StandardOutput.ReadToEnd(); process.WaitForExit(); if(process.ExitCode!=0) throw new IOException("Служба Windows: "+output.Trim());
        }
    }
    /// <summary>
    /// Refuses while any other winws process is alive, then waits up to 12 seconds for the Running
    /// state.
    /// </summary>
    void StartService() { GuardOtherWinws(); using(ServiceController controller=new ServiceController(ServiceName)) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(12)); } }
    /// <summary>
    /// Does nothing when the service is already stopped and does not send a second stop while one
    /// is pending.
    /// </summary>
    static void StopService() { using(ServiceController controller=new ServiceController(ServiceName)) { if(controller.Status==ServiceControllerStatus.Stopped) return; if(controller.Status!=ServiceControllerStatus.StopPending) controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(12)); } }
    /// <summary>
    /// OwnedService recognises the service by this prefix: the quoted winws path followed by a
    /// space.
    /// </summary>
    string ServiceCommand(string profile) { return Quote(Binary)+" "+Arguments(profile); }
    /// <summary>
    /// The order matters. Creation is refused if the service exists, the manual child is stopped,
    /// files are prepared and applied, and only then is the service created. The profile is stored
    /// in the registry value that OwnedService reads back. Any failure after creation stops and
    /// deletes the service before rethrowing.
    /// </summary>
    void Install() {
        if(OwnedService()!="" ) throw new InvalidOperationException("Служба уже установлена.");
        StopManual(); GuardOtherWinws(); Prepare(); ApplyFiles();
        Sc("create",ServiceName,"binPath=",ServiceCommand(settings.profile),"start=","auto","DisplayName=","R Zapret");
        try { using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\"+ServiceName,true)) key.SetValue("RZapretProfile",settings.profile); StartService(); }
        catch { StopService(); Sc("delete",ServiceName); throw; }
    }
    /// <summary>
    /// Throws for any live winws process other than the manual child, including one run by the
    /// service. Each Process handle is disposed.
    /// </summary>
    void GuardOtherWinws() {
        foreach(Process process in Process.GetProcessesByName("winws")) using(process) {
            if(!process.HasExited && (manual==null || manual.Id!=process.Id)) throw new InvalidOperationException("Уже запущена другая копия winws. Останови её перед запуском R Zapret.");
        }
    }
    /// <summary>
    /// Output from both streams is collected, and lines are added only while the buffer holds fewer
    /// than 2000 characters. A child that exits within 600 ms counts as a failed start. On any
    /// failure the child is killed if still running and disposed.
    /// </summary>
    void StartManual(string profile) {
        GuardOtherWinws();
        StringBuilder output=new StringBuilder();
        Process process=new Process { StartInfo=new ProcessStartInfo(Binary,Arguments(profile)) { WorkingDirectory=Path.GetDirectoryName(Binary),UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true } };
        // Output events arrive on pool threads, so appends to the shared buffer are locked.
        DataReceivedEventHandler record=(sender,e) => { lock(output) if(e.Data!=null && output.Length<2000) output.AppendLine(e.Data); };
        process.ErrorDataReceived+=record; process.OutputDataReceived+=record;
        bool started=false;
        try {
            started=process.Start();
            if(!started) throw new IOException("Не удалось запустить winws.");
            process.BeginErrorReadLine(); process.BeginOutputReadLine();
            // The call to WaitForExit without a timeout lets the asynchronous readers finish, so
            // the captured output is complete before it goes into the exception.
            if(process.WaitForExit(600)) { process.WaitForExit(); throw new IOException("winws завершился с кодом "+process.ExitCode+". "+output.ToString().Trim()); }
            manual=process; manualProfile=profile;
        } catch {
            if(started && !process.HasExited) process.Kill();
            process.Dispose(); throw;
        }
    }
    void StopManual() {
        if(manual==null) return;
        // If the child survives 5 seconds after Kill, this throws and manual stays set. Otherwise
        // the fields are cleared.
        if(!manual.HasExited) { manual.Kill(); if(!manual.WaitForExit(5000)) throw new IOException("winws не завершился после остановки."); }
        manual.Dispose(); manual=null; manualProfile=null;
    }
    /// <summary>
    /// Returns the elapsed milliseconds, never below 1, when the status code matches expected. It
    /// returns null on any other status, a network error or a timeout. Only headers are awaited.
    /// Connection: close stops a pooled connection from being reused after a profile switch.
    /// </summary>
    async Task<int?> Probe(string url,HttpStatusCode expected) {
        Stopwatch timer=Stopwatch.StartNew();
        using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Get,url)) {
            request.Headers.ConnectionClose=true;
            try { using(HttpResponseMessage response=await network.SendAsync(request,HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) return response.StatusCode==expected ? (int?)Math.Max(1,(int)timer.ElapsedMilliseconds) : null; }
            catch(HttpRequestException) { return null; } catch(TaskCanceledException) { return null; }
        }
    }
    internal sealed class Check { public int? discord { get; set; } public int? youtube { get; set; } }
    /// <summary>
    /// Both probes run at once. WhenAll keeps argument order, so index 0 is Discord and index 1 is
    /// YouTube.
    /// </summary>
    int?[] ProbeServices() {
        return Task.WhenAll(
            Probe("https://discord.com/api/v10/gateway",HttpStatusCode.OK),
            Probe("https://www.youtube.com/generate_204",HttpStatusCode.NoContent)
        ).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Refuses while the service runs. It records the profile of a running manual child, then
    /// starts, probes and stops each profile in turn. The finally block restarts the recorded
    /// profile. A failure on one profile ends the whole run.
    /// </summary>
    Dictionary<string,Check> TestProfiles() {
        if(ServiceRunning()) throw new InvalidOperationException("Останови службу R Zapret перед проверкой профилей.");
        string original=manual!=null && !manual.HasExited ? manualProfile : null;
        StopManual(); Prepare(); ApplyFiles(); Dictionary<string,Check> result=new Dictionary<string,Check>();
        try {
            foreach(string name in profiles.Keys) {
                StartManual(name); int?[] reached=ProbeServices();
                result.Add(name,new Check { discord=reached[0],youtube=reached[1] }); StopManual();
            }
        } finally { StopManual(); if(original!=null) StartManual(original); }
        return result;
    }
    /// <summary>
    /// Only reports: the trimmed remote text is parsed as a Version and compared with
    /// UpstreamVersion. Example: "1.10.5" is greater than 1.10.4, so a newer release is announced.
    /// </summary>
    string UpdateVersion() {
        string latest=network.GetStringAsync(Project+"version.txt").GetAwaiter().GetResult().Trim();
        Version latestVersion,installed=new Version(UpstreamVersion);
        if(!Version.TryParse(latest,out latestVersion)) throw new IOException("Сервер вернул неизвестный номер версии.");
        return latestVersion>installed ? "Доступен релиз Flowseal "+latest+"." : "Установлен актуальный пакет Flowseal "+UpstreamVersion+".";
    }
    /// <summary>
    /// Prepare runs first so Validate can look up profiles and files. Validate normalises next. The
    /// service command is rebuilt from the service's own recorded profile with the new port and
    /// game settings. settings.json is written last. On failure the previous settings, files and
    /// service command are restored before rethrowing.
    /// </summary>
    void Save(Settings next) {
        Prepare(); Validate(next); Settings previous=settings; settings=next;
        try {
            ApplyFiles(); string owned=OwnedService();
            if(owned!="") Sc("config",ServiceName,"binPath=",ServiceCommand(owned));
            Write(settingsPath,Utf8.GetBytes(Json.Serialize(settings)));
        } catch { settings=previous; ApplyFiles(); string owned=OwnedService(); if(owned!="") Sc("config",ServiceName,"binPath=",ServiceCommand(owned)); throw; }
    }
    /// <summary>
    /// In test mode only "state" is allowed. The result bundles the state after the action, a
    /// message, and profile test results, which are null except for "test".
    /// </summary>
    internal object Execute(string action,string payload) {
        if(test && action!="state") throw new InvalidOperationException("Тестовый режим.");
        string message=""; Dictionary<string,Check> testResult=null;
        switch(action) {
        // A serialise-and-deserialise copy keeps the live settings object unchanged if Save fails.
        case "select": ReadBundle(); string selected=Json.Deserialize<string>(payload); if(selected==null || !profiles.ContainsKey(selected)) throw new ArgumentException("Неизвестный профиль."); Settings current=Json.Deserialize<Settings>(Json.Serialize(settings)); current.profile=selected; Save(current); break;
        // The profile in the payload is ignored; only the "select" action changes it.
        case "settings": Settings next=Json.Deserialize<Settings>(payload); if(next==null) throw new ArgumentException("Нет настроек."); next.profile=settings.profile; Save(next); message="Настройки сохранены. Для работающего Zapret примени их перезапуском."; break;
        // Toggles. With a service installed, it stops the service if running and starts it
        // otherwise. Without one, it stops a running child, or else starts one with the current
        // profile.
        case "run":
            if(OwnedService()!="") { if(ServiceRunning()) StopService(); else { Prepare(); ApplyFiles(); StartService(); } }
            else if(manual!=null && !manual.HasExited) StopManual();
            else { StopManual(); Prepare(); ApplyFiles(); StartManual(settings.profile); }
            break;
        case "install": Install(); message="Служба Windows установлена и запущена."; break;
        case "remove":
            // The same message is returned whether or not a service existed.
            if(OwnedService()!="") { StopService(); Sc("delete",ServiceName); }
            message="Служба R Zapret удалена."; break;
        case "status": message=OwnedService()=="" ? "Служба не установлена." : ServiceRunning() ? "Служба работает." : "Служба установлена и остановлена."; break;
        case "test": testResult=TestProfiles(); break;
        case "ipset":
            Prepare();
            string list=network.GetStringAsync(Project+"ipset-service.txt").GetAwaiter().GetResult();
            // The download must contain at least one line shaped like an IPv4 address with a
            // prefix length. It is stored as the backup file that ipset mode "loaded" copies into
            // ipset-all.txt.
            if(!Regex.IsMatch(list,@"(?m)^\s*\d{1,3}(?:\.\d{1,3}){3}/\d+\s*$")) throw new IOException("Получен неизвестный формат IPSet.");
            Write(Path.Combine(root,"lists","ipset-all.txt.backup"),Utf8.GetBytes(list)); ApplyFiles(); message="Список IPSet обновлён."; break;
        case "hosts":
            string remote=network.GetStringAsync(Project+"hosts").GetAwaiter().GetResult();
            // Lines are trimmed, and blank lines and comment lines are dropped. The action fails
            // if nothing remains.
            string[] remoteLines=remote.Split('\n').Select(x => x.Trim()).Where(x => x.Length>0 && x[0]!='#').ToArray();
            if(remoteLines.Length==0) throw new IOException("Получен пустой список hosts.");
            HashSet<string> existing=new HashSet<string>(File.ReadAllText(Path.Combine(Environment.SystemDirectory,"drivers","etc","hosts")).Split('\n').Select(x => x.Trim()),StringComparer.OrdinalIgnoreCase);
            // Compares trimmed lines case-insensitively with the system hosts file. The remote
            // text is only saved to a preview and opened in Notepad; the hosts file is never
            // written.
            if(remoteLines.All(existing.Contains)) { message="Записи hosts уже актуальны."; break; }
            Prepare();
            string preview=Path.Combine(root,"hosts-preview.txt");
            Write(preview,Utf8.GetBytes(remote)); using(Process notepad=Process.Start(Path.Combine(Environment.SystemDirectory,"notepad.exe"),Quote(preview))) {}
            message="Открыл новые записи для просмотра. Системный hosts не изменён."; break;
        case "version": message=UpdateVersion(); break;
        // Probes with whatever is currently running and changes no state.
        case "diagnose":
            int?[] reached=ProbeServices();
            message="HTTPS: Discord "+(reached[0].HasValue ? "ответил" : "без ответа")+", YouTube "+(reached[1].HasValue ? "ответил" : "без ответа")+". Служба: "+(OwnedService()=="" ? "не установлена" : ServiceRunning() ? "работает" : "остановлена")+". Найдено процессов winws: "+CountWinws()+".";
            break;
        case "state": break;
        default: throw new ArgumentException("Неизвестное действие.");
        }
        return new { state=State(),message,test=testResult };
    }
    /// <summary>
    /// Disposes each handle and returns how many winws processes exist.
    /// </summary>
    static int CountWinws() { Process[] processes=Process.GetProcessesByName("winws"); foreach(Process process in processes) process.Dispose(); return processes.Length; }
    /// <summary>
    /// Checks that every profile's placeholders are fully replaced and that winws accepts its
    /// arguments in a dry run. It then sets game to "udp" with custom ports and checks the
    /// substitution. These changes stay in memory and are not saved.
    /// </summary>
    internal void SelfTest() {
        Prepare(); Validate(settings); ApplyFiles();
        foreach(string profile in profiles.Keys) { string arguments=Arguments(profile); if(arguments.Contains("%BIN%") || arguments.Contains("%LISTS%") || arguments.Contains("%GameFilter")) throw new InvalidDataException(profile); DryRun(profile); }
        settings.game="udp"; settings.udp=Ports("443, 1024-65535"); if(!Arguments("general").Contains("443,1024-65535")) throw new InvalidDataException("Игровой фильтр."); DryRun("general");
        // The InvalidDataException is not an ArgumentException, so it escapes if Ports accepts
        // 65536.
        try { Ports("65536"); throw new InvalidDataException("Недопустимый порт принят."); } catch(ArgumentException) {}
    }
    void DryRun(string profile) {
        ProcessStartInfo start=new ProcessStartInfo(Binary,"--dry-run "+Arguments(profile)){WorkingDirectory=Path.GetDirectoryName(Binary),UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
        // The RunAsInvoker compatibility layer runs winws at the caller's privilege level without
        // asking for elevation.
        start.EnvironmentVariables["__COMPAT_LAYER"]="RunAsInvoker";
        using(Process dryRun=Process.Start(start)) {
            // Both streams are read asynchronously before waiting, so neither pipe can fill and
            // block the child. There is a 5-second limit.
            Task<string> output=dryRun.StandardOutput.ReadToEndAsync(), error=dryRun.StandardError.ReadToEndAsync();
            if(!dryRun.WaitForExit(5000)) { dryRun.Kill(); throw new IOException(profile+": проверка аргументов не завершилась."); }
            if(dryRun.ExitCode!=0) throw new IOException(profile+" ("+dryRun.ExitCode+"): "+error.GetAwaiter().GetResult()+output.GetAwaiter().GetResult());
        }
    }
    /// <summary>
    /// User ports replace a game filter placeholder only when the game mode includes that protocol;
    /// otherwise the literal "12" is used. Example: game="tcp" and tcp="1024-65535" give
    /// %GameFilterTCP% as "1024-65535" and %GameFilterUDP% as "12". %BIN% and %LISTS% become
    /// absolute folders ending in a backslash.
    /// </summary>
    string Arguments(string profile) {
        string tcp=settings.game=="all" || settings.game=="tcp" ? settings.tcp : "12";
        string udp=settings.game=="all" || settings.game=="udp" ? settings.udp : "12";
        return profiles[profile].Replace("%BIN%",Path.Combine(root,"bin")+"\\").Replace("%LISTS%",Path.Combine(root,"lists")+"\\").Replace("%GameFilterTCP%",tcp).Replace("%GameFilterUDP%",udp);
    }
    void ApplyFiles() {
        string lists=Path.Combine(root,"lists"),backup=Path.Combine(lists,"ipset-all.txt.backup");
        // In mode "loaded", the backup file must already exist from the ipset action, or
        // ReadAllBytes throws.
        byte[] ipset=settings.ipset=="none" ? Utf8.GetBytes(DisabledIpSet) : settings.ipset=="any" ? new byte[0] : File.ReadAllBytes(backup);
        Write(Path.Combine(lists,"ipset-all.txt"),ipset); ApplyFake("ACTIVE_DISCORD_UDP.bin",settings.discordFake); ApplyFake("ACTIVE_GAME_UDP.bin",settings.gameFake);
    }
    /// <summary>
    /// An empty selection restores the bundle's own ACTIVE_ file. Otherwise the chosen bin template
    /// is copied over the ACTIVE_ name.
    /// </summary>
    void ApplyFake(string active,string selected) { Write(Path.Combine(root,"bin",active),files["bin/"+(selected.Length==0 ? active : selected)]); }
    /// <summary>
    /// Returns "" in test mode or when the service key is missing. If the key exists but its
    /// ImagePath does not start with the quoted winws path and a space, the name belongs to
    /// something else and this throws. A missing profile value counts as "general".
    /// </summary>
    string OwnedService() {
        if(test) return "";
        using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\"+ServiceName)) {
            if(key==null) return "";
            string image=key.GetValue("ImagePath") as string ?? "";
            if(!image.StartsWith("\""+Binary+"\" ",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Имя службы RZapret уже используется другой программой.");
            return key.GetValue("RZapretProfile") as string ?? "general";
        }
    }
    bool ServiceRunning() { if(OwnedService()=="") return false; using(ServiceController controller=new ServiceController(ServiceName)) return controller.Status==ServiceControllerStatus.Running; }
    public void Dispose() { StopManual(); network.Dispose(); }
    /// <summary>
    /// Assigned as the last step of the constructor.
    /// </summary>
    readonly HttpClient network;
}
