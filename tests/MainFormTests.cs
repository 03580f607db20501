// The main window as Program creates it, each job run as a user runs it, on a scratch profile
// whose folders hold files.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FolderMove.Tests
{
    [Collection("stand-ins")]
    public class MainFormTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own scratch directory
        /// and profile.
        /// </summary>
        readonly string dir = Server.Scratch(), home;

        public MainFormTests()
        {
            home = Path.Combine(dir, "home");
            // These variables are process-wide; they point the profile, the known-folder record
            // and the config directory at the scratch directory before any form is built.
            Environment.SetEnvironmentVariable("USERPROFILE", home);
            Environment.SetEnvironmentVariable("SHELL32_STUB_STATE", Path.Combine(dir, "known-folders"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            // This is reset for every test, since one test below turns it off.
            MainForm.NoLicenseStart = true;
            // Desktop gets one file and Downloads only a subfolder holding a file, which the move
            // summaries count as 1 file and as 1 folder.
            Put("Desktop/a.txt");
            Put("Downloads/sub/b.txt");
        }

        void Put(string rel)
        {
            string p = Path.Combine(home, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, rel);
        }

        static void Tick(MainForm f, params string[] names)
        {
            // Ticks exactly the named folders and unticks all others.
            foreach (ListViewItem it in f.list.Items) it.Checked = names.Contains(((KFolder)it.Tag).Name);
        }

        static KFolder Lookup(string name)
        {
            // A fresh list read back from Known, so the asserts see what was recorded, not what
            // the form holds.
            var all = Known.Create();
            Known.Refresh(all, Known.Profile());
            return all.First(k => k.Name == name);
        }

        [Fact]
        public void MovesTwoFoldersElsewhereAndBackToTheDefault()
        {
            string to = Path.Combine(dir, "D");
            using (var f = new MainForm())
            {
                Tick(f, "Desktop", "Downloads");
                f.parent.Text = to;
                f.MoveElsewhere();
                Assert.Equal("Desktop/a.txt", File.ReadAllText(Path.Combine(to, "Desktop/a.txt")));
                Assert.True(File.Exists(Path.Combine(to, "Downloads/sub/b.txt")));
                Assert.Equal(Path.Combine(to, "Desktop"), Lookup("Desktop").Current);
                Assert.Equal(Path.Combine(to, "Downloads"), Lookup("Downloads").Current);
                // The User Shell Folders value follows the move too.
                Assert.Equal(Path.Combine(to, "Desktop"), Known.TwinValue(Lookup("Desktop")));
                Assert.False(Directory.Exists(Path.Combine(home, "Desktop")) || Directory.Exists(Path.Combine(home, "Downloads")));
                // Desktop's line counts its one file; Downloads' line counts its one subfolder.
                Assert.Contains("檔案 1、資料夾 0、同名留下 0、失敗 0", f.log.Text);
                Assert.Contains("檔案 0、資料夾 1、同名留下 0、失敗 0", f.log.Text);

                // Moving back uses the same ticks.
                f.BackToDefault();
                Assert.True(File.Exists(Path.Combine(home, "Desktop/a.txt")) && File.Exists(Path.Combine(home, "Downloads/sub/b.txt")));
                Assert.False(Directory.Exists(to + "/Desktop"));
            }
        }

        [Fact]
        public void RefusedTargetsMoveNothing()
        {
            using (var f = new MainForm())
            {
                Tick(f, "Desktop");
                // With the parent box empty, the target is empty and is refused; the relative path
                // is refused next.
                f.MoveElsewhere();
                f.parent.Text = "relative";
                f.MoveElsewhere();
                Assert.Contains("桌面：沒有指定位置", f.log.Text);
                Assert.Contains("桌面：要寫完整路徑", f.log.Text);
                Assert.True(File.Exists(Path.Combine(home, "Desktop/a.txt")));
                Assert.Equal(Path.Combine(home, "Desktop"), Lookup("Desktop").Current);
            }
        }

        [Fact]
        public void DesktopIconsAreWrittenToBothViews()
        {
            using (var f = new MainForm())
            {
                for (int i = 0; i < f.icons.Count; i++) f.icons[i].Checked = i % 2 == 0;
                f.ApplyIcons();
                for (int i = 0; i < f.icons.Count; i++)
                    for (int view = 0; view < 2; view++)
                        Assert.Equal(i % 2 == 0 ? 1 : 0, DeskIcons.Read(Registry.CurrentUser, DeskIcons.BaseKey, view, DeskIcons.Items[i][1]));
            }
        }

        [Fact]
        public void LockedLicenceOnlyMovesBackToTheDefault()
        {
            Directory.CreateDirectory(Path.Combine(dir, "config/QuarolixUI"));
            // State with only a first-run time five days back and no ok, so the check runs at
            // start, and the asserts below expect a locked mode.
            File.WriteAllText(Path.Combine(dir, "config/QuarolixUI/license-foldermove.txt"), "first=" + DateTime.UtcNow.AddDays(-5).ToString("o") + "\n");
            string away = Path.Combine(dir, "away/Music");
            Directory.CreateDirectory(away);
            File.WriteAllText(Path.Combine(away, "song.txt"), "la");
            // The record places one folder, the one ticked as Music below, in the away folder, so
            // there is something to move back home.
            File.WriteAllText(Path.Combine(dir, "known-folders"), "4BD8D571-6D19-48D3-BE97-422220080E43\t" + away + "\n");
            // Turns the licence step back on for this form; the next test's constructor turns it
            // off again.
            MainForm.NoLicenseStart = false;
            using (var f = new MainForm())
            {
                Tick(f, "Desktop");
                f.parent.Text = Path.Combine(dir, "D");
                f.MoveElsewhere();
                Assert.Contains("只能把資料夾搬回 Windows 預設位置", f.log.Text);
                Assert.True(File.Exists(Path.Combine(home, "Desktop/a.txt")));
                f.ApplyIcons();
                Assert.Contains("暫停修正桌面圖示設定", f.log.Text);

                // Moving back to the default is still allowed while locked.
                Tick(f, "Music");
                f.BackToDefault();
                Assert.Equal("la", File.ReadAllText(Path.Combine(home, "Music/song.txt")));
            }
        }

        [Fact]
        public void RestartExplorerEndsTheOldShellAndStartsANewOne()
        {
            // A program named explorer, started from the server's bin directory, plays the shell.
            using (Process old = Process.Start(Path.Combine(Server.Bin, "explorer.exe")))
            using (var f = new MainForm())
            {
                f.RestartExplorer();
                Assert.True(old.WaitForExit(5000));
                // Exactly one explorer must run afterwards, and it must be a new process; it is
                // ended so later tests start clean.
                Process now = Process.GetProcessesByName("explorer").Single();
                Assert.NotEqual(old.Id, now.Id);
                now.Kill();
            }
        }

        [Fact]
        public void ThemeFromTheMenuRepaintsAndIsRemembered()
        {
            using (var f = new MainForm())
            {
                f.Show();
                // The menu is opened as a user would before its first item is clicked.
                f.themeMenu.Show(f, 0, 0);
                f.themeMenu.Items[0].PerformClick();
                Assert.Equal(XyTheme.All[0].Bg, f.BackColor);
                Assert.Equal(XyTheme.All[0].LogBg, f.log.BackColor);
            }
            // Resetting the in-memory choice means the second form can only get theme 0 from what
            // its start loads back.
            XyTheme.Index = XyTheme.Default;
            using (var f = new MainForm()) Assert.Equal(XyTheme.All[0].Bg, f.BackColor);
        }
    }
}
