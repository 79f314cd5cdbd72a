using System;
using System.Collections.Generic;
using ZForms = System.Windows.Forms;

namespace ZUninstaller
{
    /// <summary>
    /// The installed programs on the left; the leftovers of the selected one on the right, each
    /// with a tick box, and the buttons that find and remove them.
    /// </summary>
    class MainForm : ZForms.Form
    {
        readonly List<AppEntry> entries;
        readonly ZForms.ListBox programs = new ZForms.ListBox();
        readonly ZForms.ListView found = new ZForms.ListView();
        readonly ZForms.CheckBox recycle = new ZForms.CheckBox();
        List<Leftover> items = new List<Leftover>();
        AppEntry scanned;

        public MainForm(List<AppEntry> installed)
        {
            entries = installed;
            entries.Sort(delegate(AppEntry a, AppEntry b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });

            Text = "ZUninstaller";
            ClientSize = new System.Drawing.Size(900, 520);
            StartPosition = ZForms.FormStartPosition.CenterScreen;

            programs.Dock = ZForms.DockStyle.Left;
            programs.Width = 280;
            foreach (AppEntry e in entries) programs.Items.Add(e.Name);

            found.Dock = ZForms.DockStyle.Fill;
            found.View = ZForms.View.Details;
            found.CheckBoxes = true;
            found.FullRowSelect = true;
            found.Columns.Add("Where", 170);
            found.Columns.Add("What", 330);
            found.Columns.Add("Size", 90, ZForms.HorizontalAlignment.Right);

            var find = new ZForms.Button();
            find.Text = "Find leftovers";
            find.AutoSize = true;
            find.Click += delegate { OnFind(); };

            recycle.Text = "Move files to the Recycle Bin";
            recycle.Checked = true;
            recycle.AutoSize = true;

            var remove = new ZForms.Button();
            remove.Text = "Remove";
            remove.AutoSize = true;
            remove.Click += delegate { OnRemove(); };

            var bar = new ZForms.FlowLayoutPanel();
            bar.Dock = ZForms.DockStyle.Bottom;
            bar.AutoSize = true;
            bar.Padding = new ZForms.Padding(6);
            bar.Controls.AddRange(new ZForms.Control[] { find, recycle, remove });

            // Docking works from the last control added, so the list that fills comes first.
            Controls.AddRange(new ZForms.Control[] { found, programs, bar });
        }

        void OnFind()
        {
            if (programs.SelectedIndex < 0)
            {
                ZForms.MessageBox.Show(this, "Pick a program from the list first.", Text);
                return;
            }
            scanned = entries[programs.SelectedIndex];
            ShowLeftovers(Leftovers.Scan(scanned, entries));
        }

        void ShowLeftovers(List<Leftover> list)
        {
            items = list;
            found.Items.Clear();
            foreach (Leftover item in items)
                found.Items.Add(new ZForms.ListViewItem(new string[] {
                    item.Where, item.Display, item.IsRegistry ? "" : (item.Bytes / 1024).ToString("N0") + " KB" }));
        }

        void OnRemove()
        {
            if (scanned == null) return;
            for (int i = 0; i < items.Count; i++) items[i].Selected = found.Items[i].Checked;
            List<string> log = new List<string>();
            int done = Leftovers.Remove(items, recycle.Checked, Leftovers.BackupFolderFor(scanned), log);
            ZForms.MessageBox.Show(this, done + " item(s) removed." +
                (log.Count > 0 ? "\n\n" + string.Join("\n", log.ToArray()) : ""), Text);
            ShowLeftovers(Leftovers.Scan(scanned, entries));
        }
    }
}
