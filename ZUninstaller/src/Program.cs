using System;
using ZForms = System.Windows.Forms;

namespace ZUninstaller
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // This must be set before the first control is created.
            ZForms.Application.EnableVisualStyles();
            ZForms.Application.SetCompatibleTextRenderingDefault(false);
            ZForms.Application.Run(new MainForm(AppEntry.ReadInstalled()));
        }
    }
}
