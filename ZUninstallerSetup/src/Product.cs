using System;
using System.IO;

namespace ZUninstallerSetup
{
    static class Product
    {
        public const string Name      = "ZUninstaller";
        public const string Version   = "1.0.1";
        public const string Publisher = "Red Z Apps";
        public const string Website   = "https://fenmeza.example/zuninstaller";

        /// <summary>
        /// Programs and Features lists the app from this key under the current user; Install writes
        /// it and Uninstall deletes its whole tree, so renaming it would strand entries made by
        /// earlier installs.
        /// </summary>
        public const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZUninstaller";

        /// <summary>Per-user, so installing needs no elevation.</summary>
        public static string InstallDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", Name);
            }
        }

        /// <summary>
        /// Both executables live in InstallDir, which Uninstall removes wholesale.
        /// </summary>
        public static string AppExe       { get { return Path.Combine(InstallDir, Name + ".exe"); } }
        public static string UninstallExe { get { return Path.Combine(InstallDir, "Uninstall.exe"); } }

        public static string StartMenuLink
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Name + ".lnk");
            }
        }

        public static string DesktopLink
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Name + ".lnk");
            }
        }

        /// <summary>Where ZUninstaller keeps the registry backups it makes. Untouched by setup.</summary>
        public static string BackupsDir
        {
            // This sits beside InstallDir rather than inside it, so removing InstallDir keeps the
            // backups.
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
            }
        }
    }
}
