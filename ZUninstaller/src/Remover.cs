using System;
using Microsoft.Win32;

namespace ZUninstaller
{
    static class Remover
    {
        /// <summary>
        /// True when path is folder itself or lies within it. Case and a trailing separator do not
        /// count, \ and / both separate, and "C:\Tool" does not hold "C:\Toolbox".
        /// </summary>
        public static bool Inside(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
            string p = path.Replace('/', '\\').TrimEnd('\\');
            string f = folder.Replace('/', '\\').TrimEnd('\\');
            return string.Equals(p, f, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the entry's own uninstall key is still there.</summary>
        public static bool StillInstalled(AppEntry e)
        {
            // Opened in the 64-bit view, as Leftovers does; a 32-bit entry is reached through
            // WOW6432Node in the path.
            string tree = e.View == RegistryView.Registry32 ? @"SOFTWARE\WOW6432Node" : "SOFTWARE";
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(e.Hive, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(tree + AppEntry.UninstallPath + "\\" + e.KeyName))
                return key != null;
        }
    }
}
