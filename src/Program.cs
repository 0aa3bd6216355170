using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        // Both test modes need exactly two arguments, and the second one is the output folder. Any
        // other argument list starts the normal UI.
        bool smoke = args.Length == 2 && (args[0] == "--self-test" || args[0] == "--ui-smoke");
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Self-test returns before the 64-bit and administrator checks, so it runs on any
            // machine and without elevation.
            if (smoke && args[0] == "--self-test") {
                using (ZapretEngine engine = new ZapretEngine(Path.Combine(args[1], "engine"))) { engine.SelfTest(); }
                File.WriteAllText(Path.Combine(args[1], "engine.ok"), "22 winws dry-runs, custom UDP dry-run, archive and port validation passed");
                return 0;
            }
            if (!Environment.Is64BitOperatingSystem) { throw new InvalidOperationException("Для R Zapret нужна 64-битная Windows."); }
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                // Test runs skip elevation. Otherwise the elevated copy starts and this process
                // exits with 0.
                if (!smoke && !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
                    ProcessStartInfo startInfo = new ProcessStartInfo(Application.ExecutablePath);
                    startInfo.Verb = "runas";
                    startInfo.UseShellExecute = true;
                    using (Process.Start(startInfo)) { }
                    return 0;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (Mutex single = new Mutex(false, "Local\\RZapret.Desktop")) {
                // WaitOne(0) does not block. Test runs ignore the mutex, so they can run beside an
                // open copy.
                if (!smoke && !single.WaitOne(0)) { throw new InvalidOperationException("R Zapret уже открыт."); }
                using (ZapretEngine engine = new ZapretEngine(smoke ? Path.Combine(args[1], "engine") : null))
                using (ZapretWindow window = new ZapretWindow(engine, smoke ? args[1] : null)) {
                    Application.Run(window);
                    return window.Result;
                }
            }
        } catch (Exception ex) {
            // Test runs report failures only through failure.txt, never through a dialog.
            if (smoke) { File.WriteAllText(Path.Combine(args[1], "failure.txt"), ex.ToString()); }
            else if (!(ex is System.ComponentModel.Win32Exception) || ((System.ComponentModel.Win32Exception)ex).NativeErrorCode != 1223) {
                MessageBox.Show(ex.Message, "R Zapret", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
