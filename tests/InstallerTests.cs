using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using BrilaLix.renviNo.Common;
using Xunit;

/// <summary>
/// ThinInstaller.exe run as a process, as a user starts it, each run with its own MONO_REGISTRY_PATH.
/// </summary>
public class InstallerTests
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrilaLix";
    static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaLix");
    static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");
    static readonly string InstallerLog = Path.Combine(Strings.BrivonorUserDataDir, "Logs", "ThinInstaller.log");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from an empty registry; the
    /// install folder itself is shared.
    /// </summary>
    readonly string m_Registry = Path.Combine(TestEnv.Dir, Guid.NewGuid().ToString("N"));

    string RegFile(string key)
    {
        // Mono keeps each key as a lowercased folder path, so Software\BrilaLix is read from
        // LocalMachine/software/brilalix/values.xml.
        return Path.Combine(m_Registry, "LocalMachine", key.ToLower().Replace('\\', '/'), "values.xml");
    }

    string Reg(string key, string name)
    {
        string file = RegFile(key);
        // Null when the key or value is missing; every value comes back as text, so a DWORD 1
        // reads as "1".
        return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
    }

    void SetReg(params string[] namesAndValues)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RegFile(Strings.RegBasePath)));
        // Rewrites the base key's whole file from name, value pairs, each stored as a string; an
        // odd last name is ignored.
        new XElement("values", Enumerable.Range(0, namesAndValues.Length / 2).Select(i => new XElement("value",
            new XAttribute("name", namesAndValues[2 * i]), new XAttribute("type", "string"), namesAndValues[2 * i + 1]))).Save(RegFile(Strings.RegBasePath));
    }

    Process Start(string arg)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThinInstaller.exe"), "\"" + arg + "\"");
        info.UseShellExecute = false;
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = m_Registry;
        return Process.Start(info);
    }

    int Run(string arg)
    {
        // Cleared so StandIns sees only this run's starts.
        File.Delete(Path.Combine(InstallDir, "stand-ins.log"));
        Process proc = Start(arg);
        Assert.True(proc.WaitForExit(60000), "ThinInstaller did not exit");
        return proc.ExitCode;
    }

    /// <summary>Runs up to a message box, which blocks: waits for the log and for done(), then ends the process.</summary>
    string RunToMessage(string arg, string logged, Func<bool> done = null)
    {
        long from = TestEnv.LogLength(InstallerLog);
        Process proc = Start(arg);
        try
        {
            TestEnv.WaitFor(() => TestEnv.ReadLog(InstallerLog, from).Contains(logged) && (done == null || done()), logged);
            // Still running shows it stopped at the message instead of exiting.
            Assert.False(proc.HasExited);
            return TestEnv.ReadLog(InstallerLog, from);
        }
        finally
        {
            // Killed in finally so a failed wait doesn't leave the blocked process behind.
            proc.Kill();
        }
    }

    static string[] StandIns(string dir, int count)
    {
        string log = Path.Combine(dir, "stand-ins.log");
        TestEnv.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length >= count, "the stand-ins");
        return File.ReadAllLines(log);
    }

    /// <summary>A runtime of the stand-ins beside the tests, HD-Agent.exe also standing for HD-Frontend.exe.</summary>
    string Runtime()
    {
        string dir = Path.Combine(m_Registry, "runtime");
        Directory.CreateDirectory(dir);
        // HD-Frontend.exe is a copy of the HD-Agent.exe program, yet the log lists it by its own
        // name, as the tests expect.
        foreach (string name in new[] { "HD-Agent.exe", "HD-Quit.exe", "HD-Frontend.exe" })
            File.Copy(Path.Combine(Stubs, name == "HD-Frontend.exe" ? "HD-Agent.exe" : name), Path.Combine(dir, name));
        return dir;
    }

    /// <summary>The runtime package: a zip of Runtime() that keeps the program bits.</summary>
    string RuntimeZip()
    {
        string[] files = Directory.GetFiles(Runtime());
        string zip = Path.Combine(m_Registry, "runtime.zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string file in files)
                archive.CreateEntryFromFile(file, Path.GetFileName(file)).ExternalAttributes = 0x81ED << 16;
        return zip;
    }

    [Fact]
    public void FreshInstallFromAFileUrlInstallsRegistersAndStartsTheRuntime()
    {
        // url: gives the download address, here a file URI to the local zip.
        Assert.Equal(0, Run("url:" + new Uri(RuntimeZip()).AbsoluteUri));

        Assert.True(File.Exists(Path.Combine(InstallDir, "HD-Quit.exe")));
        // Defaults of a plain install: WebPlugin 0, GlCheck 1, SoftGl 0, SpawnApps 0 and OEM
        // BrilaLix, with DWORDs read back as text.
        Assert.Equal(new[] { InstallDir, "0.7.18.921", "split", "BrilaLix", "0", "1", "0", "0" },
            new[] { "InstallDir", "Version", "InstallType", "OEM", "WebPlugin", "GlCheck", "SoftGl", "SpawnApps" }.Select(n => Reg(Strings.RegBasePath, n)));
        Assert.Null(Reg(Strings.RegBasePath, "GuestWidth"));
        Assert.Equal(new[] { "0.7.18.921", InstallDir }, new[] { "DisplayVersion", "InstallLocation" }.Select(n => Reg(UninstallKey, n)));
        // Started one after the other without a wait, the two may write in either order.
        Assert.Equal(new[] { "HD-Agent.exe ", "HD-Frontend.exe Android" }, StandIns(InstallDir, 2).OrderBy(line => line));
    }

    [Theory]
    [InlineData("softgl", "GlCheck=0 SoftGl=1 WebPlugin=0", true)]
    [InlineData("noglcheck", "GlCheck=0 SoftGl=0", true)]
    [InlineData("webplugin", "WebPlugin=1 GlCheck=1", true)]
    [InlineData("nofenofe", "SpawnApps=0", false)]
    [InlineData("spawnapps;;nofe;;width:800;;height:600", "SpawnApps=1 GuestWidth=800 GuestHeight=600", false)]
    public void OptionsFromTheCloudsDefaultUrlLeaveTheirMark(string arg, string values, bool started)
    {
        using (FakeServer cloud = new FakeServer())
        {
            cloud.Files["/downloads/BrilaLixRuntime.zip"] = File.ReadAllBytes(RuntimeZip());
            // With Host pointing at the fake cloud, the default download address reaches it.
            SetReg("Host", cloud.Url);
            Assert.Equal(0, Run(arg));
        }
        foreach (string[] pair in values.Split(' ').Select(v => v.Split('=')))
            Assert.Equal(pair[1], Reg(Strings.RegBasePath, pair[0]));
        if (started)
            StandIns(InstallDir, 2);
        else
            Assert.False(File.Exists(Path.Combine(InstallDir, "stand-ins.log")));
    }

    [Theory]
    [InlineData("url:http://127.0.0.1:1/runtime.zip", "System.Net.WebException")]
    [InlineData("spawnapps;;width:abc", "System.FormatException")]
    public void AFailureReachesTheInstallersHandler(string arg, string error)
    {
        // Both an unreachable port and a width that is not a number must reach the installer's
        // handler before any registry write, leaving InstallType unset.
        Assert.Contains("Unhandled Application Exception:", RunToMessage(arg, error));
        Assert.Null(Reg(Strings.RegBasePath, "InstallType"));
    }

    [Fact]
    public void ARunWhileTheDownloadIsInProgressStopsAtItsMessage()
    {
        SetReg("InstallType", "split", "InstallDir", Runtime());
        // done() sleeps three seconds, giving a GA Started event time to be logged if the run went
        // on.
        string log = RunToMessage("nofe", "CLR version", () => { System.Threading.Thread.Sleep(3000); return true; });
        Assert.DoesNotContain("GA event Started", log);
    }

    [Fact]
    public void AnUninstalledRuntimeIsRestartedAndRegisteredAgain()
    {
        string dir = Runtime();
        SetReg("InstallType", "uninstalled", "InstallDir", dir);

        Assert.Equal(0, Run(""));
        // HD-Quit.exe must come first; the two that follow may start in either order.
        string[] started = StandIns(dir, 3);
        Assert.Equal("HD-Quit.exe ", started[0]);
        Assert.Equal(new[] { "HD-Agent.exe ", "HD-Frontend.exe Android" }, started.Skip(1).OrderBy(line => line));
        Assert.Equal("split", Reg(Strings.RegBasePath, "InstallType"));
        Assert.Equal(dir, Reg(UninstallKey, "InstallLocation"));
    }

    [Fact]
    public void AnInstalledVersionIsKeptAndGetsTheOemAndFeatures()
    {
        SetReg("Version", "0.7.18.5");
        RunToMessage("", "IMP: version: 0.7.18.5 is already installed", () => Reg(Strings.RegBasePath, "Features") != null);
        // Features holds 0xFFFFFFFF, which reads back as the signed DWORD -1.
        Assert.Equal(new[] { "BrilaLix", "-1" }, new[] { "OEM", "Features" }.Select(n => Reg(Strings.RegBasePath, n)));
    }
}
