/*
 * The licence window: the product's name, the mode in words with the days left, what still works
 * while the mode is locked, the shop link when the server gave one, and a close button, in
 * XyTheme's colours. Shot draws it for one mode into a PNG, as --shot does for the main window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Quarolix.License
{
    public sealed class LicenseDialog : Form
    {
        // 依 LicMode 的順序
        static readonly string[] Words = { "尚未驗證（首次使用寬限中）", "需要連線驗證授權", "試用中", "試用已到期", "太久沒有連線驗證",
            "方案已到期", "贈送授權", "完整授權", "訂閱方案", "授權已撤銷", "授權已停用" };

        /// <summary>
        /// Words is indexed by the mode's number, so its eleven entries track LicMode; a dated,
        /// unlocked gate with DaysLeft 3 adds （剩 3 天）.
        /// </summary>
        public static string Describe(LicenseGate g)
        {
            return Words[(int)g.Mode] + (g.Dated && !g.Locked ? "（剩 " + g.DaysLeft + " 天）" : "");
        }

        public LicenseDialog(string name, string product, LicenseGate g, string limitedText)
        {
            ThemePalette p = XyTheme.P;
            Text = name + " － 授權（" + product + "）";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            // GrowAndShrink lets the window take the size of the panel, at least 360 wide, with
            // the limited text wrapping at 480.
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var box = new FlowLayoutPanel { AutoSize = true, MinimumSize = new Size(360, 0), FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
            box.Controls.Add(new Label { Text = name, AutoSize = true, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) });
            box.Controls.Add(new Label { Text = Describe(g), AutoSize = true, ForeColor = g.Locked ? p.Red : g.Remind ? p.Warn : p.Green });
            // The list of what still works appears only for locked modes.
            if (g.Locked) box.Controls.Add(new Label { Text = limitedText, AutoSize = true, MaximumSize = new Size(480, 0) });
            if (g.Fetch.ShopUrl.Length > 0)
            {
                // The shop text is used when given; otherwise the link shows the address itself.
                var shop = new LinkLabel { Text = g.Fetch.ShopText.Length > 0 ? g.Fetch.ShopText : g.Fetch.ShopUrl, AutoSize = true };
                shop.LinkClicked += delegate { Process.Start(g.Fetch.ShopUrl); };
                box.Controls.Add(shop);
            }
            var close = new Button { Text = "關閉", AutoSize = true };
            close.Click += delegate { Close(); };
            box.Controls.Add(close);
            Controls.Add(box);
            // Esc triggers the close button.
            CancelButton = close;
            XyTheme.Paint(this, null);
        }

        public static int Shot(string png, string modeName, string product, string name, string limitedText, LicFetch fetch)
        {
            XyTheme.Load();
            // Enum.Parse throws for a name that is not a LicMode member; a null fetch becomes an
            // empty one.
            var g = new LicenseGate { Mode = (LicMode)Enum.Parse(typeof(LicMode), modeName), Fetch = fetch ?? new LicFetch() };
            using (var d = new LicenseDialog(name, product, g, limitedText))
            {
                // The form is shown and pending messages are handled so layout and painting are
                // done before the window is copied into a bitmap of its outer size.
                d.Show();
                Application.DoEvents();
                using (var bmp = new Bitmap(d.Width, d.Height))
                {
                    d.DrawToBitmap(bmp, new Rectangle(0, 0, d.Width, d.Height));
                    bmp.Save(png, ImageFormat.Png);
                }
            }
            // Errors surface as exceptions, so a finished picture returns 0.
            return 0;
        }
    }
}
