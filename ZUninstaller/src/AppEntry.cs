/*
 * Builds the list of installed programs from two registry sources. The first is the Uninstall keys
 * under HKCU and HKLM, each read once through SOFTWARE and once through SOFTWARE\WOW6432Node. The
 * second is the current user's packaged-app repository. Each AppEntry keeps hive, view and key
 * name so its key can be found again, as Remover.StillInstalled does by joining them with
 * UninstallPath. Registry entries come first, ordered by hive and then view, followed by the
 * packaged apps.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace ZUninstaller
{
    enum EntryKind { Registry, StoreApp }

    /// <summary>
    /// One installed program, from an uninstall key or a packaged app's repository key.
    /// </summary>
    class AppEntry
    {
        /// <summary>
        /// Begins with a backslash so it can be appended straight to SOFTWARE or
        /// SOFTWARE\WOW6432Node; Remover.StillInstalled builds its path from it the same way.
        /// </summary>
        public const string UninstallPath = @"\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Relative to HKCU; each subkey under it is named by a package full name.
        /// </summary>
        const string PackagesPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\" +
                                    @"CurrentVersion\AppModel\Repository\Packages";

        public string Name = "";
        public string Publisher = "";
        public string InstallLocation = "";
        public string PackageFamilyName = "";
        public EntryKind Kind;
        public RegistryHive Hive;
        /// <summary>Registry32 for an entry under SOFTWARE\WOW6432Node.</summary>
        public RegistryView View;
        /// <summary>The name of its key under ...\CurrentVersion\Uninstall.</summary>
        public string KeyName = "";

        /// <summary>
        /// The programs listed under HKCU and HKLM, both trees always opened in the 64-bit view,
        /// then the current user's packaged apps.
        /// </summary>
        public static List<AppEntry> ReadInstalled()
        {
            List<AppEntry> list = new List<AppEntry>();
            // Four passes in this order: HKCU 64, HKCU 32, HKLM 64, HKLM 32, which is the order
            // entries are added before MainForm sorts them.
            foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                string tree = view == RegistryView.Registry32 ? @"SOFTWARE\WOW6432Node" : "SOFTWARE";
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey uninstall = baseKey.OpenSubKey(tree + UninstallPath))
                {
                    // A hive without that tree, for example one with no WOW6432Node branch, gives
                    // null and that pass adds nothing.
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    using (RegistryKey key = uninstall.OpenSubKey(name))
                    {
                        // A subkey removed between listing and opening gives null and is dropped
                        // like one without a name.
                        string display = key == null ? null : key.GetValue("DisplayName") as string;
                        // Keys without a DisplayName, such as the tests' KB000 key, are never
                        // listed.
                        if (string.IsNullOrEmpty(display)) continue;
                        AppEntry e = new AppEntry();
                        e.Name = display;
                        e.Publisher = key.GetValue("Publisher") as string ?? "";
                        e.InstallLocation = key.GetValue("InstallLocation") as string ?? "";
                        e.KeyName = name;
                        e.Hive = hive;
                        e.View = view;
                        e.Kind = EntryKind.Registry;
                        list.Add(e);
                    }
                }
            }

            using (RegistryKey packages = Registry.CurrentUser.OpenSubKey(PackagesPath))
            {
                if (packages == null) return list;
                foreach (string fullName in packages.GetSubKeyNames())
                using (RegistryKey key = packages.OpenSubKey(fullName))
                {
                    // Name_Version_Architecture_ResourceId_PublisherId
                    string[] parts = fullName.Split('_');
                    // Fewer than five underscore-separated parts do not fit the pattern and are
                    // skipped; an empty ResourceId still counts, since "a_1_x64__p" splits into
                    // five parts with an empty fourth.
                    if (key == null || parts.Length < 5) continue;
                    string display = key.GetValue("DisplayName") as string;
                    AppEntry e = new AppEntry();
                    // A DisplayName starting with @{ is an indirect resource reference rather than
                    // readable text, so the package name part is used instead, as it is when the
                    // value is missing.
                    e.Name = string.IsNullOrEmpty(display) || display.StartsWith("@{") ? parts[0] : display;
                    e.InstallLocation = key.GetValue("PackageRootFolder") as string ?? "";
                    e.PackageFamilyName = parts[0] + "_" + parts[parts.Length - 1];
                    e.KeyName = fullName;
                    e.Hive = RegistryHive.CurrentUser;
                    // View is not set here and keeps its default, RegistryView.Default.
                    e.Kind = EntryKind.StoreApp;
                    list.Add(e);
                }
            }
            return list;
        }
    }
}
