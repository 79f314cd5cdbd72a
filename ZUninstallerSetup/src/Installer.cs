using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ZUninstallerSetup
{
    static class Installer
    {
        public static void Install(bool desktop)
        {
            // A running copy would hold the exe open, so it could be neither replaced nor deleted.
            StopRunning();

            Directory.CreateDirectory(Product.InstallDir);

            // Write the new build beside the live one and swap it in, so a
            // failed copy can never leave the app half-written.
            string stage = Product.AppExe + ".new";
            // The resource name must match the embedded file exactly.
            using (Stream src = Assembly.GetExecutingAssembly()
                                        .GetManifestResourceStream("ZUninstaller.exe"))
            using (FileStream dst = File.Create(stage))
            {
                src.CopyTo(dst);
            }
            // File.Move fails if the destination exists, so the old build goes first.
            if (File.Exists(Product.AppExe)) File.Delete(Product.AppExe);
            File.Move(stage, Product.AppExe);

            // Re-running setup from a shortcut must not delete itself, so only
            // copy the uninstaller when setup isn't already the uninstaller.
            string running = Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath);
            // Both paths are normalised and compared without case, because Windows paths ignore
            // case.
            if (!string.Equals(running, Path.GetFullPath(Product.UninstallExe),
                               StringComparison.OrdinalIgnoreCase))
                File.Copy(running, Product.UninstallExe, true);

            Shortcut(Product.StartMenuLink);
            // When the box is unchecked, a desktop shortcut left by an earlier install is removed.
            if (desktop)
                Shortcut(Product.DesktopLink);
            else
                DeleteFile(Product.DesktopLink);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Product.UninstallKey))
            {
                key.SetValue("DisplayName", Product.Name);
                key.SetValue("DisplayVersion", Product.Version);
                key.SetValue("Publisher", Product.Publisher);
                key.SetValue("DisplayIcon", Product.AppExe);
                key.SetValue("InstallLocation", Product.InstallDir);
                // The path is quoted because profile paths may contain spaces.
                key.SetValue("UninstallString", "\"" + Product.UninstallExe + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + Product.UninstallExe + "\" /uninstall /silent");
                key.SetValue("URLInfoAbout", Product.Website);
                key.SetValue("HelpLink", "mailto:info@fenmeza.example");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                // This needs both files to exist already. EstimatedSize is in KB: 300,000 +
                // 200,000 bytes gives 500,000 / 1024 = 488.
                long bytes = new FileInfo(Product.AppExe).Length +
                             new FileInfo(Product.UninstallExe).Length;
                key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
            }
        }

        public static void Uninstall()
        {
            StopRunning();

            DeleteFile(Product.StartMenuLink);
            DeleteFile(Product.DesktopLink);
            // Passing false makes a repeat uninstall, or one after the key is already gone, not
            // throw.
            Registry.CurrentUser.DeleteSubKeyTree(Product.UninstallKey, false);

            // A program can't delete what it's running from. The app goes now;
            // a detached cmd removes the folder, this uninstaller included,
            // once this process has exited.
            DeleteFile(Product.AppExe);

            // Three pings take about two seconds, which gives this process time to exit before rd
            // removes the folder and Uninstall.exe with it.
            var cmd = new ProcessStartInfo("cmd.exe",
                "/c ping 127.0.0.1 -n 3 > nul & rd /s /q \"" + Product.InstallDir + "\"");
            cmd.CreateNoWindow = true;
            cmd.UseShellExecute = false;
            Process.Start(cmd);
        }

        public static void Launch()
        {
            var info = new ProcessStartInfo(Product.AppExe);
            info.WorkingDirectory = Product.InstallDir;
            info.UseShellExecute = true;
            Process.Start(info);
        }

        static void StopRunning()
        {
            foreach (Process p in Process.GetProcessesByName(Product.Name))
            {
                try
                {
                    p.Kill();
                    // After 5 seconds the loop moves on, even if the process still holds its
                    // files.
                    p.WaitForExit(5000);
                }
                catch (InvalidOperationException) { }   // already gone
                catch (System.ComponentModel.Win32Exception) { }
                finally { p.Dispose(); }
            }
        }

        static void DeleteFile(string path)
        {
            // Best effort: a missing or locked file is left as it is.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // WScript.Shell is on every Windows install and makes a proper
        // shortcut (icon, working directory) without pulling in COM interop.
        static void Shortcut(string path)
        {
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            object wsh = Activator.CreateInstance(shell);
            try
            {
                object link = shell.InvokeMember("CreateShortcut",
                    BindingFlags.InvokeMethod, null, wsh, new object[] { path });
                Type linkType = link.GetType();

                linkType.InvokeMember("TargetPath",
                    BindingFlags.SetProperty, null, link, new object[] { Product.AppExe });
                linkType.InvokeMember("WorkingDirectory",
                    BindingFlags.SetProperty, null, link, new object[] { Product.InstallDir });
                linkType.InvokeMember("Description",
                    BindingFlags.SetProperty, null, link, new object[] { Product.Name + " by Red Z Apps" });
                // ",0" picks the first icon in the exe.
                linkType.InvokeMember("IconLocation",
                    BindingFlags.SetProperty, null, link, new object[] { Product.AppExe + ",0" });

                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(link);
            }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(wsh); }
        }
    }
}
