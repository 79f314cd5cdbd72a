/*
 * Sorts the installed programs by name and lists them in the main window. Find leftovers scans the
 * selected one with Leftovers.Scan and shows each result as a checkable row. Remove copies the
 * ticks back onto the scanned Leftover objects and removes them through Leftovers.Remove, with
 * backups in the program's backup folder. It then reports the count and any log lines, and scans
 * again. Two index pairings hold it together: list box row i is entries[i], and list view row i is
 * items[i].
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZUninstaller
{
    /// <summary>
    /// The installed programs on the left; the leftovers of the selected one on the right, each
    /// with a tick box, and the buttons that find and remove them.
    /// </summary>
    class MainForm : Form
    {
        readonly List<AppEntry> entries;
        readonly ListBox programs = new ListBox();
        readonly ListView found = new ListView();
        readonly CheckBox recycle = new CheckBox();
        List<Leftover> items = new List<Leftover>();
        AppEntry scanned;

        public MainForm(List<AppEntry> installed)
        {
            entries = installed;
            // Sorts the caller's list in place; the list box is filled from it afterwards, so its
            // row numbers are indexes into entries.
            entries.Sort(delegate(AppEntry a, AppEntry b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });

            Text = "ZUninstaller";
            ClientSize = new System.Drawing.Size(900, 520);
            StartPosition = FormStartPosition.CenterScreen;

            programs.Dock = DockStyle.Left;
            programs.Width = 280;
            foreach (AppEntry e in entries) programs.Items.Add(e.Name);

            found.Dock = DockStyle.Fill;
            found.View = View.Details;
            found.CheckBoxes = true;
            found.FullRowSelect = true;
            found.Columns.Add("Where", 170);
            found.Columns.Add("What", 330);
            found.Columns.Add("Size", 90, HorizontalAlignment.Right);

            var find = new Button();
            find.Text = "Find leftovers";
            find.AutoSize = true;
            find.Click += delegate { OnFind(); };

            recycle.Text = "Move files to the Recycle Bin";
            recycle.Checked = true;
            recycle.AutoSize = true;

            var remove = new Button();
            remove.Text = "Remove";
            remove.AutoSize = true;
            remove.Click += delegate { OnRemove(); };

            var bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Bottom;
            bar.AutoSize = true;
            bar.Padding = new Padding(6);
            bar.Controls.AddRange(new Control[] { find, recycle, remove });

            // Docking works from the last control added, so the list that fills comes first.
            Controls.AddRange(new Control[] { found, programs, bar });
        }

        void OnFind()
        {
            if (programs.SelectedIndex < 0)
            {
                MessageBox.Show(this, "Pick a program from the list first.", Text);
                return;
            }
            // Kept so that Remove acts on the program that was scanned, even if another row has
            // been selected since.
            scanned = entries[programs.SelectedIndex];
            // All entries go along so Scan can leave alone what belongs to other listed programs.
            ShowLeftovers(Leftovers.Scan(scanned, entries));
        }

        void ShowLeftovers(List<Leftover> list)
        {
            // Rows are added in the same order as items, which OnRemove relies on when it copies
            // ticks by index.
            items = list;
            found.Items.Clear();
            // Sizes are whole kilobytes by integer division: 3000 bytes shows as 2 KB, anything
            // under 1024 as 0 KB; registry items get an empty size.
            foreach (Leftover item in items)
                found.Items.Add(new ListViewItem(new string[] {
                    item.Where, item.Display, item.IsRegistry ? "" : (item.Bytes / 1024).ToString("N0") + " KB" }));
        }

        void OnRemove()
        {
            // Before the first scan there is nothing to remove, so the click does nothing.
            if (scanned == null) return;
            for (int i = 0; i < items.Count; i++) items[i].Selected = found.Items[i].Checked;
            List<string> log = new List<string>();
            int done = Leftovers.Remove(items, recycle.Checked, Leftovers.BackupFolderFor(scanned), log);
            MessageBox.Show(this, done + " item(s) removed." +
                (log.Count > 0 ? "\n\n" + string.Join("\n", log.ToArray()) : ""), Text);
            // Scanning again leaves only what is still there, including failed and unticked items.
            ShowLeftovers(Leftovers.Scan(scanned, entries));
        }
    }
}
