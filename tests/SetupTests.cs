using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Runs the built installer under Mono as the updater runs it. Mono's WinForms needs a display
/// even for the switches, so the tests run under xvfb-run.
/// </summary>
public class SetupTests : IDisposable {
    static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "out"));
    static readonly string Installer = Path.Combine(Out, "setup", "Alroza-Spilarinn-Setup.exe");
    readonly string folder = Path.Combine(Path.GetTempPath(), "alroza-setup-" + Guid.NewGuid().ToString("N"));

    public SetupTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlrozaSpilarinn";

    static int Run(params string[] args) { return Start(Installer, args); }

    static int Start(string exe, params string[] args) {
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        using (var process = Process.Start(start)) {
            Assert.True(process.WaitForExit(120_000), exe + " did not end");
            return process.ExitCode;
        }
    }

    static string[] Listed(string install) { return File.ReadAllLines(Path.Combine(install, "installed-files.txt")).Select(line => line.Replace('\\', '/')).ToArray(); }

    // Installer: the payload unpacks into an empty folder with every file its manifest lists.
    [Fact]
    public void ThePayloadUnpacksIntoAnEmptyFolder() {
        var install = Path.Combine(folder, "install");
        Assert.Equal(0, Run("--extract-test", install));
        var listed = Listed(install);
        Assert.Contains("Alroza Spilarinn.exe", listed);
        Assert.Contains("Alroza Skin Creator.exe", listed);
        Assert.Contains("Player.xaml", listed);
        Assert.Contains("assets/alroza-spilarinn-076.ico", listed);
        Assert.All(listed, file => Assert.True(File.Exists(Path.Combine(install, file)), file));
    }

    [Fact]
    public void ExtractingIntoAFolderInUseIsRefused() {
        var install = Path.Combine(folder, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "mitt.txt"), "gögn");
        Assert.Equal(1, Run("--extract-test", install));
        Assert.Equal(new[] { "mitt.txt" }, Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
        Assert.Contains("IOException", File.ReadAllText(install + ".error.txt"));
    }

    [Fact]
    public void AnUpdateReplacesPackageFilesAndKeepsTheUsers() {
        var install = Path.Combine(folder, "install");
        Assert.Equal(0, Run("--extract-test", install));
        File.WriteAllText(Path.Combine(install, "Player.xaml"), "eldri útgáfa");
        File.WriteAllText(Path.Combine(install, "lagalisti.m3u8"), "#EXTM3U");
        File.WriteAllLines(Path.Combine(install, "installed-files.txt"), new[] { "Player.xaml", "eldri.dll" });
        Assert.Equal(0, Run("--upgrade-test", install));
        Assert.Equal(File.ReadAllText(Path.Combine(Out, "player", "Player.xaml")), File.ReadAllText(Path.Combine(install, "Player.xaml")));
        Assert.Equal("#EXTM3U", File.ReadAllText(Path.Combine(install, "lagalisti.m3u8")));
        var listed = Listed(install);
        Assert.Contains("eldri.dll", listed);
        Assert.Contains("Alroza Spilarinn.exe", listed);
        Assert.DoesNotContain(Directory.GetDirectories(install), path => Path.GetFileName(path).StartsWith(".stage-"));
    }

    [Fact]
    public void AnUpdateIntoAForeignFolderWritesNothing() {
        var install = Path.Combine(folder, "other");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "skjal.txt"), "annað forrit");
        Assert.Equal(1, Run("--upgrade-test", install));
        Assert.Equal(new[] { "skjal.txt" }, Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
        Assert.True(File.Exists(install + ".error.txt"));
    }

    [Fact]
    public void WaitingForAMissingOrBadProcessIdFails() {
        Assert.Equal(1, Run("--wait-pid"));
        Assert.Equal(1, Run("--wait-pid", "abc"));
        Assert.Equal(1, Run("--wait-pid", "0", "--extract-test", Path.Combine(folder, "install")));
        Assert.False(Directory.Exists(Path.Combine(folder, "install")));
    }

    // Uninstall.exe, run from the installed folder: the listed files and the uninstall key go, the
    // user's own file stays.
    [Fact]
    public void UninstallRemovesTheListedFilesAndTheKeyAndKeepsTheUsers() {
        var install = Path.Combine(folder, "install");
        Assert.Equal(0, Run("--extract-test", install));
        var listed = Listed(install);
        Assert.Contains("Uninstall.exe", listed);
        File.WriteAllText(Path.Combine(install, "lagalisti.m3u8"), "#EXTM3U");
        using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey)) key.SetValue("DisplayName", "Alroza Spilarinn · Akranes");
        Assert.Equal(0, Start(Path.Combine(install, "Uninstall.exe"), "--silent"));
        Assert.All(listed, file => Assert.False(File.Exists(Path.Combine(install, file)), file));
        Assert.Equal(new[] { "lagalisti.m3u8" }, Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
        using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey)) Assert.Null(key);
    }

    [Fact]
    public void UninstallWithoutTheManifestDeletesNothing() {
        var install = Path.Combine(folder, "install");
        Assert.Equal(0, Run("--extract-test", install));
        File.Delete(Path.Combine(install, "installed-files.txt"));
        var before = Directory.GetFileSystemEntries(install, "*", SearchOption.AllDirectories);
        Assert.Equal(1, Start(Path.Combine(install, "Uninstall.exe"), "--silent"));
        Assert.Equal(before, Directory.GetFileSystemEntries(install, "*", SearchOption.AllDirectories));
    }
}
