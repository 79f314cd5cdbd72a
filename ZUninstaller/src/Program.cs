/*
 * Reads the installed entries once, then runs the main form on them until it closes.
 */
using System;
using System.Windows.Forms;

namespace ZUninstaller
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must come before any form is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(AppEntry.ReadInstalled()));
        }
    }
}
