/*
 * Tests ZapretEngine's private helpers and actions through reflection, so the tests depend on the
 * engine's member names. Each test builds an engine in a unique temporary folder, and Dispose
 * deletes that folder afterwards. Call invokes a non-public member by name and rethrows the real
 * exception, which is what lets Assert.Throws check its type and message. FillBundle places
 * entries into the engine's private maps. Defaults gives the baseline settings that the validation
 * and state tests start from or compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Web.Script.Serialization;
using Xunit;

public sealed class EngineTests : IDisposable {
    const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    const string General = "--wf-tcp=80,443,%GameFilterTCP% --wf-udp=443,%GameFilterUDP% --hostlist=\"%LISTS%list-general.txt\" --dpi-desync-fake-quic=\"%BIN%quic_initial_www_google_com.bin\"";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and the tests
    /// cannot see each other's files.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "rzapret-tests-" + Guid.NewGuid().ToString("N"));
    readonly ZapretEngine engine;

    public EngineTests() {
        engine = new ZapretEngine(Path.Combine(folder, "engine"));
    }

    public void Dispose() {
        engine.Dispose();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    static object Call(object target, string name, params object[] args) {
        // Pass a null target for static members. Reflection wraps any thrown exception in
        // TargetInvocationException. Capture(...).Throw rethrows the inner exception with its
        // original stack, and the bare throw after it is only there to satisfy the compiler.
        try { return typeof(ZapretEngine).GetMethod(name, Members).Invoke(target, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    // The bundle cannot be had here, so the engine's maps get one profile and two templates.
    void FillBundle() {
        ((Dictionary<string, string>)typeof(ZapretEngine).GetField("profiles", Members).GetValue(engine)).Add("general", General);
        Dictionary<string, byte[]> files = (Dictionary<string, byte[]>)typeof(ZapretEngine).GetField("files", Members).GetValue(engine);
        files.Add("bin/quic_initial_www_google_com.bin", new byte[1]);
        files.Add("bin/ACTIVE_DISCORD_UDP.bin", new byte[1]);
    }

    static ZapretEngine.Settings Defaults() {
        return new ZapretEngine.Settings { profile = "general", game = "disabled", tcp = "1024-65535", udp = "1024-65535", ipset = "none", auto = true, discordFake = "", gameFake = "" };
    }

    static Dictionary<string, object> Execute(ZapretEngine target, string action) {
        // Whatever Execute returns is serialised and then parsed back into a dictionary, so the
        // test can index the result by key.
        return Json.Deserialize<Dictionary<string, object>>(Json.Serialize(target.Execute(action, "null")));
    }

    [Fact]
    public void PortsAreNormalisedAndOutOfRangeValuesRefused() {
        // Spaces are trimmed and a range whose two ends are equal, such as 80-80, collapses to the
        // single port 80. The order of the ports is kept.
        Assert.Equal("443,80", Call(null, "Ports", " 443, 80-80"));
        Assert.Equal("443,1024-65535", Call(null, "Ports", "443, 1024-65535"));
        // The last value is 80 padded with spaces to 91 characters. It is refused even though its
        // port is valid, so length alone makes a value fail.
        foreach (string value in new[] { "0", "65536", "500-400", "", "443,", "80".PadLeft(91, ' ') })
            Assert.Equal("Укажи порт от 1 до 65535 или диапазон.", Assert.Throws<ArgumentException>(() => Call(null, "Ports", value)).Message);
    }

    [Fact]
    public void QuoteEscapesTrailingBackslashesAndInnerQuotes() {
        // Backslashes are doubled only where they end up before a quote. For example, C:\a\
        // becomes "C:\a\\" and a\"b becomes "a\\\"b".
        Assert.Equal("\"C:\\a\\\\\"", Call(null, "Quote", "C:\\a\\"));
        Assert.Equal("\"a\\\"b\"", Call(null, "Quote", "a\"b"));
        Assert.Equal("\"a\\\\\\\"b\"", Call(null, "Quote", "a\\\"b"));
    }

    [Fact]
    public void ValidateRefusesUnknownModesAndTemplates() {
        FillBundle();
        ZapretEngine.Settings valid = Defaults();
        valid.tcp = " 443, 80-80";
        valid.discordFake = "quic_initial_www_google_com.bin";
        Call(engine, "Validate", valid);
        // Validate rewrites the tcp value in place to its normalised form.
        Assert.Equal("443,80", valid.tcp);
        foreach (Action<ZapretEngine.Settings> change in new Action<ZapretEngine.Settings>[] {
            s => s.profile = "general (ALT)", s => s.game = "icmp", s => s.ipset = "all" }) {
            ZapretEngine.Settings settings = Defaults(); change(settings);
            Assert.Equal("Неизвестный профиль или режим.", Assert.Throws<ArgumentException>(() => Call(engine, "Validate", settings)).Message);
        }
        // ACTIVE_DISCORD_UDP.bin is refused even though FillBundle added it to the files map.
        foreach (string fake in new[] { "ACTIVE_DISCORD_UDP.bin", "../winws.exe", "missing.bin" }) {
            ZapretEngine.Settings settings = Defaults(); settings.gameFake = fake;
            Assert.Equal("Неизвестный шаблон.", Assert.Throws<ArgumentException>(() => Call(engine, "Validate", settings)).Message);
        }
    }

    [Fact]
    public void ArgumentsFillPlaceholdersAndClosePortsOfAnOffGameFilter() {
        FillBundle();
        ZapretEngine.Settings settings = Defaults();
        settings.game = "udp"; settings.udp = "443,1024-65535";
        typeof(ZapretEngine).GetField("settings", Members).SetValue(engine, settings);
        // The %BIN% and %LISTS% placeholders are replaced by these folders, each ending in a
        // backslash.
        string bin = Path.Combine(folder, "engine", "bin") + "\\", lists = Path.Combine(folder, "engine", "lists") + "\\";
        // With game set to udp, %GameFilterTCP% becomes 12 and %GameFilterUDP% becomes the udp
        // setting, which gives --wf-udp=443,443,1024-65535.
        Assert.Equal("--wf-tcp=80,443,12 --wf-udp=443,443,1024-65535 --hostlist=\"" + lists + "list-general.txt\" --dpi-desync-fake-quic=\"" + bin + "quic_initial_www_google_com.bin\"", Call(engine, "Arguments", "general"));
    }

    [Fact]
    public void TestModeAnswersStateWithDefaultsAndRefusesEveryOtherAction() {
        // In this engine the state action reports the default settings, the state off and an empty
        // service. Every other action throws.
        Dictionary<string, object> state = (Dictionary<string, object>)Execute(engine, "state")["state"];
        Assert.Equal("general", state["profile"]);
        Assert.Equal(Json.Serialize(Defaults()), Json.Serialize(state["settings"]));
        Assert.Equal("off", state["state"]);
        Assert.Equal("", state["service"]);
        foreach (string action in new[] { "select", "settings", "run", "install", "remove", "status", "test", "ipset", "hosts", "version", "diagnose" })
            Assert.Equal("Тестовый режим.", Assert.Throws<InvalidOperationException>(() => engine.Execute(action, "null")).Message);
    }

    [Fact]
    public void SelfTestWithoutTheBundleAsksForTheGenuineArchive() {
        MethodInfo main = typeof(ZapretEngine).Assembly.GetType("Program").GetMethod("Main", Members);
        Directory.CreateDirectory(folder);
        // Main is found by reflection. When the folder holds no bundle it returns 1, writes
        // failure.txt and does not create engine.ok.
        Assert.Equal(1, main.Invoke(null, new object[] { new[] { "--self-test", folder } }));
        Assert.Contains("Скачай оригинальный zapret-discord-youtube-1.10.4.zip", File.ReadAllText(Path.Combine(folder, "failure.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "engine.ok")));
    }

    // These two need the stand-in server of stubs/services (started by its start script).
    [Fact]
    public void VersionReportsTheServedNewerRelease() {
        using (ZapretEngine installed = new ZapretEngine())
            Assert.Equal("Доступен релиз Flowseal 1.10.5.", Execute(installed, "version")["message"]);
    }

    [Fact]
    public void DiagnoseReportsBothServicesAnswering() {
        using (ZapretEngine installed = new ZapretEngine())
            Assert.StartsWith("HTTPS: Discord ответил, YouTube ответил. Служба: не установлена.", (string)Execute(installed, "diagnose")["message"]);
    }
}
