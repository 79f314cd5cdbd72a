/*
 * Lays out sample programs as HKCU keys and files under the user's folders. It then runs
 * ReadInstalled, Scan and Remove on them, the way the main window does, and checks the
 * name-matching and path rules directly. xUnit builds a fresh instance for each test and calls
 * Dispose afterwards, which deletes every key, value, folder and shortcut any test may have
 * created. It ignores whatever is already gone. The tests share HKCU and HOME, so they depend on
 * the assembly-wide setting that runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;
using ZUninstaller;

/// <summary>
/// Programs laid out under HOME and HKCU, then read, scanned and removed as ZUninstaller's window
/// does it.
/// </summary>
public class LeftoversTests : IDisposable
{
    /// <summary>
    /// Relative to HKCU, with a trailing backslash so a key name can be appended directly.
    /// </summary>
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    const string Packages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\";
    /// <summary>
    /// A package full name with an empty ResourceId, so splitting on underscores gives five parts
    /// with an empty fourth.
    /// </summary>
    const string Package = "Stripe.Zebranote_1.2.3.0_x64__8wekyb3d8bbwe";
    static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static readonly string Config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    static readonly string ProgramDir = Path.Combine(Local, "Programs", "Zebrapad");
    static readonly string SyncDir = Path.Combine(Local, "Programs", "Zebrapad Sync");

    /// <summary>
    /// Creates the parent folders first, then writes the given number of zero bytes, so sizes are
    /// known exactly.
    /// </summary>
    static void File(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
    }

    /// <summary>
    /// CreateSubKey makes any missing parent keys along the path.
    /// </summary>
    static void Key(string path, string name, string value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) key.SetValue(name, value);
    }

    /// <summary>
    /// Zebrapad, by Stripe Works Ltd, with its leftovers; Zebrapad Sync, another listed program
    /// whose folder matches by name; Stripe Clock, whose settings share the publisher key; an
    /// entry without DisplayName; a packaged app.
    /// </summary>
    static void LayOutZebrapad()
    {
        Key(Uninstall + "Zebrapad_is1", "DisplayName", "Zebrapad");
        Key(Uninstall + "Zebrapad_is1", "Publisher", "Stripe Works Ltd");
        Key(Uninstall + "Zebrapad_is1", "InstallLocation", ProgramDir);
        Key(Uninstall32 + "ZebrapadSync", "DisplayName", "Zebrapad Sync");
        Key(Uninstall32 + "ZebrapadSync", "InstallLocation", SyncDir);
        Key(Uninstall + "StripeClock", "DisplayName", "Stripe Clock");
        // No DisplayName, so ReadInstalled must leave it out; its Publisher matches Zebrapad's.
        Key(Uninstall + "KB000", "Publisher", "Stripe Works Ltd");
        // A resource reference as DisplayName, so the entry should fall back to the package name
        // part.
        Key(Packages + Package, "DisplayName", "@{" + Package + "?ms-resource://Stripe.Zebranote/Resources/Name}");
        Key(Packages + Package, "PackageRootFolder", @"C:\Program Files\WindowsApps\" + Package);
        Key(@"SOFTWARE\Zebrapad", "Theme", "dark");
        Key(@"SOFTWARE\Stripe Works\Zebrapad", "Zoom", "100");
        Key(@"SOFTWARE\Stripe Works\Stripe Clock", "Alarm", "7:00");
        // The quoted path uses a forward slash inside a backslash path, and the scan below still
        // expects to report this value as Zebrapad's.
        Key(Run, "Zebrapad", "\"" + ProgramDir + "/zebrapad.exe\" /tray");

        File(Path.Combine(ProgramDir, "zebrapad.exe"), 3000);
        File(Path.Combine(SyncDir, "sync.exe"), 5000);
        File(Path.Combine(Local, "Stripe Works", "Zebrapad", "cache.bin"), 2000);
        File(Path.Combine(Config, "Zebrapad", "settings.ini"), 1000);
        File(Path.Combine(Desktop, "Zebrapad.lnk"), 10);
    }

    /// <summary>
    /// Covers what every test may have made; missing keys, values and folders are skipped rather
    /// than raising.
    /// </summary>
    public void Dispose()
    {
        foreach (string key in new string[] { Uninstall + "Zebrapad_is1", Uninstall32 + "ZebrapadSync", Uninstall + "StripeClock",
                                              Uninstall + "KB000", Packages + Package, @"SOFTWARE\Zebrapad",
                                              @"SOFTWARE\Stripe Works", @"SOFTWARE\Quokkapad" })
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        // CreateSubKey opens Run writable and creates it if needed, so the DeleteValue calls can
        // run.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Run))
        {
            run.DeleteValue("Zebrapad", false);
            run.DeleteValue("Quokkapad", false);
            run.DeleteValue("Quokkapad Tray", false);
        }
        foreach (string dir in new string[] { ProgramDir, SyncDir, Path.Combine(Local, "Stripe Works"),
                                              Path.Combine(Config, "Zebrapad"), Path.Combine(Config, "Quokkapad"),
                                              Path.Combine(Local, "ZUninstaller") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        foreach (string lnk in new string[] { "Zebrapad.lnk", "Quokkapad.lnk" })
            System.IO.File.Delete(Path.Combine(Desktop, lnk));
    }

    /// <summary>
    /// Gives null when no entry has that key name, which the KB000 assertion relies on.
    /// </summary>
    static AppEntry Find(List<AppEntry> entries, string keyName)
    {
        // Mono's registry gives key names in lower case.
        return entries.Find(delegate(AppEntry e) { return keyName.Equals(e.KeyName, StringComparison.OrdinalIgnoreCase); });
    }

    [Fact]
    public void ReadInstalledReadsNativeWow64AndPackagedEntries()
    {
        LayOutZebrapad();
        List<AppEntry> entries = AppEntry.ReadInstalled();

        AppEntry native = Find(entries, "Zebrapad_is1");
        Assert.Equal("Zebrapad", native.Name);
        Assert.Equal("Stripe Works Ltd", native.Publisher);
        Assert.Equal(ProgramDir, native.InstallLocation);
        Assert.Equal("", native.PackageFamilyName);
        Assert.Equal(RegistryHive.CurrentUser, native.Hive);
        // Registry64 because the key sits directly under SOFTWARE.
        Assert.Equal(RegistryView.Registry64, native.View);
        Assert.Equal(EntryKind.Registry, native.Kind);

        AppEntry wow = Find(entries, "ZebrapadSync");
        Assert.Equal("Zebrapad Sync", wow.Name);
        Assert.Equal("", wow.Publisher);
        // Registry32 because the key was created under WOW6432Node.
        Assert.Equal(RegistryView.Registry32, wow.View);

        Assert.Null(Find(entries, "KB000"));

        AppEntry app = Find(entries, Package);
        Assert.Equal(EntryKind.StoreApp, app.Kind);
        // The name comes from the key name's first part, so its case follows what the registry
        // returns.
        Assert.Equal("Stripe.Zebranote", app.Name, ignoreCase: true);
        // First and last parts of the full name joined by an underscore.
        Assert.Equal("Stripe.Zebranote_8wekyb3d8bbwe", app.PackageFamilyName, ignoreCase: true);
        Assert.Equal(@"C:\Program Files\WindowsApps\" + Package, app.InstallLocation);
    }

    [Fact]
    public void ScanFindsTheLeftoversFilesFirstAndSparesOtherPrograms()
    {
        LayOutZebrapad();
        List<AppEntry> entries = AppEntry.ReadInstalled();
        List<Leftover> found = Leftovers.Scan(Find(entries, "Zebrapad_is1"), entries);

        // One string per item, as Where and Display appear in the window's first two columns.
        List<string> seen = found.ConvertAll(delegate(Leftover l) { return l.Where + " | " + l.Display; });
        // The product folder inside the publisher folder goes with it, Zebrapad Sync's folder is
        // not offered although its name matches, and Stripe Clock keeps the publisher key.
        Assert.Equal(new string[] {
            "Program folder | " + ProgramDir,
            "Cache and settings (publisher folder, now empty) | " + Path.Combine(Local, "Stripe Works"),
            "Settings | " + Path.Combine(Config, "Zebrapad"),
            "Desktop shortcut | " + Path.Combine(Desktop, "Zebrapad.lnk"),
            @"Starts with Windows | HKEY_CURRENT_USER\" + Run + " : Zebrapad",
            @"Installed-programs list | HKEY_CURRENT_USER\" + Uninstall + "Zebrapad_is1",
            @"Settings | HKEY_CURRENT_USER\SOFTWARE\Stripe Works\Zebrapad",
            @"Settings | HKEY_CURRENT_USER\SOFTWARE\Zebrapad",
        }, seen.ToArray(), StringComparer.OrdinalIgnoreCase);
        // Nothing is ticked after a scan; the user has to choose.
        Assert.All(found, delegate(Leftover l) { Assert.False(l.Selected); });
    }

    [Fact]
    public void RemoveTakesTheTickedItemsBacksUpKeysAndLogsFailures()
    {
        // Not written to any Uninstall key, so the scan finds no installed-programs item for it.
        AppEntry e = new AppEntry();
        e.Name = e.KeyName = "Quokkapad";
        e.Hive = RegistryHive.CurrentUser;
        File(Path.Combine(Config, "Quokkapad", "settings.ini"), 300);
        File(Path.Combine(Local, "Quokkapad", "cache.bin"), 200);
        File(Path.Combine(Desktop, "Quokkapad.lnk"), 10);
        Key(@"SOFTWARE\Quokkapad\Window", "Left", "40");
        Key(Run, "Quokkapad", "quokkapad.exe");
        Key(Run, "Quokkapad Tray", "quokkapad.exe /tray");

        List<Leftover> found = Leftovers.Scan(e, new List<AppEntry> { e });
        // Config and Local folders, the shortcut, the SOFTWARE\Quokkapad key and two Run values.
        Assert.Equal(6, found.Count);
        // Ticks five of the six, leaving only the desktop shortcut.
        foreach (Leftover l in found) l.Selected = !l.Path.EndsWith(".lnk");
        // This one vanishes between the scan and the removal.
        Directory.Delete(Path.Combine(Local, "Quokkapad"), true);

        string backups = Leftovers.BackupFolderFor(e);
        List<string> log = new List<string>();
        // Five ticked minus the folder deleted above gives four removed.
        Assert.Equal(4, Leftovers.Remove(found, true, backups, log));

        Assert.False(Directory.Exists(Path.Combine(Config, "Quokkapad")));
        Assert.True(System.IO.File.Exists(Path.Combine(Desktop, "Quokkapad.lnk")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Quokkapad")) Assert.Null(key);
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(run.GetValue("Quokkapad"));
        // Every .reg file written for this program, joined so one Contains check covers them all.
        string saved = string.Join("", Array.ConvertAll(Directory.GetFiles(backups), System.IO.File.ReadAllText));
        Assert.Contains("[HKEY_CURRENT_USER\\SOFTWARE\\Quokkapad\\Window]\r\n\"Left\"=\"40\"", saved, StringComparison.OrdinalIgnoreCase);
        // Each startup value keeps the export of the Run key taken before it went.
        Assert.Contains("\"Quokkapad\"=\"quokkapad.exe\"", saved);
        Assert.Contains("\"Quokkapad Tray\"=\"quokkapad.exe /tray\"", saved);
        // The vanished folder is the only failure, logged as its path followed by a colon and the
        // reason.
        Assert.StartsWith(Path.Combine(Local, "Quokkapad") + ": ", Assert.Single(log));
    }

    [Fact]
    public void NameRules()
    {
        // Punctuation and case do not count.
        Assert.Equal("myapp20", Leftovers.Normalise("My App 2.0"));
        Assert.Equal("", Leftovers.Normalise(null));
        Assert.True(Leftovers.WouldMatch("my-app_2.0", "My App 2.0"));
        // A name of five letters or more also matches a name that contains it; a shorter one only
        // exactly; an empty one never.
        Assert.True(Leftovers.WouldMatch("Zebrapad Beta", "Zebrapad"));
        Assert.True(Leftovers.WouldMatch("TOOL", "Tool"));
        // "Tool" has only four letters, so it matches "TOOL" exactly but not "Toolbox".
        Assert.False(Leftovers.WouldMatch("Toolbox", "Tool"));
        // Punctuation alone normalises to empty, which never matches.
        Assert.False(Leftovers.WouldMatch("...", "..."));
        // Protected names match but are never offered.
        Assert.True(Leftovers.WouldMatch("Microsoft", "Microsoft"));
        Assert.False(Leftovers.WouldOffer("Microsoft", "Microsoft"));
        Assert.False(Leftovers.WouldOffer("Program Files", "Program Files"));
        Assert.True(Leftovers.WouldOffer("Zebrapad Beta", "Zebrapad"));
    }

    [Fact]
    public void InsideHoldsTheFolderAndWhatLiesWithinOnly()
    {
        Assert.True(Remover.Inside(@"C:\Tool", @"c:\tool\"));
        Assert.True(Remover.Inside(@"C:\Tool\bin\tool.exe", @"C:\Tool"));
        Assert.True(Remover.Inside("/home/u/Tool/bin", @"\home\u\tool"));
        Assert.False(Remover.Inside(@"C:\Toolbox", @"C:\Tool"));
        // A parent folder does not lie inside its own subfolder.
        Assert.False(Remover.Inside(@"C:\Tool", @"C:\Tool\bin"));
        Assert.False(Remover.Inside("", @"C:\Tool"));
        Assert.False(Remover.Inside(@"C:\Tool", ""));
    }
}
