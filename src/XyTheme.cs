/*
 * Holds a fixed set of colour palettes, tracks the active one through Index, and repaints Windows
 * Forms control trees into it. Load picks the index from an environment override or from this
 * executable's entry in a small JSON-like file. Save writes the index back after merging it with
 * the entries of other executables. Paint walks a control recursively, replacing backgrounds that
 * look like system, empty or previous-palette colours, and mapping foregrounds through MapFore.
 * Remap and MapFore compare against the previous palette, so callers must capture P before Index
 * changes; Menu does this, then saves and hands the old palette to its callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>跨工具統一的四主題（深色 / 米色 / 淺藍 / 淺灰）＋自動記憶。
/// 偏好存 %AppData%\QuarolixUI\theme.json，依程式名分開記。</summary>
public static class XyTheme
{
    /// <summary>
    /// Used whenever a stored or requested index is out of range, so it must stay a valid index
    /// into All.
    /// </summary>
    public const int Default = 3;              // 預設＝第 4 個（淺灰）

    /// <summary>
    /// Splits a 0xRRGGBB integer into channels with full alpha; for example, 0x102030 gives R=16,
    /// G=32, B=48, and bits above 24 are masked off.
    /// </summary>
    static Color C(int rgb) { return Color.FromArgb((rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff); }

    /// <summary>
    /// In a light palette only the four surface colours vary; accent, text, log and field colours
    /// are the same for every light theme.
    /// </summary>
    static ThemePalette Light(string name, int bg, int card, int cardHi, int line)
    {
        return new ThemePalette { Name = name, Dark = false,
            Bg = C(bg), Card = C(card), CardHi = C(cardHi), Line = C(line),
            Gold = C(0x9A6512), GoldHi = C(0xB8781A), OnGold = C(0xFFFFFF),
            Text = C(0x2B2520), Dim = C(0x6B645A),
            Green = C(0x23803A), Red = C(0xB8322A), Warn = C(0xB0480F), Blue = C(0x2A5DB0),
            LogBg = C(0xFFFFFF), Field = C(0xFFFFFF) };
    }

    static ThemePalette[] BuildAll()
    {
        // The dark palette is built inline because its accents differ from the shared light ones,
        // and it is the only entry with Dark set.
        ThemePalette d = new ThemePalette { Name = "深色", Dark = true,
            Bg = C(0x1A1A20), Card = C(0x24242C), CardHi = C(0x32323C), Line = C(0x3A3A45),
            Gold = C(0xD4A94A), GoldHi = C(0xE6BB56), OnGold = C(0x1A1A20),
            Text = C(0xE8E4DA), Dim = C(0x96938C),
            Green = C(0x7CC98A), Red = C(0xF07A6A), Warn = C(0xE8C060), Blue = C(0x7AA7E8),
            LogBg = C(0x1A1A20), Field = C(0x26262E) };
        return new ThemePalette[] {
            d,
            Light("米色", 0xF6F1E6, 0xFBF8F1, 0xE8DFCC, 0xCFC3AB),   // 暖紙
            Light("淺藍", 0xCCFFFF, 0xE8FFFF, 0xAEE8EC, 0x8FC9CF),
            Light("淺灰", 0xE6E6E6, 0xF3F3F3, 0xD4D4D4, 0xB8B8B8),
        };
    }

    /// <summary>
    /// Built once at type initialisation; P indexes this array directly, so it must never be empty.
    /// </summary>
    public static readonly ThemePalette[] All = BuildAll();
    /// <summary>
    /// Public and writable; setting it outside 0..All.Length-1 without the clamping in Load or Save
    /// makes P throw.
    /// </summary>
    public static int Index = Default;
    public static ThemePalette P { get { return All[Index]; } }

    static string FilePath
    {
        get
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // One file under roaming AppData holds every tool's choice, keyed by AppKey.
            return Path.Combine(Path.Combine(appData, "QuarolixUI"), "theme.json");
        }
    }

    public static string AppKey
    {
        get
        {
            string n = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            // Strips one trailing edition suffix, so X(授權版).exe and X(便攜版).exe share the key "X";
            // an empty result falls back to "app".
            n = Regex.Replace(n, @"\((便攜版|授權版)\)$", "");
            return n.Length > 0 ? n : "app";
        }
    }

    static Dictionary<string, int> ReadAll(out bool whole)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        whole = !File.Exists(FilePath);
        try
        {
            string raw = File.ReadAllText(FilePath, Encoding.UTF8);
            // This is a regex scan, not a JSON parser: every quoted key followed by an integer is
            // taken, and a later duplicate overwrites an earlier one. A value that overflows int is
            // skipped; a read failure returns whatever was parsed with whole left false.
            int v;
            foreach (Match m in Regex.Matches(raw, "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*(-?\\d+)"))
                if (int.TryParse(m.Groups[2].Value, out v)) map[Regex.Unescape(m.Groups[1].Value)] = v;
            whole = true;
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Matches the whole ARGB value against the old palette's roles in a fixed order, so when two
    /// roles share a value the earlier one wins; anything unmatched is returned unchanged.
    /// </summary>
    public static Color Remap(Color c, ThemePalette o)
    {
        int a = c.ToArgb();
        ThemePalette n = P;
        if (a == o.Gold.ToArgb()) return n.Gold;
        if (a == o.Green.ToArgb()) return n.Green;
        if (a == o.Red.ToArgb()) return n.Red;
        if (a == o.Warn.ToArgb()) return n.Warn;
        if (a == o.Blue.ToArgb()) return n.Blue;
        if (a == o.Dim.ToArgb()) return n.Dim;
        if (a == o.Text.ToArgb()) return n.Text;
        return c;
    }

    /// <summary>
    /// These backgrounds count as replaceable whatever the previous palette was, so controls
    /// designed with them are recoloured on the first Paint.
    /// </summary>
    static readonly int[] LegacyBack = { 0x1A1A20, 0x24242C, 0x14141A, 0x26262E, 0x32323C };
    static readonly int[] LegacyFore = { 0xE8D9B0, 0xE8E6E0, 0xE8E4DA };   // 舊版深色系字色

    static bool Is(Color c, int rgb) {
        // Compares only RGB and ignores alpha; named colours such as Color.Black never match a raw
        // value.
        return !c.IsKnownColor && (c.ToArgb() & 0xffffff) == rgb;
    }

    /// <summary>
    /// True means the background may be replaced: system, empty, transparent, legacy, or any
    /// surface colour of old, which may be null on the first paint.
    /// </summary>
    static bool IsOldBack(Color c, ThemePalette old)
    {
        if (c.IsSystemColor || c == Color.Empty || c == Color.Transparent) return true;
        foreach (int l in LegacyBack) if (Is(c, l)) return true;
        if (old != null)
            foreach (Color x in new[] { old.Bg, old.Card, old.CardHi, old.LogBg, old.Field })
                if (!c.IsKnownColor && c.ToArgb() == x.ToArgb()) return true;
        return false;
    }

    /// <summary>
    /// Color.Empty means leave it alone. The order is: named colours by name, system colours to
    /// Text or Dim, legacy dark foregrounds to Text, a Remap against old, and finally colours
    /// already in the new palette kept as they are.
    /// </summary>
    public static Color MapFore(Color c, ThemePalette old)
    {
        ThemePalette n = P;
        if (c.IsKnownColor && !c.IsSystemColor)
        {
            switch (c.Name)
            {
                case "Firebrick": case "Red": case "Crimson": case "DarkRed":
                    return n.Red;
                case "RoyalBlue": case "Blue": case "DodgerBlue": case "SteelBlue":
                    return n.Blue;
                case "SeaGreen": case "Green": case "ForestGreen": case "DarkGreen":
                    return n.Green;
                case "DarkGoldenrod": case "DarkOrange": case "Chocolate":
                    return n.Warn;
                case "Gray": case "DimGray": case "DarkGray":
                    return n.Dim;
                default: return Color.Empty;       // 其他具名色（如黑色）不碰
            }
        }
        if (c.IsSystemColor) return c.Name == "GrayText" ? n.Dim : n.Text;
        foreach (int l in LegacyFore) if (Is(c, l)) return n.Text;
        if (Is(c, 0xD4A94A)) return n.Gold;             // 舊深色金固定收編
        if (old != null)
        {
            Color m = Remap(c, old);
            // An unchanged result usually means no match, but light palettes share Text, so an old
            // Text match is still accepted here; other shared values are caught by the loop below.
            if (m.ToArgb() != c.ToArgb() || c.ToArgb() == old.Text.ToArgb()) return m;
        }
        foreach (Color x in new[] { n.Text, n.Gold, n.Green, n.Red, n.Warn, n.Blue, n.Dim })
            if (c.ToArgb() == x.ToArgb()) return x;     // 已是新主題系，不碰
        return Color.Empty;
    }

    static Color BackFor(Control c)
    {
        var p = P;
        // A read-only multiline box is treated as a log and gets LogBg; other text boxes get
        // Field.
        if (c is TextBoxBase tb) return (tb.Multiline && tb.ReadOnly) ? p.LogBg : p.Field;
        if (c is ListView || c is ListBox || c is TreeView || c is ComboBox || c is NumericUpDown || c is DataGridView)
            return p.Field;
        // CheckBox and RadioButton derive from ButtonBase, so they are excluded to keep the plain
        // background.
        if (c is ButtonBase && !(c is CheckBox) && !(c is RadioButton)) return p.Card;
        return p.Bg;       // Label／Panel／Form 一律主題底色
    }

    public static void Paint(Control c, ThemePalette old)
    {
        ThemePalette p = P;
        // Only colours IsOldBack accepts are replaced, so colours set deliberately in code survive
        // a theme change.
        if (IsOldBack(c.BackColor, old)) c.BackColor = BackFor(c);
        var f = MapFore(c.ForeColor, old);
        if (f != Color.Empty) c.ForeColor = f;

        if (c is Button b)
        {
            // Flat style is needed for the border and hover colours to apply, and
            // UseVisualStyleBackColor must be false for BackColor to show.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = p.Line;
            b.FlatAppearance.MouseOverBackColor = p.CardHi;
            b.UseVisualStyleBackColor = false;
        }
        if (c is LinkLabel ll)
        {
            var lc = MapFore(ll.LinkColor, old);
            // LinkColor always ends up a palette colour, falling back to Blue when MapFore
            // declines.
            ll.LinkColor = lc != Color.Empty ? lc : p.Blue;
            ll.ActiveLinkColor = p.Text;
        }
        if (c is ListView lv)
            foreach (ListViewItem it in lv.Items)
            {
                var ifc = MapFore(it.ForeColor, old);
                if (ifc != Color.Empty) it.ForeColor = ifc;
                if (IsOldBack(it.BackColor, old)) it.BackColor = p.Field;
                // Sub-item colours only show when UseItemStyleForSubItems is false, so they are
                // only touched then.
                if (!it.UseItemStyleForSubItems)
                    foreach (ListViewItem.ListViewSubItem s in it.SubItems)
                    {
                        var sc = MapFore(s.ForeColor, old);
                        if (sc != Color.Empty) s.ForeColor = sc;
                        if (IsOldBack(s.BackColor, old)) s.BackColor = p.Field;
                    }
            }
        if (c is ToolStrip ts)
            foreach (ToolStripItem it in ts.Items) { it.BackColor = p.Bg; it.ForeColor = p.Text; }

        // Children get the same old palette, so one call on the form covers the whole tree.
        foreach (Control ch in c.Controls) Paint(ch, old);
        c.Invalidate();
    }

    /// <summary>
    /// Any non-empty XY_THEME value turns on test mode, even a non-numeric one.
    /// </summary>
    static bool TestMode { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XY_THEME")); } }

    public static void Load()
    {
        string ov = Environment.GetEnvironmentVariable("XY_THEME");
        int m;
        // A non-numeric override still counts as test mode but skips this branch, so the stored
        // choice is read.
        if (TestMode && int.TryParse(ov, out m)) { Index = (m >= 0 && m < All.Length) ? m : Default; return; }
        Dictionary<string, int> map = ReadAll(out _);
        int v;
        Index = (map.TryGetValue(AppKey, out v) && v >= 0 && v < All.Length) ? v : Default;
    }

    public static void Save(int i)
    {
        // Index changes before the test-mode check, so the choice applies in memory even when
        // nothing is written.
        Index = (i >= 0 && i < All.Length) ? i : Default;
        if (TestMode) return;   // 試跑不碰生產偏好檔
        // The file is re-read so that entries other tools wrote since start are kept; only this
        // AppKey changes. A file that exists but could not be read is left as it is.
        Dictionary<string, int> map = ReadAll(out bool whole);
        if (!whole) return;
        map[AppKey] = Index;
        var sb = new StringBuilder("{\n");
        int i2 = 0, n = map.Count;
        foreach (var kv in map)
        {
            string esc = kv.Key.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Every entry but the last gets a comma, so two entries give {\n "a": 1,\n "b": 3\n}.
            sb.Append(" \"" + esc + "\": " + kv.Value + (++i2 < n ? ",\n" : "\n"));
        }
        sb.Append("}");
        // Write failures are swallowed, and the new Index still applies for this run;
        // UTF8Encoding(false) writes no BOM.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false)); }
        catch { }
    }

    /// <summary>「🎨 主題」按鈕用的下拉：列出所有色系，勾出目前的那個；選了立刻換＋自動記憶。</summary>
    public static ContextMenuStrip Menu(Action<ThemePalette> apply)
    {
        var m = new ContextMenuStrip();
        // Items are rebuilt on every open, so the check mark follows Index even if it changed
        // elsewhere.
        m.Opening += delegate
        {
            m.Items.Clear();
            for (int i = 0; i < All.Length; i++)
            {
                // Copies the loop variable so that each click handler saves its own index rather
                // than the final value of i.
                int ii = i;
                var it = new ToolStripMenuItem(All[i].Name);
                it.Checked = (i == Index);
                // P is read before Save changes Index, so apply receives the previous palette that
                // Paint needs as old.
                it.Click += delegate { ThemePalette old = P; Save(ii); apply(old); };
                m.Items.Add(it);
            }
        };
        m.Items.Add("…");   // Opening 會先清空，這是讓選單能打開的佔位
        return m;
    }
}
