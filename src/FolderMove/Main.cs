/*
 * Models the user's known folders, reads and rewrites where each one points, checks a proposed new
 * location, moves folder contents across, and switches desktop icons through the registry.
 * Known.Create builds the KFolder list, and Known.Refresh fills Current and Default from the shell
 * and the profile path. Rules.Check returns an error message or null for a target.
 * Mover.MoveContents relocates entries while counting outcomes in one shared MoveStats.
 * Known.SetPath then records the new path both in the shell and under User Shell Folders.
 * DeskIcons keeps one DWORD per icon id under two view subkeys and writes both together.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32;

namespace FolderMove
{
    // 每一個 Windows 內建資料夾
    class KFolder
    {
        /// <summary>
        /// Name is also the last segment of Default. Twin is the value name written under User
        /// Shell Folders, or null when only the shell path is set.
        /// </summary>
        public string Zh, Name, Twin;
        public Guid   Id;
        public string Custom;
        public string Current = "";   // 現在指到哪裡
        public string Default = "";   // 原廠預設會是哪裡（放在個人資料夾底下）
        public string Target  = "";   // 要搬去哪

        /// <summary>
        /// The id string is parsed at once, so a malformed one throws here, while twin is stored
        /// exactly as given, braces included.
        /// </summary>
        public KFolder(string zh, string name, string id, string twin) { Zh = zh; Name = name; Id = new Guid(id); Twin = twin; }
    }

    static class Paths
    {
        /// <summary>
        /// Expands to a full path and drops trailing backslashes except at a root, so C:\Users\ and
        /// C:\Users become equal while C:\ stays C:\. Malformed paths throw from Path.GetFullPath.
        /// </summary>
        public static string Norm(string p)
        {
            string f = Path.GetFullPath(p);
            string root = Path.GetPathRoot(f);
            if (f.Length > root.Length) f = f.TrimEnd('\\');   // 根目錄要留著 \
            return f;
        }
        public static bool Same(string a, string b)
        {
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Adding a backslash to the parent keeps sibling prefixes apart: D:\Data2 is not inside
        /// D:\Data, because D:\Data\ is not its prefix. A path equal to the parent does not count
        /// as inside.
        /// </summary>
        public static bool Inside(string child, string parent)
        {
            string c = Norm(child), p = Norm(parent);
            if (!p.EndsWith("\\")) p += "\\";
            return c.StartsWith(p, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Compares only the normalized roots, so D:\A and d:\B count as the same volume.
        /// </summary>
        public static bool SameVolume(string a, string b)
        {
            return string.Equals(Path.GetPathRoot(Norm(a)), Path.GetPathRoot(Norm(b)), StringComparison.OrdinalIgnoreCase);
        }
    }

    static class Known
    {
        const string USF = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        /// <summary>
        /// Profile asks the shell for this id first and falls back to the environment's user
        /// profile when the lookup returns empty.
        /// </summary>
        static readonly Guid ProfileId = new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173");

        [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid rfid, uint flags, IntPtr token, out IntPtr path);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHSetKnownFolderPath(ref Guid rfid, uint flags, IntPtr token, string path);
        [DllImport("shell32.dll")] static extern void SHChangeNotify(int ev, uint flags, IntPtr a, IntPtr b);

        public static List<KFolder> Create()
        {
            return new List<KFolder>
            {
                new KFolder("桌面",     "Desktop",     "B4BFCC3A-DB2C-424C-B029-7FE99A87C641", "{754AC886-DF64-4CBA-86B5-F7FBF4FBCEF5}"),
                new KFolder("下載",     "Downloads",   "374DE290-123F-4565-9164-39C4925E467B", "{7D83EE9B-2244-4E70-B1F5-5393042AF1E4}"),
                new KFolder("文件",     "Documents",   "FDD39AD0-238F-46AF-ADB4-6C85480369C7", "{F42EE2D3-909F-4907-8871-4C22FC0BF756}"),
                new KFolder("圖片",     "Pictures",    "33E28130-4E1E-4676-835A-98395C3BC3BB", "{0DDD015D-B06C-45D5-8C4C-F59713854639}"),
                new KFolder("音樂",     "Music",       "4BD8D571-6D19-48D3-BE97-422220080E43", "{A0C69A99-21C8-4671-8703-7934162FCF1D}"),
                new KFolder("影片",     "Videos",      "18989B1D-99B5-455B-841C-AB7C74E4DDFC", "{35286A68-3C57-41A1-BBB1-0EAE73D76C95}"),
                new KFolder("我的最愛", "Favorites",   "1777F761-68AD-4D8A-87BD-30B759FA33DD", null),
                new KFolder("連結",     "Links",       "BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968", null),
                new KFolder("連絡人",   "Contacts",    "56784854-C6CB-462B-8169-88E350ACB882", null),
                new KFolder("搜尋",     "Searches",    "7D1D3A04-DEBB-4115-95CF-2F29DA2920DA", null),
                new KFolder("儲存的遊戲", "Saved Games", "4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4", null),
            };
        }

        /// <summary>
        /// Any nonzero HRESULT gives an empty string, which callers read as unknown. The
        /// shell-allocated buffer is freed in finally, even if the conversion throws.
        /// </summary>
        public static string GetPath(Guid id)
        {
            IntPtr p; int h = SHGetKnownFolderPath(ref id, 0x4000, IntPtr.Zero, out p);
            if (h != 0) return "";
            try { return Marshal.PtrToStringUni(p) ?? ""; } finally { Marshal.FreeCoTaskMem(p); }
        }

        public static string Profile()
        {
            string s = GetPath(ProfileId);
            if (s.Length == 0) s = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return s;
        }

        public static void Refresh(List<KFolder> list, string profile)
        {
            foreach (var f in list) { f.Current = GetPath(f.Id); f.Default = Path.Combine(profile, f.Name); }
        }

        // 兩邊一起寫：KnownFolder，以及 User Shell Folders 裡的 REG_EXPAND_SZ 值
        public static int SetPath(KFolder f, string target, string profile)
        {
            Guid id = f.Id;
            // The shell path is set first. If that fails, its HRESULT is returned and the registry
            // is never touched.
            int h = SHSetKnownFolderPath(ref id, 0, IntPtr.Zero, target);
            if (h != 0) return h;

            if (f.Twin != null)
            {
                try
                {
                    string v = Paths.Inside(target, profile)
                        ? "%USERPROFILE%" + Paths.Norm(target).Substring(Paths.Norm(profile).Length)
                        : target;   // 個人資料夾以外的位置寫絕對路徑
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(USF, true))
                        if (k != null) k.SetValue(f.Twin, v, RegistryValueKind.ExpandString);
                }
                catch { }
            }
            // Registry errors are swallowed, so 0 means the shell call succeeded even if the Twin
            // value was not written.
            return 0;
        }

        public static string TwinValue(KFolder f)
        {
            // An empty result covers four cases alike: no Twin, a missing key, a missing value and
            // a read error.
            if (f.Twin == null) return "";
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(USF))
                    return k == null ? "" : Convert.ToString(k.GetValue(f.Twin, ""));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Sends one shell change notification with both item arguments zero.
        /// </summary>
        public static void NotifyShell() { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); }
    }

    static class Rules
    {
        // 不能為空、不能走出去、不能是系統資料夾，也不能和另一個項目撞在一起
        public static string Check(string target, string source, string profile, string[] forbidden, IEnumerable<string> others)
        {
            // Rules run in order and the first failure's message is returned. Null means the
            // target passed every rule.
            if (string.IsNullOrEmpty(target) || target.Trim().Length == 0) return "沒有指定位置";
            string t;
            try
            {
                // 相對路徑不收；只寫磁碟代號、或磁碟代號後面沒有 \ 的也視為相對
                if (!Path.IsPathRooted(target) || (target.IndexOf(':') == 1 && (target.Length < 3 || (target[2] != '\\' && target[2] != '/'))))
                    return @"要寫完整路徑，例如 D:\USER\Desktop";
                // Norm can throw on illegal characters, and the catch turns that into the format
                // message.
                t = Paths.Norm(target);
            }
            catch (Exception) { return "路徑格式不對"; }

            // After Norm a root keeps its backslash, so both D:\ and D:\\ equal their root and are
            // refused.
            if (string.Equals(t, Path.GetPathRoot(t), StringComparison.OrdinalIgnoreCase))
                return "不能直接用磁碟根目錄（整顆磁碟會被當成這個資料夾）";
            if (!string.IsNullOrEmpty(profile))
            {
                if (Paths.Same(t, profile)) return "不能設成個人資料夾本身";
                string parent = Path.GetDirectoryName(Paths.Norm(profile));
                if (!string.IsNullOrEmpty(parent) && Paths.Same(t, parent)) return "不能設成 " + parent;
            }

            // Each non-empty forbidden entry blocks both itself and everything below it.
            if (forbidden != null)
                foreach (var p in forbidden)
                    if (!string.IsNullOrEmpty(p) && (Paths.Same(t, p) || Paths.Inside(t, p)))
                        return "不能放在系統資料夾底下：" + p;

            if (!string.IsNullOrEmpty(source))
            {
                // Nesting is refused both ways. A target equal to source passes both tests, since
                // Inside excludes equality.
                if (Paths.Inside(t, source)) return "新位置在原本的資料夾裡面";
                if (Paths.Inside(source, t)) return "新位置把原本的資料夾包在裡面";
            }

            if (others != null)
            {
                // Each non-empty entry of others is checked for an exact match first, then for
                // nesting in either direction, with a separate message for each.
                foreach (var o in others)
                {
                    if (string.IsNullOrEmpty(o)) continue;
                    if (Paths.Same(t, o)) return "跟另一個系統資料夾撞在同一個位置：" + o;
                    if (Paths.Inside(t, o) || Paths.Inside(o, t)) return "跟另一個系統資料夾互相包住：" + o;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Counters are shared across the whole recursive move. Note keeps only the first 30 messages,
    /// so the list stays bounded however many entries fail.
    /// </summary>
    class MoveStats { public int Files, Dirs, Conflicts, Failed, Skipped; public List<string> Notes = new List<string>(); public void Note(string s) { if (Notes.Count < 30) Notes.Add(s); } }

    static class Mover
    {
        // 設為 true 時一律逐項搬，不把整個資料夾直接重新命名過去
        public static bool ForceCopy;

        /// <summary>
        /// Moves each entry of src into dst and recurses into folders. Top is true only for the
        /// outermost call, which alone may delete hidden system links and a clashing desktop.ini.
        /// Errors are counted per entry, so one failure does not stop the rest. src itself is not
        /// removed here.
        /// </summary>
        public static void MoveContents(string src, string dst, MoveStats st, bool top)
        {
            string[] entries;
            // If dst cannot be created or src cannot be listed, the whole folder counts as one
            // failure and nothing moves.
            try { Directory.CreateDirectory(dst); entries = Directory.GetFileSystemEntries(src); }
            catch (Exception e) { st.Failed++; st.Note(src + "：" + e.Message.Trim()); return; }

            foreach (string s in entries)
            {
                string name = Path.GetFileName(s);
                string d = Path.Combine(dst, name);
                try
                {
                    FileAttributes atr = File.GetAttributes(s);

                    if ((atr & FileAttributes.Directory) != 0)
                    {
                        // 連結資料夾：最上層的隱藏系統連結直接刪掉連結本身，其餘略過不搬
                        if ((atr & FileAttributes.ReparsePoint) != 0)
                        {
                            // Attributes are reset to plain Directory before deleting, so
                            // read-only or system flags do not block Directory.Delete.
                            if (top && (atr & FileAttributes.Hidden) != 0 && (atr & FileAttributes.System) != 0)
                            { File.SetAttributes(s, FileAttributes.Directory); Directory.Delete(s); }
                            else { st.Skipped++; st.Note("連結資料夾沒有搬：" + s); }
                            continue;
                        }

                        // A file with the folder's name at the destination blocks the folder. The
                        // folder stays in src and is counted as a conflict.
                        if (File.Exists(d)) { st.Conflicts++; st.Note("新位置已有同名的檔案，原資料夾留在原處：" + s); continue; }

                        // 新位置還沒有這個資料夾、又在同一個磁碟：直接整個搬走；否則逐項搬
                        bool existed = Directory.Exists(d);
                        // If d already exists, the contents are merged recursively instead, since
                        // Directory.Move cannot target an existing folder.
                        if (!existed && !ForceCopy && Paths.SameVolume(s, d))
                        { Directory.Move(s, d); st.Dirs++; continue; }

                        MoveContents(s, d, st, false);
                        if (!existed) { try { File.SetAttributes(d, atr); } catch { } }   // 把來源資料夾的屬性帶過去
                        // The source folder is deleted and counted only when the recursive move
                        // left it empty. Any conflict or failure keeps it with its leftover
                        // entries.
                        if (Directory.GetFileSystemEntries(s).Length == 0) { File.SetAttributes(s, FileAttributes.Directory); Directory.Delete(s); st.Dirs++; }
                    }
                    else
                    {
                        // 新位置已有同名項目：最上層的 desktop.ini 刪掉舊的，其餘留在原處
                        if (File.Exists(d) || Directory.Exists(d))
                        {
                            if (top && string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                            { File.SetAttributes(s, FileAttributes.Normal); File.Delete(s); }
                            else { st.Conflicts++; st.Note("新位置已有同名項目，原檔留在原處：" + s); }
                            continue;
                        }
                        // Reached only when nothing named d exists, so an existing destination
                        // item is never overwritten.
                        File.Move(s, d);
                        st.Files++;
                    }
                }
                catch (Exception e) { st.Failed++; st.Note(s + "：" + e.Message.Trim()); }
            }
        }

        /// <summary>
        /// Sums file lengths recursively and skips reparse-point folders. Any file or folder that
        /// cannot be read is skipped without notice, so the total can come out lower than the real
        /// one.
        /// </summary>
        public static long DirSize(string dir)
        {
            long n = 0;
            try
            {
                foreach (string f in Directory.GetFiles(dir)) { try { n += new FileInfo(f).Length; } catch { } }
                foreach (string d in Directory.GetDirectories(dir))
                {
                    try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                    n += DirSize(d);   // 不跟連結
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Returns true when dir is gone afterwards, including when it never existed. Returns false
        /// if it still holds entries or the delete fails.
        /// </summary>
        public static bool RemoveIfEmpty(string dir)
        {
            try { if (!Directory.Exists(dir)) return true; if (Directory.GetFileSystemEntries(dir).Length > 0) return false; File.SetAttributes(dir, FileAttributes.Directory); Directory.Delete(dir); return true; }
            catch { return false; }
        }
    }

    // 桌面要顯示哪些圖示
    static class DeskIcons
    {
        public const string BaseKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons";
        /// <summary>
        /// Read takes an index into this array. Shown consults only index 0, while Mismatch
        /// compares the two.
        /// </summary>
        static readonly string[] Views = { "NewStartPanel", "ClassicStartMenu" };

        // 名稱 / 圖示的編號 / 預設（1=顯示, 0=隱藏）
        public static readonly string[][] Items = {
            new[]{"本機",         "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "0"},
            new[]{"使用者的文件", "{59031a47-3f72-44a7-89c5-5595fe6b30ee}", "0"},
            new[]{"網路",         "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "0"},
            new[]{"資源回收筒",   "{645FF040-5081-101B-9F08-00AA002F954E}", "1"},
            new[]{"控制台",       "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}", "0"},
        };

        // 有值回傳 1/0；沒設過回傳 -1（由系統預設決定）
        public static int Read(RegistryKey root, string baseKey, int view, string guid)
        {
            try
            {
                // A view other than 0 or 1 throws inside the try, and the catch turns that into
                // -1.
                using (RegistryKey k = root.OpenSubKey(baseKey + @"\" + Views[view]))
                {
                    if (k == null) return -1;
                    object v = k.GetValue(guid);
                    // The stored DWORD is inverted: stored 0 returns 1 (shown), and any other
                    // number returns 0, e.g. stored 1 means hidden.
                    return v == null ? -1 : (Convert.ToInt32(v) == 0 ? 1 : 0);
                }
            }
            catch { return -1; }
        }

        public static bool Shown(RegistryKey root, string baseKey, string guid, bool def)
        {
            int v = Read(root, baseKey, 0, guid);
            // An unset or unreadable value falls back to def.
            return v < 0 ? def : v == 1;
        }

        // 兩邊沒設成一樣時
        public static bool Mismatch(RegistryKey root, string baseKey, string guid)
        {
            // Also true when one view has a value and the other is unset, as -1 differs from both
            // 0 and 1.
            return Read(root, baseKey, 0, guid) != Read(root, baseKey, 1, guid);
        }

        // 兩邊一起寫
        public static void Write(RegistryKey root, string baseKey, string guid, bool show)
        {
            // Writes 0 to show and 1 to hide in both views, creating missing subkeys, so the two
            // views agree for this guid afterwards.
            foreach (string v in Views)
                using (RegistryKey k = root.CreateSubKey(baseKey + @"\" + v))
                    k.SetValue(guid, show ? 0 : 1, RegistryValueKind.DWord);
        }
    }
}
