/*
 * Chooses a run mode from the first command-line argument and returns its result as the exit code.
 * --selftest and --list run without any window. The licence and screenshot modes come after visual
 * styles are enabled, since they create forms. With no recognised mode, the main window runs
 * normally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Quarolix.License;

namespace FolderMove
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // --selftest accepts a missing result path, while --list needs one.
            if (args.Length >= 1 && args[0] == "--selftest")
                return SelfTest.Run(args.Length > 1 ? args[1] : null);
            if (args.Length >= 2 && args[0] == "--list")
                return SelfTest.ListTo(args[1]);
            // Visual styles must be enabled before any form exists, which is why the window-free
            // modes return before this point.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length >= 2 && args[0] == "--licensecheck")
                return LicenseGate.CliCheck(args[1], MainForm.Product, MainForm.AppName);
            if (args.Length >= 3 && args[0] == "--licenseshot")
                return LicenseDialog.Shot(args[1], args[2], MainForm.Product, MainForm.AppName, MainForm.Limited, null);
            if (args.Length >= 2 && args[0] == "--shot")
            {
                // Set before the form is constructed so that startup skips its licence step.
                MainForm.NoLicenseStart = true;
                using (MainForm mf = new MainForm())
                {
                    mf.Show();
                    // DoEvents lets the form lay out and paint before capture, and again after the
                    // mode switch.
                    Application.DoEvents();
                    if (args.Length >= 3)
                        mf.ForceLicenseModeForShot((LicMode)Enum.Parse(typeof(LicMode), args[2]));
                    Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(mf.Width, mf.Height))
                    {
                        mf.DrawToBitmap(bmp, new Rectangle(0, 0, mf.Width, mf.Height));
                        bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                return 0;
            }
            Application.Run(new MainForm());
            return 0;
        }
    }
}

/// <summary>
/// Holds a named colour set with a dark flag.
/// </summary>
public sealed class ThemePalette
{
    public string Name;
    public bool Dark;
    public Color Bg, Card, CardHi, Line, Gold, GoldHi, OnGold, Text, Dim, Green, Red, Warn, Blue, LogBg, Field;
}
