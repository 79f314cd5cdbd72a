/*
 * Runs ZUninstallerSetup.exe under mono as a child process and checks what it leaves behind. For
 * uninstalling, LayOutInstall first builds the state an install would leave. That is the app file,
 * the setup copied in as Uninstall.exe, a desktop shortcut and the Uninstall key.
 * AssertUninstalled then waits for the install folder to vanish, since its removal finishes after
 * the setup has exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share HOME, its registry and the install folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests
{
    /// <summary>
    /// Under HKCU, where the tests create and check the setup's own uninstall entry.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZUninstaller";
    /// <summary>
    /// The test output folder, where the setup and the app it embeds are built.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Setup = Path.Combine(Bin, "ZUninstallerSetup.exe");
    static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZUninstaller");
    static readonly string DesktopLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZUninstaller.lnk");

    static int Run(string exe, string args)
    {
        // Runs mono directly with the quoted path, so paths with spaces survive.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false }))
        {
            // A setup still running after 60 seconds fails the test instead of hanging it.
            Assert.True(p.WaitForExit(60000), "setup did not exit");
            return p.ExitCode;
        }
    }

    /// <summary>An install as Install leaves it, with the setup itself as Uninstall.exe.</summary>
    static string LayOutInstall()
    {
        Directory.CreateDirectory(InstallDir);
        File.WriteAllText(Path.Combine(InstallDir, "ZUninstaller.exe"), "app");
        string uninstaller = Path.Combine(InstallDir, "Uninstall.exe");
        // The file name alone puts this copy into uninstall mode.
        File.Copy(Setup, uninstaller, true);
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopLink));
        File.WriteAllText(DesktopLink, "link");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            key.SetValue("DisplayName", "ZUninstaller");
        return uninstaller;
    }

    static void AssertUninstalled()
    {
        Assert.False(File.Exists(DesktopLink));
        Assert.False(File.Exists(Path.Combine(InstallDir, "ZUninstaller.exe")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            Assert.Null(key);
        // The folder goes through cmd.exe once the uninstaller has exited.
        for (int i = 0; i < 100 && Directory.Exists(InstallDir); i++) Thread.Sleep(100);
        // Up to 100 waits of 100 ms, so about ten seconds, before the folder must be gone.
        Assert.False(Directory.Exists(InstallDir));
    }

    [Fact]
    public void SilentUninstallRemovesShortcutKeyAppAndFolder()
    {
        LayOutInstall();
        Assert.Equal(0, Run(Setup, "/uninstall /silent"));
        AssertUninstalled();
    }

    [Fact]
    public void TheCopyNamedUninstallExeUninstallsWithSilentAlone()
    {
        string uninstaller = LayOutInstall();
        // Only /silent is passed; uninstalling comes from the Uninstall.exe name.
        Assert.Equal(0, Run(uninstaller, "/silent"));
        AssertUninstalled();
    }

    [Fact]
    public void SilentInstallPutsTheEmbeddedAppAndTheUninstallerInPlace()
    {
        try
        {
            // Here it stops at the Start menu shortcut, since Mono has no COM.
            Run(Setup, "/silent");
            // The installed app must match the built one byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "ZUninstaller.exe")),
                         File.ReadAllBytes(Path.Combine(InstallDir, "ZUninstaller.exe")));
            Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(Path.Combine(InstallDir, "Uninstall.exe")));
        }
        finally { Directory.Delete(InstallDir, true); }
    }
}
