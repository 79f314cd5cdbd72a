/*
 * Finds what an uninstalled program left on disk and in the registry, then removes the items the
 * user ticks. Scan matches folder, shortcut, key and value names against a normalised product name
 * and publisher key, skips protected names and other programs' install folders, and collapses
 * nested folders. Matches are deduplicated, keeping the first one found, and sorted so that files
 * come before registry items. Remove then walks the ticked items in order and exports each
 * registry item with reg.exe before deleting it. BackupFolderFor supplies that export folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZUninstaller
{
    /// <summary>
    /// After a program has been uninstalled, looks for what it left behind: folders named after
    /// the program or its publisher, Start menu and desktop shortcuts, packaged-app data,
    /// settings keys under SOFTWARE and startup entries. Everything found is listed for
    /// confirmation before it is removed.
    /// </summary>
    internal static class Leftovers
    {
        // Never shown, so it's never deleted, whatever it's called.
        static readonly string[] NeverTouch = new string[] {
            "windows", "system32", "syswow64", "programfiles", "programfilesx86", "programdata",
            "users", "appdata", "local", "locallow", "roaming", "temp", "tmp", "public",
            "desktop", "documents", "downloads", "startmenu", "programs", "commonfiles",
            "microsoft", "microsoftshared", "windowsapps", "windowsdefender", "windowsnt",
            "windowssidebar", "internetexplorer", "windowsphotoviewer", "windowsmail",
            "windowsmediaplayer", "defaultuser", "all users", "allusers", "startup",
            "accessories", "systemtools"
        };

        /// <summary>
        /// Keeps only letters and digits, lower-cased, so "My App 2.0" and "my-app 20" both become
        /// "myapp20". Every name comparison in this class runs on keys built this way.
        /// </summary>
        public static string Normalise(string s)
        {
            // A null name gives an empty key, and NameMatches never matches an empty key.
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Builds a publisher key by dropping legal-form words. "Example Software, Inc." splits
        /// into Example, Software and Inc; "inc" is in PublisherNoise, so the result is
        /// "examplesoftware".
        /// </summary>
        static string PublisherKey(string publisher)
        {
            if (string.IsNullOrEmpty(publisher)) return "";
            List<string> keep = new List<string>();
            foreach (string part in publisher.Split(new char[] { ' ', ',', '.', '-', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string k = Normalise(part);
                // A part made only of punctuation normalises to nothing and is skipped.
                if (k.Length == 0) continue;
                if (Array.IndexOf(PublisherNoise, k) >= 0) continue;
                keep.Add(k);
            }
            return string.Join("", keep.ToArray());
        }

        /// <summary>
        /// Compared against normalised parts, so these entries must stay lower-case and contain no
        /// punctuation.
        /// </summary>
        static readonly string[] PublisherNoise = new string[] {
            "inc", "incorporated", "ltd", "limited", "llc", "llp", "gmbh", "corp",
            "corporation", "company", "co", "sa", "srl", "bv", "ab", "as", "oy", "plc",
            "pty", "kg", "ag", "spa"
        };

        /// <summary>
        /// Returns candidate leftovers for e, with nothing selected for removal here. The others
        /// list supplies the install folders that must not be offered.
        /// </summary>
        public static List<Leftover> Scan(AppEntry e, List<AppEntry> others)
        {
            List<Leftover> found = new List<Leftover>();
            // Fed by Add, case-insensitive on kind, path and value name. The first label recorded
            // for a path wins, which is why the program folder is added before the roots are
            // searched.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string nameKey = Normalise(e.Name);
            string pubKey = PublisherKey(e.Publisher);

            // Install folders of other programs, which are never offered even when the name matches.
            HashSet<string> otherDirs = OtherInstallDirs(e, others);

            // The program's own folder is ours whatever it's called.
            if (e.InstallLocation.Length > 0 && Directory.Exists(e.InstallLocation))
                Add(found, seen, Folder(e.InstallLocation, "Program folder"));

            // Each root pairs a folder with the label shown to the user. Only the root's direct
            // children are examined, not deeper levels.
            foreach (KeyValuePair<string, string> root in SearchRoots())
            {
                if (!Directory.Exists(root.Key)) continue;
                string[] dirs;
                // An unreadable root is skipped as a whole, and scanning goes on with the next
                // root.
                try { dirs = Directory.GetDirectories(root.Key); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (string dir in dirs)
                {
                    string name = Path.GetFileName(dir);
                    string nk = Normalise(name);
                    if (IsNeverTouch(nk)) continue;

                    // The program's own folder under its own name.
                    if (NameMatches(nk, nameKey))
                    {
                        // A name match inside, or containing, another program's install folder is
                        // dropped but still ends the checks for this folder.
                        if (!Occupied(dir, otherDirs))
                            Add(found, seen, Folder(dir, root.Value));
                        continue;
                    }

                    // The company's folder, when nothing else of the company's remains in it:
                    // an empty "Publisher" folder is everyone's leftover, not only the program's.
                    // Accepted only for names of some solidity (three letters), otherwise a
                    // short name could catch an unrelated folder of the same prefix.
                    if (pubKey.Length >= 3 && nk == pubKey)
                    {
                        // Each subfolder is either ours, when it matches the product name, or
                        // counts against emptying the publisher folder.
                        string[] subs = SubFolders(dir);
                        bool hasOurs = false, hasOthers = false;
                        foreach (string s in subs)
                        {
                            string sk = Normalise(Path.GetFileName(s));
                            if (NameMatches(sk, nameKey))
                            {
                                hasOurs = true;
                                if (!Occupied(s, otherDirs)) Add(found, seen, Folder(s, root.Value));
                            }
                            else hasOthers = true;
                        }
                        // The publisher folder itself is offered only when it has at least one
                        // matching subfolder, no other subfolder, no loose files and no other
                        // program's install folder. If it is offered, Outermost later drops the
                        // product subfolder added above, since that subfolder lies within it.
                        if (hasOurs && !hasOthers && !Occupied(dir, otherDirs) && !HasFiles(dir))
                            Add(found, seen, Folder(dir, root.Value + " (publisher folder, now empty)"));
                    }
                }
            }

            // Start menu and desktop shortcuts of its own.
            string[] menus = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            };
            foreach (string menu in menus)
            {
                // GetFolderPath returns an empty string when the folder is not defined on this
                // system.
                if (menu.Length == 0 || !Directory.Exists(menu)) continue;
                try
                {
                    // A read failure here skips the rest of this menu folder, shortcuts included,
                    // because both loops share one try block.
                    foreach (string dir in Directory.GetDirectories(menu))
                    {
                        string name = Path.GetFileName(dir);
                        if (!NameMatches(Normalise(name), nameKey)) continue;
                        if (Occupied(dir, otherDirs)) continue;
                        Add(found, seen, Folder(dir, "Start menu"));
                    }
                    // Only shortcuts lying directly in the Programs folder are checked here; those
                    // inside matching subfolders go with their folder.
                    foreach (string lnk in Directory.GetFiles(menu, "*.lnk"))
                    {
                        string name = Path.GetFileNameWithoutExtension(lnk);
                        if (NameMatches(Normalise(name), nameKey))
                            Add(found, seen, FileItem(lnk, "Start menu shortcut"));
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            string[] deskDirs = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };
            foreach (string desk in deskDirs)
            {
                if (desk.Length == 0 || !Directory.Exists(desk)) continue;
                try
                {
                    foreach (string lnk in Directory.GetFiles(desk, "*.lnk"))
                    {
                        string name = Path.GetFileNameWithoutExtension(lnk);
                        bool byName = NameMatches(Normalise(name), nameKey);
                        // A desktop shortcut also counts when Remover.Inside places its target
                        // within the install location. This is checked only when that location is
                        // known, and the target is read through COM for each shortcut.
                        bool byTarget = e.InstallLocation.Length > 0 && Remover.Inside(ShortcutTarget(lnk), e.InstallLocation);
                        if (byName || byTarget) Add(found, seen, FileItem(lnk, "Desktop shortcut"));
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            // Packaged applications keep their data under a package-family folder of their own.
            if (e.Kind == EntryKind.StoreApp && e.PackageFamilyName.Length > 0)
            {
                // Packaged apps get a single candidate: LocalApplicationData\Packages\ followed by
                // the package family name.
                string pkg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "Packages", e.PackageFamilyName);
                if (Directory.Exists(pkg)) Add(found, seen, Folder(pkg, "App data"));
            }

            // And in the registry, whose entries belong to no folder the disk would reveal.
            if (e.Kind == EntryKind.Registry) ScanRegistry(e, nameKey, pubKey, others, found, seen);

            // Nesting is resolved before sorting, so folder sizes of dropped inner items never
            // affect the order.
            found = Outermost(found);
            found.Sort(delegate(Leftover a, Leftover b)
            {
                // Files and folders come first, then larger items before smaller ones, then paths
                // alphabetically.
                if (a.IsRegistry != b.IsRegistry) return a.IsRegistry ? 1 : -1;
                if (a.Bytes != b.Bytes) return b.Bytes.CompareTo(a.Bytes);
                return string.Compare(a.Path, b.Path, StringComparison.CurrentCultureIgnoreCase);
            });
            return found;
        }

        /// <summary>
        /// Within the folders being removed, only the outermost matter: a program's settings
        /// folder under its own install folder, for instance, goes with it.
        /// </summary>
        static List<Leftover> Outermost(List<Leftover> items)
        {
            // Registry items are always kept. A file or folder is dropped when Remover.Inside
            // places it within another folder item with a different path. Every pair is compared,
            // so the cost grows with the square of the list length.
            List<Leftover> keep = new List<Leftover>();
            foreach (Leftover a in items)
            {
                if (a.IsRegistry) { keep.Add(a); continue; }
                bool nestedInFolder = false;
                foreach (Leftover b in items)
                {
                    if (object.ReferenceEquals(a, b)) continue;
                    if (b.Kind != LeftoverKind.Folder) continue;
                    if (string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!Remover.Inside(a.Path, b.Path)) continue;
                    nestedInFolder = true;
                    break;
                }
                if (!nestedInFolder) keep.Add(a);
            }
            return keep;
        }

        // -------- registry --------

        static readonly RegistryHive[] Hives = new RegistryHive[] {
            RegistryHive.CurrentUser, RegistryHive.LocalMachine
        };
        /// <summary>
        /// RunOnce is read only in the native tree, while Run is also read under WOW6432Node.
        /// </summary>
        static readonly string[] RunPaths = new string[] {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"
        };

        /// <summary>
        /// Keys that outlived their program: settings keys under SOFTWARE named after the
        /// product, or under SOFTWARE\Publisher\Product; startup entries naming the program or
        /// pointing into its folder; and the uninstall entry itself when it is still present.
        /// </summary>
        static void ScanRegistry(AppEntry e, string nameKey, string pubKey, List<AppEntry> others,
                                 List<Leftover> found, HashSet<string> seen)
        {
            // Product settings, carrying the product's name.
            foreach (RegistryHive hive in Hives)
            foreach (string root in new string[] { @"SOFTWARE", @"SOFTWARE\WOW6432Node" })
            {
                // Both views are reached by naming WOW6432Node in the path while always opening
                // the 64-bit view. An access or I/O failure skips only this hive and root pair.
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (RegistryKey rootKey = baseKey.OpenSubKey(root))
                    {
                        // Leaving through continue still disposes both keys, because the using
                        // blocks end first.
                        if (rootKey == null) continue;
                        foreach (string child in rootKey.GetSubKeyNames())
                        {
                            string ck = Normalise(child);
                            if (IsNeverTouch(ck)) continue;

                            // A matching child key is offered whole, and the publisher check is
                            // not applied to it.
                            if (NameMatches(ck, nameKey))
                            {
                                Add(found, seen, RegKey(hive, root + "\\" + child, "Settings"));
                                continue;
                            }

                            // The company's key, when nothing else of the company's remains in
                            // it: same reasoning as publisher folders, same three-letter floor.
                            if (pubKey.Length < 3 || ck != pubKey) continue;

                            // Inside the publisher key, every subkey that is not ours counts as
                            // other content, products owned by other listed programs included.
                            using (RegistryKey pub = rootKey.OpenSubKey(child))
                            {
                                if (pub == null) continue;
                                string[] products = pub.GetSubKeyNames();
                                bool hasOurs = false, hasOthers = false;
                                foreach (string product in products)
                                {
                                    if (NameMatches(Normalise(product), nameKey))
                                    {
                                        hasOurs = true;
                                        Add(found, seen, RegKey(hive, root + "\\" + child + "\\" + product, "Settings"));
                                    }
                                    else hasOthers = true;
                                }
                                // The branch is offered only if it also has no values of its own.
                                // Its subkeys are exported and deleted with it, so this decides
                                // whether the whole company key goes.
                                if (hasOurs && !hasOthers && pub.GetValueNames().Length == 0)
                                    Add(found, seen, RegKey(hive, root + "\\" + child, "Publisher branch, now empty"));
                            }
                        }
                    }
                }
                catch (System.Security.SecurityException) { }
                catch (IOException) { }
            }

            // Entries left by programs that start with Windows.
            foreach (RegistryHive hive in Hives)
            foreach (string path in RunPaths)
            {
                try
                {
                    // Each Run key is opened anew per hive and path. A missing key yields null and
                    // is skipped.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (RegistryKey key = baseKey.OpenSubKey(path))
                    {
                        if (key == null) continue;
                        foreach (string value in key.GetValueNames())
                        {
                            object o = key.GetValue(value);
                            // Values that are not strings, such as binary or multi-string data,
                            // are compared through ToString.
                            string data = o == null ? "" : o.ToString();
                            bool byName = NameMatches(Normalise(value), nameKey);
                            // The install location is matched as a plain case-insensitive
                            // substring of the command line, so quoted paths and arguments do not
                            // prevent a match.
                            bool byPath = e.InstallLocation.Length > 0 &&
                                          data.IndexOf(e.InstallLocation, StringComparison.OrdinalIgnoreCase) >= 0;
                            if (!byName && !byPath) continue;
                            Leftover item = new Leftover();
                            item.Kind = LeftoverKind.RegistryValue;
                            item.Hive = hive;
                            item.SubKey = path;
                            item.ValueName = value;
                            item.Path = Printable(hive, path);
                            item.Where = "Starts with Windows";
                            Add(found, seen, item);
                        }
                    }
                }
                catch (System.Security.SecurityException) { }
                catch (IOException) { }
            }

            // And the program's own uninstall entry, when it is still there.
            if (Remover.StillInstalled(e))
            {
                // The entry is always opened later through the 64-bit view, so a 32-bit entry has
                // to be addressed through WOW6432Node in its path.
                string tree = e.View == RegistryView.Registry32 ? @"SOFTWARE\WOW6432Node" : @"SOFTWARE";
                Add(found, seen, RegKey(e.Hive, tree + @"\Microsoft\Windows\CurrentVersion\Uninstall\" + e.KeyName,
                                        "Installed-programs list"));
            }
        }

        /// <summary>True if one of the other programs carries this name.</summary>
        static bool OwnedByRemoved(string keyName, List<AppEntry> others)
        {
            // Compared with NameMatches, so a key such as "ToolPro" counts as owned by another
            // program named "Tool Pro", but not one named "Tool".
            string nk = Normalise(keyName);
            foreach (AppEntry o in others)
                if (NameMatches(nk, Normalise(o.Name))) return true;
            return false;
        }

        /// <summary>
        /// Builds a whole-key item, removed later with DeleteSubKeyTree. ValueName stays unset, so
        /// the key used by Add ends in an empty value name.
        /// </summary>
        static Leftover RegKey(RegistryHive hive, string subKey, string where)
        {
            Leftover item = new Leftover();
            item.Kind = LeftoverKind.RegistryKey;
            item.Hive = hive;
            item.SubKey = subKey;
            item.Path = Printable(hive, subKey);
            item.Where = where;
            return item;
        }

        static string Printable(RegistryHive hive, string subKey)
        {
            // Only the two hives in Hives reach this, so anything other than LocalMachine is shown
            // as the current user's hive.
            return (hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE\\" : "HKEY_CURRENT_USER\\") + subKey;
        }

        /// <summary>Whether a folder of this name would be matched to this application at all.</summary>
        public static bool WouldMatch(string folderName, string appName)
        {
            // Tests only the name rule, without the NeverTouch list that WouldOffer adds.
            return NameMatches(Normalise(folderName), Normalise(appName));
        }

        /// <summary>Whether a folder of this name would be suggested for removal, skips included.</summary>
        public static bool WouldOffer(string folderName, string appName)
        {
            string leaf = Normalise(folderName);
            return !IsNeverTouch(leaf) && NameMatches(leaf, Normalise(appName));
        }

        static bool NameMatches(string folderKey, string nameKey)
        {
            // An exact match always counts. A containing match needs a product key of at least
            // five characters: "myapp" matches "myappbeta", but "app" matches only "app".
            if (folderKey.Length == 0 || nameKey.Length == 0) return false;
            if (folderKey == nameKey) return true;
            if (nameKey.Length < 5) return false;  // too short to claim a containing name
            return folderKey.StartsWith(nameKey, StringComparison.Ordinal)
                || folderKey.Contains(nameKey);
        }

        static bool IsNeverTouch(string normalisedLeaf)
        {
            // A name made only of punctuation or symbols normalises to empty and is never offered.
            if (normalisedLeaf.Length == 0) return true;
            return Array.IndexOf(NeverTouch, normalisedLeaf) >= 0;
        }

        // Folders that other programs are installed in. Folders nested inside this program's
        // own install folder are not counted.
        static HashSet<string> OtherInstallDirs(AppEntry e, List<AppEntry> others)
        {
            // Compared case-insensitively and without a trailing backslash, so "C:\Tool\" and
            // "c:\tool" collapse to one entry.
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AppEntry o in others)
            {
                // The program being scanned is skipped by reference, in case the caller leaves it
                // in the list.
                if (object.ReferenceEquals(o, e)) continue;
                if (o.InstallLocation.Length == 0) continue;
                // Programs installed within e's own folder do not protect it, so the program
                // folder can still be offered.
                if (Remover.Inside(o.InstallLocation, e.InstallLocation)) continue;
                dirs.Add(o.InstallLocation.TrimEnd('\\'));
            }
            return dirs;
        }

        static bool Occupied(string dir, HashSet<string> otherDirs)
        {
            foreach (string other in otherDirs)
            {
                // A folder is protected both when it lies within another program's install folder
                // and when it holds one.
                if (Remover.Inside(other, dir) || Remover.Inside(dir, other)) return true;
            }
            return false;
        }

        static List<KeyValuePair<string, string>> SearchRoots()
        {
            List<KeyValuePair<string, string>> roots = new List<KeyValuePair<string, string>>();
            // Empty or missing locations are never added, so the 32-bit variables drop out where
            // the environment lacks them.
            Action<string, string> add = delegate(string path, string label)
            {
                if (!string.IsNullOrEmpty(path)) roots.Add(new KeyValuePair<string, string>(path, label));
            };
            add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Program files");
            add(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Program files (32-bit)");
            add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Shared app data");
            add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Settings");
            add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cache and settings");
            add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), "Per-user programs");
            add(Environment.GetEnvironmentVariable("CommonProgramFiles"), "Shared components");
            add(Environment.GetEnvironmentVariable("CommonProgramFiles(x86)"), "Shared components (32-bit)");
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // LocalLow has no Environment.SpecialFolder value, so it is built from the profile
            // path.
            if (home.Length > 0) add(Path.Combine(home, @"AppData\LocalLow"), "Low-privilege data");
            return roots;
        }

        // A folder that cannot be read is treated as having no subfolders.
        static string[] SubFolders(string dir)
        {
            // Returning an empty list here means an unreadable publisher folder has no subfolders,
            // so hasOurs stays false and it is not offered.
            try { return Directory.GetDirectories(dir); }
            catch (IOException) { return new string[0]; }
            catch (UnauthorizedAccessException) { return new string[0]; }
        }

        // A folder that cannot be read counts as holding files, so it is not offered as empty.
        static bool HasFiles(string dir)
        {
            try { return Directory.GetFiles(dir).Length > 0; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// Where a shortcut points, read through the scripting host.
        /// Empty when the scripting host is missing or the shortcut is unreadable.
        /// </summary>
        static string ShortcutTarget(string lnk)
        {
            try
            {
                // Late-bound COM through a ProgID, so no interop assembly is referenced. Any
                // failure along the way, including a missing shell object, yields an empty string.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return "";
                object shell = Activator.CreateInstance(t);
                try
                {
                    // CreateShortcut opens an existing .lnk for reading here, and nothing is saved
                    // back.
                    object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                    object target = link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, link, null);
                    Marshal.ReleaseComObject(link);
                    return target == null ? "" : target.ToString();
                }
                finally { Marshal.ReleaseComObject(shell); }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// The size comes from Native.FolderSize and serves only for sorting and display.
        /// </summary>
        static Leftover Folder(string path, string where)
        {
            Leftover item = new Leftover();
            item.Kind = LeftoverKind.Folder;
            item.Path = path;
            item.Where = where;
            item.Bytes = Native.FolderSize(path, 4000);
            return item;
        }

        static Leftover FileItem(string path, string where)
        {
            Leftover item = new Leftover();
            item.Kind = LeftoverKind.File;
            item.Path = path;
            item.Where = where;
            // An unreadable or vanished file is listed with size zero instead of being dropped.
            try { item.Bytes = new FileInfo(path).Length; } catch (IOException) { item.Bytes = 0; }
            return item;
        }

        static void Add(List<Leftover> list, HashSet<string> seen, Leftover item)
        {
            if (item == null) return;
            // The value name is part of the key, so several startup values under one Run key are
            // kept as separate items.
            if (!seen.Add(item.Kind + "|" + item.Path + "|" + item.ValueName)) return;
            list.Add(item);
        }

        /// <summary>
        /// Removes what was ticked, backing up registry entries before they go. Returns how
        /// many items were removed; failures are added to the log.
        /// </summary>
        public static int Remove(List<Leftover> items, bool recycle, string backupDir, List<string> log)
        {
            // Items are handled one at a time. An exception on one is logged with its message and
            // does not stop the rest.
            int done = 0;
            foreach (Leftover item in items)
            {
                if (!item.Selected) continue;
                try
                {
                    if (item.IsRegistry)
                    {
                        // The export runs before deletion for registry items only. A failed export
                        // does not block removal.
                        Backup(item, backupDir);
                        if (RemoveRegistry(item)) done++;
                        else log.Add("Could not remove " + item.Display);
                    }
                    else if (Native.Delete(item.Path, recycle)) done++;
                    else log.Add("Could not delete " + item.Path);
                }
                catch (Exception ex) { log.Add(item.Display + ": " + ex.Message); }
            }
            return done;
        }

        /// <summary>
        /// Returns true when the value or key is gone, including when it was already missing, and
        /// false when access or I/O fails.
        /// </summary>
        static bool RemoveRegistry(Leftover item)
        {
            // Opened in the 64-bit view; 32-bit keys are addressed through WOW6432Node in the path.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(item.Hive, RegistryView.Registry64))
                {
                    if (item.Kind == LeftoverKind.RegistryValue)
                    {
                        using (RegistryKey key = baseKey.OpenSubKey(item.SubKey, true))
                        {
                            // A Run key that no longer exists counts as already removed.
                            if (key == null) return true;
                            key.DeleteValue(item.ValueName, false);
                            return true;
                        }
                    }
                    // Whole keys are deleted from their parent. A path without a backslash, or one
                    // that starts with one, has no usable parent and is reported as failed.
                    int slash = item.SubKey.LastIndexOf('\\');
                    if (slash <= 0) return false;
                    string parent = item.SubKey.Substring(0, slash);
                    string leaf = item.SubKey.Substring(slash + 1);
                    using (RegistryKey key = baseKey.OpenSubKey(parent, true))
                    {
                        if (key == null) return true;
                        // Deletes the key with all its subkeys. The false argument makes an
                        // already missing key a success instead of an error.
                        key.DeleteSubKeyTree(leaf, false);
                        return true;
                    }
                }
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Keys are exported before they go, so they can be restored. Best effort: if the tool
        /// cannot run or the export fails, the removal proceeds without it.
        /// </summary>
        static void Backup(Leftover item, string backupDir)
        {
            // No folder given means no export, and removal goes ahead regardless.
            if (string.IsNullOrEmpty(backupDir)) return;
            try
            {
                Directory.CreateDirectory(backupDir);
                // The file name is the hive, then the key path with backslashes turned into
                // underscores and, for a startup value, the value name, keeping the last 80
                // characters of path and value. HKCU SOFTWARE\Vendor\Product becomes
                // HKCU_SOFTWARE_Vendor_Product.reg, and a later export of the same item overwrites
                // it through /y.
                string hive = item.Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                string leaf = item.SubKey.Replace('\\', '_');
                if (item.Kind == LeftoverKind.RegistryValue) leaf += "_" + item.ValueName;
                foreach (char c in Path.GetInvalidFileNameChars()) leaf = leaf.Replace(c, '_');
                if (leaf.Length > 80) leaf = leaf.Substring(leaf.Length - 80);
                string file = Path.Combine(backupDir, hive + "_" + leaf + ".reg");
                // For a startup value this exports the whole Run key that holds it, not just the
                // value.
                string spec = hive + "\\" + item.SubKey;
                // Both arguments are wrapped in double quotes, so a path containing one is not
                // exported at all.
                if (spec.IndexOf('"') >= 0 || file.IndexOf('"') >= 0) return;
                ProcessStartInfo psi = new ProcessStartInfo("reg.exe", "export \"" + spec + "\" \"" + file + "\" /y");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both redirected streams are drained before waiting, so a full pipe cannot
                    // stall reg.exe. The wait is capped at twenty seconds.
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(20000);
                }
            }
            catch (Exception) { }
        }

        /// <summary>A fresh folder for this session's backups, under the uninstaller's own data.</summary>
        public static string BackupFolderFor(AppEntry e)
        {
            // Backups live under the current user's local application data, whichever hive the
            // keys came from.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "ZUninstaller", "Backups");
            StringBuilder sb = new StringBuilder();
            // Characters not allowed in file names become underscores before the date and minute
            // stamp is appended.
            foreach (char c in e.Name)
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return Path.Combine(root, sb.ToString().Trim() + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm"));
        }
    }
}
