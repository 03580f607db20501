/*
 * Runs a built-in check of path comparison, destination rules, content moving, desktop icon
 * registry values, folder lookup and the licence gate. Each check adds one OK or FAIL line to a
 * shared report and a failure count. File moves really happen inside a fresh temporary folder, and
 * registry writes inside a fresh key under the current user. A finally block removes both whatever
 * happened. Run returns 0 only when nothing failed, while ListTo only reads the real folder
 * locations and icon values and writes them out as tab-separated lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using Quarolix.License;

namespace FolderMove
{
    /// <summary>
    /// 內部自我測試：純邏輯的部分一項一項對答案，搬檔案在暫存資料夾、改登錄在暫存機碼裡
    /// 真的做過一次，結束後清掉；不碰個人資料夾裡的東西。
    /// 啟動：--selftest 結果檔路徑
    /// </summary>
    static class SelfTest
    {
        /// <summary>
        /// Both fields are static and never reset, so a second Run in the same process would add to
        /// the earlier count and report.
        /// </summary>
        static int fails;
        static StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Records one result; a false result raises the failure count, which alone decides Run's
        /// exit code.
        /// </summary>
        static void Check(string name, bool ok)
        {
            if (!ok) fails++;
            sb.AppendLine((ok ? "[ OK ] " : "[FAIL] ") + name);
        }

        /// <summary>
        /// Creates any missing parent folders first, so a nested file such as sub\deep\c.txt can be
        /// laid out in one call.
        /// </summary>
        static void Put(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, Encoding.UTF8);
        }

        /// <summary>
        /// Returns null for a missing file, so a comparison like Get(...) == "A" simply fails
        /// instead of throwing.
        /// </summary>
        static string Get(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }

        /// <summary>
        /// Waits for cmd.exe to exit so the junctions and attributes it makes exist before the next
        /// line inspects them; the exit code is not examined.
        /// </summary>
        static void Cmd(string args)
        {
            var psi = new ProcessStartInfo("cmd.exe", "/c " + args) { CreateNoWindow = true, UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
            }
        }

        // 刪掉暫存資料夾：連結只拆連結本身、不跟進去，其餘檔案解除屬性後刪掉
        static void Wipe(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetDirectories(dir, "*", SearchOption.TopDirectoryOnly))
                {
                    // A junction is removed as a link without recursing, so the folder it points
                    // to, such as f_outside with keep.txt, is never emptied through it.
                    if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)
                    {
                        File.SetAttributes(f, FileAttributes.Directory);   // 連結本身要解除唯讀，下面才刪得掉
                        Directory.Delete(f);
                    }
                    else Wipe(f);
                }
                foreach (string f in Directory.GetFiles(dir))
                {
                    // Clearing attributes first lets read-only, hidden or system files be deleted.
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                }
                // The folder itself may carry read-only, as d_src does, so its attributes are
                // reset before deleting it.
                File.SetAttributes(dir, FileAttributes.Directory);
                Directory.Delete(dir);
            }
            catch (Exception) { }
        }

        public static int Run(string outFile)
        {
            // A new GUID per run gives the temporary folder and registry key unique names, so
            // leftovers from an earlier run cannot affect this one.
            string tmp = Path.Combine(Path.GetTempPath(), "FolderMove_selftest_" + Guid.NewGuid().ToString("N"));
            string reg = @"Software\StarFolderMove_selftest_" + Guid.NewGuid().ToString("N");
            try
            {
                // ─────────────────── 基礎判斷 ───────────────────
                Check("A 大小寫與結尾反斜線視為相同", Paths.Same(@"C:\Users\Me\Desktop\", @"c:\users\me\desktop"));
                Check("A 子資料夾算在裡面", Paths.Inside(@"D:\U\Desktop\x", @"D:\U\Desktop"));
                // "D:\U\Desktop2" starts with the text "D:\U\Desktop", so this check passes only
                // if Inside compares whole path segments.
                Check("A 名稱開頭相同的鄰居不算在裡面", !Paths.Inside(@"D:\U\Desktop2", @"D:\U\Desktop"));
                Check("A 自己不算在自己裡面", !Paths.Inside(@"D:\U\Desktop", @"D:\U\Desktop"));
                Check("A 磁碟根目錄底下的都算在裡面", Paths.Inside(@"D:\U", @"D:\"));
                Check("A 不同磁碟判定為跨磁碟", !Paths.SameVolume(@"C:\a", @"D:\a") && Paths.SameVolume(@"C:\a", @"c:\b\c"));

                // ─────────────────── 護欄 ───────────────────
                string up = @"C:\Users\Me";
                // up plays the profile folder, badSys the system locations and siblings the
                // current places of other moved folders. Rules.Check returns null to allow and
                // non-null to block.
                string[] badSys = new[] { @"C:\Windows", @"C:\Program Files", up + @"\AppData" };
                string[] siblings = new[] { @"D:\U\Documents", @"D:\U\Downloads" };

                // D:\U\Desktop neither equals, contains nor sits inside D:\U\Documents or
                // D:\U\Downloads, and is not under any badSys entry, so it passes.
                Check("B 一般情況放行", Rules.Check(@"D:\U\Desktop", up + @"\Desktop", up, badSys, siblings) == null);
                Check("B 搬回預設位置放行", Rules.Check(up + @"\Desktop", @"D:\U\Desktop", up, badSys, siblings) == null);
                Check("B 空白擋下", Rules.Check("  ", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B 相對路徑擋下", Rules.Check(@"U\Desktop", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B 磁碟根目錄擋下", Rules.Check(@"D:\", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B 個人資料夾本身擋下", Rules.Check(up, up + @"\Desktop", up, badSys, siblings) != null);
                Check("B C:\\Users 擋下", Rules.Check(@"C:\Users", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B Windows 底下擋下", Rules.Check(@"C:\Windows\Desk", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B AppData 底下擋下", Rules.Check(up + @"\AppData\Roaming\D", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B 新位置在原資料夾裡面擋下", Rules.Check(up + @"\Desktop\New", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B 新位置包住原資料夾擋下", Rules.Check(@"E:\A", @"E:\A\Desktop", up, badSys, siblings) != null);
                Check("B 跟別的系統資料夾同位置擋下", Rules.Check(@"D:\U\Documents", up + @"\Desktop", up, badSys, siblings) != null);
                Check("B 放進別的系統資料夾裡擋下", Rules.Check(@"D:\U\Documents\Desktop", up + @"\Desktop", up, badSys, siblings) != null);
                // D:\U holds both siblings, so taking it as the new location would swallow two
                // other folders.
                Check("B 包住別的系統資料夾擋下", Rules.Check(@"D:\U", up + @"\Desktop", up, badSys, siblings) != null);

                // ─────────────────── 搬檔案 ───────────────────
                Mover.ForceCopy = true;
                // ForceCopy, set just above, pushes this section through the per-file path.
                // Section D runs without it and counts a whole subfolder as one moved directory.
                // It is reset after this section and again in finally.
                string src = Path.Combine(tmp, "c_src"), dst = Path.Combine(tmp, "c_dst");
                Put(src + @"\a.txt", "A");
                Put(src + @"\sub\b.txt", "B");
                Put(src + @"\sub\deep\c.txt", "C");
                Put(src + @"\hidden.txt", "H");
                File.SetAttributes(src + @"\hidden.txt", FileAttributes.Hidden);
                // ★ 兩種衝突都要不動：目的地已有同名檔案，以及巢狀同名
                Put(src + @"\dup.txt", "來源");
                Put(dst + @"\dup.txt", "目的");
                Put(src + @"\sub2\x.txt", "來源x");
                Put(src + @"\sub2\y.txt", "Y");      // 不同名的要照搬
                Put(dst + @"\sub2\x.txt", "目的x");

                // Expected outcome: a, b, c, hidden and y move. dup.txt and sub2\x.txt stay as
                // conflicts, each side keeping its own text.
                var st = new MoveStats();
                Mover.MoveContents(src, dst, st, true);
                Check("C 檔案內容搬到新位置", Get(dst + @"\a.txt") == "A" && Get(dst + @"\sub\deep\c.txt") == "C" && Get(dst + @"\sub\b.txt") == "B");
                // sub empties and is removed, but sub2 must survive because its x.txt conflicted
                // and stayed behind.
                Check("C 搬空的子資料夾已移除", !Directory.Exists(src + @"\sub"));
                Check("C 隱藏屬性保留", File.Exists(dst + @"\hidden.txt") && (File.GetAttributes(dst + @"\hidden.txt") & FileAttributes.Hidden) != 0);
                Check("C 同名檔案不覆蓋，目的地維持原內容", Get(dst + @"\dup.txt") == "目的");
                Check("C 同名檔案的原檔留在原處", Get(src + @"\dup.txt") == "來源");
                Check("C 巢狀同名也不覆蓋", Get(dst + @"\sub2\x.txt") == "目的x" && Get(src + @"\sub2\x.txt") == "來源x");
                Check("C 巢狀裡不同名的照搬", Get(dst + @"\sub2\y.txt") == "Y" && !File.Exists(src + @"\sub2\y.txt"));
                // Worked count: dup.txt plus sub2\x.txt gives Conflicts 2, and nothing failed.
                Check("C 統計：同名 2、失敗 0（實際 " + st.Conflicts + @"／" + st.Failed + @"）", st.Conflicts == 2 && st.Failed == 0);
                // dup.txt and sub2\x.txt are still in src, so RemoveIfEmpty must return false and
                // leave the folder.
                Check("C 原資料夾還有東西時不刪", !Mover.RemoveIfEmpty(src) && Directory.Exists(src));
                Mover.ForceCopy = false;

                // ─────────────────── 搬資料夾（同磁碟） ───────────────────
                src = Path.Combine(tmp, "d_src"); dst = Path.Combine(tmp, "d_dst");
                Put(src + @"\one.txt", "1");
                Put(src + @"\dir\two.txt", "2");
                // Read-only is set on the source folder itself to prove RemoveIfEmpty can still
                // delete it once emptied.
                File.SetAttributes(src, FileAttributes.Directory | FileAttributes.ReadOnly);
                st = new MoveStats();
                Mover.MoveContents(src, dst, st, true);
                Check("D 檔案與整個子資料夾都到了", Get(dst + @"\one.txt") == "1" && Get(dst + @"\dir\two.txt") == "2");
                // Without ForceCopy, one.txt counts as 1 file and dir as 1 directory moved whole,
                // rather than two separate files.
                Check("D 統計：檔案 1、資料夾 1", st.Files == 1 && st.Dirs == 1 && st.Failed == 0);
                Check("D 唯讀的原資料夾搬空後移除", Mover.RemoveIfEmpty(src) && !Directory.Exists(src));

                // ─────────────────── desktop.ini 不算衝突 ───────────────────
                src = Path.Combine(tmp, "e_src"); dst = Path.Combine(tmp, "e_dst");
                Put(src + @"\desktop.ini", "舊");
                // Hidden plus system matches how desktop.ini is normally stored, so the mover must
                // still be able to delete it.
                File.SetAttributes(src + @"\desktop.ini", FileAttributes.Hidden | FileAttributes.System);
                Put(dst + @"\desktop.ini", "新");
                st = new MoveStats();
                Mover.MoveContents(src, dst, st, true);
                Check("E 新位置的 desktop.ini 保留", Get(dst + @"\desktop.ini") == "新");
                // Unlike other same-name files, the destination desktop.ini wins, the source copy
                // is deleted, and Conflicts stays 0.
                Check("E 原處的 desktop.ini 清掉、不算衝突", !File.Exists(src + @"\desktop.ini") && st.Conflicts == 0);

                // 新位置沒有時，搬過去
                src = Path.Combine(tmp, "e2_src"); dst = Path.Combine(tmp, "e2_dst");
                Put(src + @"\desktop.ini", "帶走");
                st = new MoveStats();
                Mover.MoveContents(src, dst, st, true);
                Check("E 新位置沒有 desktop.ini 時把原本的帶過去", Get(dst + @"\desktop.ini") == "帶走");

                // 子目錄連結不跟進去搬；隱藏＋系統的相容連結只拆連結本身
                src = Path.Combine(tmp, "f_src"); dst = Path.Combine(tmp, "f_dst");
                string outside = Path.Combine(tmp, "f_outside");
                Put(outside + @"\keep.txt", "K");
                Put(src + @"\real.txt", "R");
                // A plain junction into f_outside; the mover must not carry keep.txt across
                // through it.
                Cmd("mklink /J \"" + src + "\\link\" \"" + outside + "\"");
                // 模擬 Windows 舊版「我的文件」相容連結的屬性（隱藏＋系統）
                Cmd("mklink /J \"" + src + "\\legacy\" \"" + outside + "\"");
                // /L makes attrib change the junction itself instead of the folder it points to.
                Cmd("attrib +h +s /L \"" + src + "\\legacy\"");
                // Setup is verified separately, so a failure to create the links shows up here
                // instead of as false mover failures below.
                bool linkMade = Directory.Exists(src + @"\link") && (File.GetAttributes(src + @"\link") & FileAttributes.ReparsePoint) != 0;
                // A missing legacy link yields 0 attributes, so legacyMade is false.
                FileAttributes la = Directory.Exists(src + @"\legacy") ? File.GetAttributes(src + @"\legacy") : 0;
                bool legacyMade = (la & FileAttributes.ReparsePoint) != 0 && (la & FileAttributes.Hidden) != 0 && (la & FileAttributes.System) != 0;
                Check("F （前置）測試用的連結建得起來", linkMade && legacyMade);
                Mover.ForceCopy = true;
                st = new MoveStats();
                Mover.MoveContents(src, dst, st, true);
                Check("F 一般檔案照搬", Get(dst + @"\real.txt") == "R");
                Check("F 連結指向的內容沒被搬走也沒被刪", Get(outside + @"\keep.txt") == "K");
                Check("F 新位置沒有多出連結裡的檔案", !File.Exists(dst + @"\link\keep.txt") && !File.Exists(dst + @"\legacy\keep.txt"));
                // Only link counts as skipped; legacy is removed rather than skipped, so Skipped
                // must be exactly 1.
                Check("F 一般連結留在原處並記為略過", Directory.Exists(src + @"\link") && st.Skipped == 1);
                Check("F 隱藏＋系統的相容連結只拆連結本身", !Directory.Exists(src + @"\legacy"));
                Mover.ForceCopy = false;

                // ★ 失敗項目要回報
                // 檔案被鎖住時要記為失敗並留下說明，不能靜默不見
                src = Path.Combine(tmp, "g_src"); dst = Path.Combine(tmp, "g_dst");
                Put(src + @"\locked.txt", "L");
                Put(src + @"\free.txt", "F");
                st = new MoveStats();
                // FileShare.None blocks every other open while the stream is held, so moving
                // locked.txt fails; the stream closes only after MoveContents returns.
                using (var held = new FileStream(src + @"\locked.txt", FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    Mover.MoveContents(src, dst, st, true);
                }
                Check("G 鎖住的檔案留在原處", Get(src + @"\locked.txt") == "L" && !File.Exists(dst + @"\locked.txt"));
                // The failure must be counted and also leave exactly one explanatory note.
                Check("G 記為失敗 1 個並留下說明", st.Failed == 1 && st.Notes.Count == 1);
                Check("G 沒鎖的檔案照搬", Get(dst + @"\free.txt") == "F");

                // ─────────────────── 桌面圖示設定 ───────────────────
                string valDocs = DeskIcons.Items[1][1], valBin = DeskIcons.Items[3][1];
                var root = Registry.CurrentUser;
                // Read takes root, key path, section 0 or 1 and value name. As the listing's
                // labels show, 0 reads NewStartPanel and 1 ClassicStartMenu, and -1 means no
                // value.
                Check("H 值不存在時回報 -1", DeskIcons.Read(root, reg, 0, valDocs) == -1);
                // Shown's last argument is the answer used when no value exists.
                Check("H 值不存在時用預設（使用者的文件＝隱藏、資源回收筒＝顯示）", !DeskIcons.Shown(root, reg, valDocs, false) && DeskIcons.Shown(root, reg, valBin, true));

                DeskIcons.Write(root, reg, valDocs, true);
                // Read reports 1 for shown, while the stored DWORD checked next is 0; the two
                // sides use opposite numbers.
                Check("H 寫入「顯示」後兩處都是 0", DeskIcons.Read(root, reg, 0, valDocs) == 1 && DeskIcons.Read(root, reg, 1, valDocs) == 1);
                using (var k = root.OpenSubKey(reg + @"\NewStartPanel"))
                    Check("H 存的是 DWORD 0", k != null && k.GetValueKind(valDocs) == RegistryValueKind.DWord && (int)k.GetValue(valDocs) == 0);

                DeskIcons.Write(root, reg, valDocs, false);
                Check("H 寫入「隱藏」後讀回是隱藏", !DeskIcons.Shown(root, reg, valDocs, true));

                // Writing 0 straight into ClassicStartMenu, while NewStartPanel still holds the
                // hide value, makes the two sections disagree.
                using (var k = root.CreateSubKey(reg + @"\ClassicStartMenu")) k.SetValue(valDocs, 0, RegistryValueKind.DWord);
                Check("H 兩處不一樣時認得出來", DeskIcons.Mismatch(root, reg, valDocs));
                DeskIcons.Write(root, reg, valDocs, true);
                Check("H 修正後兩處一致", !DeskIcons.Mismatch(root, reg, valDocs));

                // ─────────────────── 查詢與比對 ───────────────────
                string profile = Known.Profile();
                Check("I 個人資料夾查得到而且存在（" + profile + "）", profile.Length > 0 && Directory.Exists(profile));
                var all = Known.Create();
                Known.Refresh(all, profile);
                int found = 0;
                foreach (var f in all) if (f.Current.Length > 0) found++;
                Check("I 11 個系統資料夾都查得到位置（查到 " + found + " 個）", all.Count == 11 && found == 11);
                bool allUnique = true;
                for (int i = 0; i < all.Count; i++)
                    for (int j = i + 1; j < all.Count; j++)
                        if (all[i].Id == all[j].Id) allUnique = false;
                Check("I 11 個代碼互不重複", allUnique);
                // all[0] is expected to be Desktop, so its default must equal profile plus
                // "Desktop".
                Check("I 預設位置算在個人資料夾底下", Paths.Same(all[0].Default, Path.Combine(profile, "Desktop")));
            }
            catch (Exception ex)
            {
                // An exception counts as one failure and skips the remaining checks of this block,
                // but finally still cleans up.
                fails++;
                sb.AppendLine("[FAIL] 例外：" + ex);
            }
            finally
            {
                // ForceCopy is reset here too, because an exception inside section C or F would
                // otherwise leave it true.
                Mover.ForceCopy = false;
                Wipe(tmp);
                // With false, DeleteSubKeyTree does not throw when the key was never created.
                try { Registry.CurrentUser.DeleteSubKeyTree(reg, false); } catch (Exception) { }
            }

            // ─────────────────── 授權檢核 ───────────────────
            try
            {
                // Licence checks sit in their own try, so they still run after an earlier
                // exception. The lambda swaps the callback's (ok, name) order into Check's.
                LicenseGate.RunSelfTest((ok, n) => Check(n, ok), "foldermove");
                KFolder kd = new KFolder("桌面", "Desktop", "B4BFCC3A-DB2C-424C-B029-7FE99A87C641", null);
                KFolder kdl = new KFolder("下載", "Downloads", "374DE290-123F-4565-9164-39C4925E467B", null);
                // kd's target equals its default, while kdl's points elsewhere. So a list with
                // only kd must pass and a list adding kdl must be blocked.
                kd.Default = @"C:\Users\X\Desktop"; kd.Target = @"C:\Users\X\Desktop";
                kdl.Default = @"C:\Users\X\Downloads"; kdl.Target = @"D:\USER\Downloads";
                Check("授權：受限時「全部搬回預設位置」允許", MainForm.OnlyBackToDefault(new List<KFolder> { kd }));
                Check("授權：受限時只要有一個不是搬回預設就擋", !MainForm.OnlyBackToDefault(new List<KFolder> { kd, kdl }));
            }
            catch (Exception ex)
            {
                fails++;
                sb.AppendLine("[FAIL] 授權測試例外：" + ex);
            }

            sb.AppendLine(fails == 0 ? "全部通過" : "失敗 " + fails + " 項");
            // The report file is optional here, while the exit code always reflects the result.
            if (!string.IsNullOrEmpty(outFile)) File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
            return fails == 0 ? 0 : 1;
        }

        /// <summary>只列出實機的狀態；不改任何設定。</summary>
        public static int ListTo(string outFile)
        {
            // A local builder shadows the static one, so the listing never includes self-test
            // lines.
            StringBuilder sb = new StringBuilder();
            string profile = Known.Profile();
            var all = Known.Create();
            Known.Refresh(all, profile);
            sb.AppendLine("帳號\t" + Environment.UserName + "\t個人資料夾\t" + profile);
            foreach (var f in all)
                sb.AppendLine(f.Zh + "\t" + f.Name + "\t" + f.Current + "\t預設 " + f.Default + "\t分身 " + Known.TwinValue(f));
            // Both sections are read from the real HideDesktopIcons key, giving 1, 0 or -1 as the
            // trailing legend explains.
            foreach (var it in DeskIcons.Items)
                sb.AppendLine("桌面圖示\t" + it[0] + "\tNewStartPanel=" + DeskIcons.Read(Registry.CurrentUser, DeskIcons.BaseKey, 0, it[1]) +
                              "\tClassicStartMenu=" + DeskIcons.Read(Registry.CurrentUser, DeskIcons.BaseKey, 1, it[1]) + "\t（1 顯示／0 隱藏／-1 沒有值）");
            File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
            return 0;
        }
    }
}
