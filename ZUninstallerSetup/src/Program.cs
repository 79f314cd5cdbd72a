using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZUninstallerSetup
{
    static class Program
    {
        /// <summary>
        /// This must run before any window exists, so that the DPI SetupForm reads is the real one.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        /// <param name="args">
        /// No arguments: interactive install. "/uninstall": remove the app.
        /// "/silent": skip the prompts; a silent install adds no desktop shortcut.
        /// </param>
        [STAThread]
        static int Main(string[] args)
        {
            bool silent = false, uninstall = false;
            foreach (string a in args)
            {
                // Unknown arguments are ignored, and the order of the switches does not matter.
                if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase)) silent = true;
                if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
            }

            // Same EXE plays both roles: the copy installed as Uninstall.exe
            // uninstalls by default.
            if (Path.GetFileName(Application.ExecutablePath).Equals("Uninstall.exe",
                    StringComparison.OrdinalIgnoreCase)) uninstall = true;

            // Sharp at native resolution instead of being bitmap-stretched.
            SetProcessDPIAware();
            // This must be set before the first control is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (uninstall)
            {
                // The exit code is 1 when the user declines and 0 after removal.
                if (!silent &&
                    MessageBox.Show("Remove ZUninstaller from this PC?\n\n" +
                        "The registry backups it made for you are kept.",
                        "Uninstall ZUninstaller",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes)
                    return 1;

                // Uninstall returns right after starting the delayed folder removal.
                Installer.Uninstall();
                if (!silent)
                    MessageBox.Show("ZUninstaller was removed.", "Uninstall ZUninstaller",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            if (silent)
            {
                // A silent install adds no desktop shortcut and never launches the app.
                Installer.Install(false);
                return 0;
            }

            Application.Run(new SetupForm());
            return 0;
        }
    }
}
