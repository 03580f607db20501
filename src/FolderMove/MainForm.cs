/*
 * The main window. Lists the known folders with where they point now, their Windows default, the
 * planned new place, their User Shell Folders value and size; moves the ticked ones to another
 * place or back to the default, restarts Explorer, writes the desktop icon settings and keeps the
 * theme. The licence check runs at start unless NoLicenseStart; while the mode is locked only moves
 * back to the default run. Messages go to the log at the bottom, one line each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Quarolix.License;

namespace FolderMove
{
    /// <summary>
    /// Each list row's Tag is the KFolder it shows, so every job reads the ticked or selected rows
    /// back into the same objects that RefreshList, ShowTargets and MoveOne update.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Product names the saved licence state file and goes to the server as the product
        /// parameter; AppName is the window title and the licence dialog's heading.
        /// </summary>
        internal const string Product = "foldermove", AppName = "brinolia-個人資料夾搬家";
        // 授權受限時還能用與暫停的功能
        internal const string Limited = "查看目前位置、重啟檔案總管、搬回 Windows 預設位置照常可以用（搬出去的資料夾一定搬得回來）。\n" +
            "暫停使用的是：搬到其他位置、修正桌面圖示設定。";

        /// <summary>Set before the form is constructed, so that startup skips its licence step.</summary>
        public static bool NoLicenseStart;

        /// <summary>
        /// Built once; RefreshList reads these same objects after Known.Refresh, and they are the
        /// Tags of the list rows.
        /// </summary>
        readonly List<KFolder> folders = Known.Create();
        /// <summary>
        /// One box per DeskIcons.Items row, in that order, so icons[i] and DeskIcons.Items[i]
        /// belong together.
        /// </summary>
        internal readonly List<CheckBox> icons = new List<CheckBox>();
        readonly Label who = new Label { AutoSize = true, Margin = new Padding(3, 8, 12, 3) };
        readonly LinkLabel licence = new LinkLabel { AutoSize = true, Margin = new Padding(3, 8, 12, 3) };
        internal readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true };
        internal readonly TextBox parent = new TextBox { Width = 320 };
        internal readonly TextBox log = new TextBox { Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        internal readonly ContextMenuStrip themeMenu;
        /// <summary>
        /// Set by each RefreshList; MoveAll builds the AppData entry of its list from it, and
        /// MoveOne hands it to Rules.Check and Known.SetPath.
        /// </summary>
        string profile = "";
        /// <summary>
        /// Until a check runs, this is a fresh gate whose Mode is Pending, which the self-test
        /// shows is not locked, so with NoLicenseStart every job runs.
        /// </summary>
        LicenseGate gate = new LicenseGate();

        public MainForm()
        {
            XyTheme.Load();
            Text = AppName;
            ClientSize = new Size(1040, 640);
            StartPosition = FormStartPosition.CenterScreen;
            foreach (string c in new[] { "名稱", "目前位置", "預設位置", "新位置", "User Shell Folders", "大小" })
                list.Columns.Add(c, c == "名稱" || c == "大小" ? 80 : 200);
            // Six cells to match the six columns: cells 1, 2, 4 and 5 are filled by RefreshList,
            // and cell 3 by ShowTargets.
            foreach (KFolder f in folders) list.Items.Add(new ListViewItem(new[] { f.Zh, "", "", "", "", "" }) { Tag = f });
            themeMenu = XyTheme.Menu(old => XyTheme.Paint(this, old));

            FlowLayoutPanel iconRow = Row(DockStyle.Bottom, new Label { Text = "桌面圖示：", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            foreach (string[] it in DeskIcons.Items) { var cb = new CheckBox { AutoSize = true, Tag = it }; icons.Add(cb); iconRow.Controls.Add(cb); }
            iconRow.Controls.Add(Btn("修正桌面圖示設定", b => ApplyIcons()));
            // With docking, the control added first is laid out last, so adding the list first
            // lets Fill take only what the top row, the log, the icon row and the path row leave.
            Controls.Add(list);
            Controls.Add(Row(DockStyle.Bottom, new Label { Text = "新位置（上層資料夾）：", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, parent,
                Btn("瀏覽…", b => Browse()), Btn("個別指定…", b => PickCustom()), Btn("搬到其他位置", b => MoveElsewhere()),
                Btn("搬回 Windows 預設位置", b => BackToDefault()), Btn("重新整理", b => RefreshList()), Btn("重啟檔案總管", b => RestartExplorer())));
            Controls.Add(iconRow);
            Controls.Add(log);
            Controls.Add(Row(DockStyle.Top, who, licence, Btn("🎨 主題", b => themeMenu.Show(b, 0, b.Height))));
            // Every keystroke in the parent box recomputes each Target and the new-place column.
            parent.TextChanged += delegate { ShowTargets(); };
            licence.LinkClicked += delegate { ShowLicence(); };

            if (!NoLicenseStart)
            {
                // Check may contact the server, so it runs before ShowMode draws the licence link;
                // the dialog waits for Shown so that it opens over the visible window.
                gate = LicenseGate.Check(Product);
                Shown += delegate { if (gate.Locked || gate.Remind) ShowLicence(); };
            }
            ShowMode();
            RefreshList();
            XyTheme.Paint(this, null);
        }

        static FlowLayoutPanel Row(DockStyle dock, params Control[] cs)
        {
            var row = new FlowLayoutPanel { Dock = dock, AutoSize = true, Padding = new Padding(4) };
            row.Controls.AddRange(cs);
            return row;
        }

        /// <summary>
        /// The click hands the button to its action, so the theme button can open its menu just
        /// below itself.
        /// </summary>
        static Button Btn(string text, Action<Button> click)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += delegate { click(b); };
            return b;
        }

        void Log(string s) { log.AppendText(s + Environment.NewLine); }

        /// <summary>
        /// 1536 gives 1.5 KB, 5242880 gives 5 MB and 3221225472 gives 3 GB; anything under 1 MB
        /// stays in KB, so 0 shows as 0 KB.
        /// </summary>
        static string Human(long n)
        {
            if (n < 1 << 20) return (n / 1024.0).ToString("0.#") + " KB";
            if (n < 1 << 30) return (n / 1048576.0).ToString("0.#") + " MB";
            return (n / 1073741824.0).ToString("0.##") + " GB";
        }

        void ShowMode()
        {
            ThemePalette p = XyTheme.P;
            licence.Text = "授權：" + LicenseDialog.Describe(gate);
            licence.LinkColor = gate.Locked ? p.Red : gate.Remind ? p.Warn : p.Green;
        }

        void ShowLicence() { new LicenseDialog(AppName, Product, gate, Limited).Show(this); }

        /// <summary>畫面截圖用：不問伺服器，直接換成這個模式的顯示與限制。</summary>
        public void ForceLicenseModeForShot(LicMode mode)
        {
            // A gate built here has Dated false, so Describe adds no days, and no server is asked.
            gate = new LicenseGate { Mode = mode };
            ShowMode();
        }

        internal void RefreshList()
        {
            // The profile is read first because Refresh, the status line and later moves all use
            // it.
            profile = Known.Profile();
            Known.Refresh(folders, profile);
            who.Text = "個人資料夾：" + profile;
            foreach (ListViewItem it in list.Items)
            {
                var f = (KFolder)it.Tag;
                it.SubItems[1].Text = f.Current;
                it.SubItems[2].Text = f.Default;
                it.SubItems[4].Text = Known.TwinValue(f);
                it.SubItems[5].Text = Human(Mover.DirSize(f.Current));
            }
            ShowTargets();
            LoadIcons();
        }

        void LoadIcons()
        {
            foreach (CheckBox cb in icons)
            {
                // Each Tag is a DeskIcons.Items row: entry 0 is the caption, entry 1 the value
                // name that is read and written, and entry 2 compared with "1" is the last
                // argument to Shown; the caption gets a note when Mismatch reports that the two
                // places disagree.
                string[] it = (string[])cb.Tag;
                cb.Checked = DeskIcons.Shown(Registry.CurrentUser, DeskIcons.BaseKey, it[1], it[2] == "1");
                cb.Text = it[0] + (DeskIcons.Mismatch(Registry.CurrentUser, DeskIcons.BaseKey, it[1]) ? "（兩處設定不一致）" : "");
            }
        }

        // 新位置＝上層資料夾＋資料夾名稱；個別指定過的用自己的
        void ShowTargets()
        {
            foreach (ListViewItem it in list.Items)
            {
                var f = (KFolder)it.Tag;
                // With parent D:\ and Name Desktop, the Target is D:\Desktop; a blank parent gives
                // an empty Target, and a Custom place wins over both.
                try { f.Target = !string.IsNullOrEmpty(f.Custom) ? f.Custom : parent.Text.Trim().Length == 0 ? "" : Path.Combine(parent.Text, f.Name); }
                catch (ArgumentException) { f.Target = parent.Text; }   // 格式不對的留給 Rules.Check 說明
                it.SubItems[3].Text = f.Target;
            }
        }

        void Browse()
        {
            using (var d = new FolderBrowserDialog())
                if (d.ShowDialog(this) == DialogResult.OK) parent.Text = d.SelectedPath;
        }

        // 選取的資料夾改用自己的位置；取消就回到跟著上層資料夾
        void PickCustom()
        {
            // This works on the selected rows, not the ticked ones, so nothing happens without a
            // selection.
            if (list.SelectedItems.Count == 0) { Log("請先選一個資料夾"); return; }
            using (var d = new FolderBrowserDialog())
            {
                string path = d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
                // The one chosen path goes to every selected row.
                foreach (ListViewItem it in list.SelectedItems) ((KFolder)it.Tag).Custom = path;
            }
            ShowTargets();
        }

        List<KFolder> Ticked()
        {
            var l = new List<KFolder>();
            foreach (ListViewItem it in list.CheckedItems) l.Add((KFolder)it.Tag);
            return l;
        }

        internal void MoveElsewhere()
        {
            // BackToDefault overwrites Target with Default, and a refused batch returns before the
            // refresh that would reset it, so the targets are recomputed before use.
            ShowTargets();
            MoveAll(Ticked());
        }

        internal void BackToDefault()
        {
            List<KFolder> l = Ticked();
            // Every ticked folder aims at its Windows default, which is what lets a locked gate
            // accept the batch.
            foreach (KFolder f in l) f.Target = f.Default;
            MoveAll(l);
        }

        /// <summary>True when every folder's Target is its Default, which a locked licence still allows.</summary>
        public static bool OnlyBackToDefault(List<KFolder> list)
        {
            // An empty list counts as true, but MoveAll stops on an empty list before it asks.
            try { return list.TrueForAll(f => Paths.Same(f.Target, f.Default)); }
            catch (Exception) { return false; }   // 路徑寫錯的也不算搬回預設
        }

        void MoveAll(List<KFolder> todo)
        {
            if (todo.Count == 0) { Log("請先勾選要搬的資料夾"); return; }
            // While locked, one folder aimed anywhere but its default refuses the whole batch, and
            // nothing moves.
            if (gate.Locked && !OnlyBackToDefault(todo))
            {
                Log("授權目前是「" + LicenseDialog.Describe(gate) + "」，只能把資料夾搬回 Windows 預設位置。");
                return;
            }
            // These three places, the Windows and Program Files folders and the profile's AppData,
            // go to Rules.Check with every target.
            string[] sys = { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Path.Combine(profile, "AppData") };
            foreach (KFolder f in todo)
            {
                // A failure on one folder is logged, and the loop goes on with the rest.
                try { MoveOne(f, sys); }
                catch (Exception e) { Log(f.Zh + "：" + e.Message); }
            }
            // The shell is notified and the list is read again even when every folder failed.
            Known.NotifyShell();
            RefreshList();
        }

        void MoveOne(KFolder f, string[] sys)
        {
            var others = new List<string>();
            // Rules.Check also gets the places where all the other known folders live now.
            foreach (KFolder o in folders) if (o != f) others.Add(o.Current);
            string why = Rules.Check(f.Target, f.Current, profile, sys, others);
            // A non-null reason stops this folder before any file moves; the window tests expect
            // reasons such as 沒有指定位置 for an empty target.
            if (why != null) { Log(f.Zh + "：" + why); return; }
            if (Paths.Same(f.Target, f.Current)) { Log(f.Zh + "：已經在 " + f.Target); return; }

            string old = f.Current;
            var st = new MoveStats();
            // Contents move first, then the known-folder path is set, then RemoveIfEmpty is given
            // the old place; the window test expects the old Desktop and Downloads to be gone
            // after a full move.
            Mover.MoveContents(old, f.Target, st, true);
            int h = Known.SetPath(f, f.Target, profile);
            // A non-zero result shows as eight hex digits, so -1 reads 0xFFFFFFFF.
            if (h != 0) Log(f.Zh + "：設定新位置失敗（0x" + h.ToString("X8") + "）");
            Mover.RemoveIfEmpty(old);
            // One summary line per folder with the MoveStats counters, then each of its notes
            // indented beneath it.
            Log(f.Zh + "：" + old + " → " + f.Target + "　檔案 " + st.Files + "、資料夾 " + st.Dirs + "、同名留下 " + st.Conflicts
                + "、失敗 " + st.Failed + "、略過 " + st.Skipped);
            foreach (string n in st.Notes) Log("　" + n);
        }

        internal void RestartExplorer()
        {
            // Every process named explorer is ended and given up to five seconds to exit; one that
            // cannot be ended is logged, and the rest still go.
            foreach (Process p in Process.GetProcessesByName("explorer"))
                using (p)
                    try { p.Kill(); p.WaitForExit(5000); }
                    catch (Exception e) { Log("結束檔案總管失敗：" + e.Message); }
            // A new shell starts whether or not the old ones ended; Dispose frees only this
            // handle, and the started process keeps running.
            try { Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false }).Dispose(); Log("檔案總管已重新啟動"); }
            catch (Exception e) { Log("啟動檔案總管失敗：" + e.Message); }
        }

        internal void ApplyIcons()
        {
            if (gate.Locked) { Log("授權目前是「" + LicenseDialog.Describe(gate) + "」，暫停修正桌面圖示設定。"); return; }
            // Each box's state goes to its own value name; the tests read both views, 0 and 1,
            // back.
            foreach (CheckBox cb in icons) DeskIcons.Write(Registry.CurrentUser, DeskIcons.BaseKey, ((string[])cb.Tag)[1], cb.Checked);
            Known.NotifyShell();
            Log("桌面圖示設定已寫入兩處");
            LoadIcons();
        }
    }
}
