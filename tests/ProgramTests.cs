// FolderMove.exe run as a process, the way a user runs its command-line modes.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace FolderMove.Tests
{
    [Collection("stand-ins")]
    public class ProgramTests
    {
        readonly Server server;
        /// <summary>
        /// xUnit supplies the shared Server, whose Url each run uses for the licence check.
        /// </summary>
        public ProgramTests(Server s) { server = s; }

        [Fact]
        public void ListShowsFoldersAndWhatTheShellRecorded()
        {
            string home = Server.Scratch(), outFile = Path.Combine(home, "list.txt");
            Assert.Equal(0, Server.Run(home, server.Url, "--list", outFile));
            string[] lines = File.ReadAllLines(outFile);
            // The first line ends with the profile, the third is Downloads with its default, and
            // 17 lines are expected in all; five icon lines must show both values as -1.
            Assert.EndsWith("\t個人資料夾\t" + home, lines[0]);
            Assert.Equal(17, lines.Length);
            Assert.Equal("下載\tDownloads\t" + home + "/Downloads\t預設 " + home + "/Downloads\t分身 ", lines[2]);
            Assert.Equal(5, lines.Count(l => l.StartsWith("桌面圖示\t") && l.Contains("NewStartPanel=-1\tClassicStartMenu=-1")));

            // Writing the known-folder record in the scratch home moves Desktop's recorded place,
            // and --list must show it beside the unchanged default.
            File.WriteAllText(Path.Combine(home, ".shell32-known-folders"), "B4BFCC3A-DB2C-424C-B029-7FE99A87C641\t/srv/新桌面\n");
            Server.Run(home, server.Url, "--list", outFile);
            Assert.StartsWith("桌面\tDesktop\t/srv/新桌面\t預設 " + home + "/Desktop", File.ReadAllLines(outFile)[1]);
        }

        [Fact]
        public void SelfTestPassesWhatLinuxCanDoAndCountsHonestly()
        {
            string home = Server.Scratch(), report = Path.Combine(home, "report.txt");
            int rc = Server.Run(home, server.Url, "--selftest", report);
            // Every report line starts with a seven-character tag, [ OK ] or [FAIL] plus a space,
            // so index 7 below is the first character of a check's name.
            string[] lines = File.ReadAllLines(report);
            // Linux has no hidden attribute, so "C 隱藏屬性保留" fails here (README).
            foreach (string l in lines.Where(l => l.Length > 7 && "CDEHI授".IndexOf(l[7]) >= 0 && !l.Contains("隱藏屬性")))
                Assert.StartsWith("[ OK ]", l);
            int fails = lines.Count(l => l.StartsWith("[FAIL]"));
            // The last line and the exit code must agree with the number of [FAIL] lines.
            Assert.Equal(fails == 0 ? "全部通過" : "失敗 " + fails + " 項", lines.Last());
            Assert.Equal(fails == 0 ? 0 : 1, rc);
            Assert.Equal(10, lines.Count(l => l.StartsWith("[ OK ] 授權")));
        }

        /// <summary>
        /// Runs the licence check, asserts its exit code and returns the written report.
        /// </summary>
        static string Check(string home, string url, int rc)
        {
            string outFile = Path.Combine(home, "lic.txt");
            Assert.Equal(rc, Server.Run(home, url, "--licensecheck", outFile));
            return File.ReadAllText(outFile);
        }

        static string State(string home) { return Path.Combine(home, ".config/QuarolixUI/license-foldermove.txt"); }

        [Fact]
        public void LicenceCheckGivesGraceThenLocksAndAsksAtMostEverySixHours()
        {
            string home = Server.Scratch();
            // A fresh home starts in grace: Pending, unlocked, exit 0.
            Assert.Contains("mode=Pending\ndays=0\nlocked=False", Check(home, server.Url, 0));
            string kept = File.ReadAllText(State(home));
            Check(home, server.Url, 0);
            Assert.Equal(kept.Split('\n')[1], File.ReadAllText(State(home)).Split('\n')[1]);   // ok= unchanged: not asked again

            string old = "first=" + DateTime.UtcNow.AddDays(-4).ToString("o") + "\n";
            // State with a first-run time four days back and no ok forces a new request; the
            // result is NeedOnline, and the first line is kept.
            File.WriteAllText(State(home), old);
            Assert.Contains("mode=NeedOnline\ndays=0\nlocked=True", Check(home, server.Url, 1));
            Assert.StartsWith(old, File.ReadAllText(State(home)));

            // Unreachable: decides from the kept first-seen time.
            File.WriteAllText(State(home), old);
            // Port 9 on the local machine gives no server, so the mode comes from first alone:
            // four days back locks, one day back does not.
            Assert.Contains("mode=NeedOnline", Check(home, "http://127.0.0.1:9/check", 1));
            File.WriteAllText(State(home), "first=" + DateTime.UtcNow.AddDays(-1).ToString("o") + "\n");
            Assert.Contains("mode=Pending", Check(home, "http://127.0.0.1:9/check", 0));
        }

        [Fact]
        public void ScreenshotsOfLicenceDialogAndMainWindow()
        {
            string home = Server.Scratch(), dlg = Path.Combine(home, "lic.png"), main = Path.Combine(home, "main.png");
            // The dialog for Expired must be wider than 300 pixels, and its panel is at least 360
            // wide.
            Assert.Equal(0, Server.Run(home, server.Url, "--licenseshot", dlg, "Expired"));
            using (var b = new Bitmap(dlg)) Assert.True(b.Width > 300);
            Assert.Equal(0, Server.Run(home, server.Url, "--shot", main, "Expired"));
            MainForm.NoLicenseStart = true;
            using (var b = new Bitmap(main))
            using (var f = new MainForm())
            {
                f.Show();
                // The --shot picture must match the size of the same window opened here.
                Assert.Equal(f.Size, b.Size);
            }
        }
    }
}
