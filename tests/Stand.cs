// Test setup: scratch profiles, FolderMove.exe run as a user runs it, and the licence-server
// stand-in of stubs/ on a free port of 127.0.0.1 for the whole run.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FolderMove.Tests
{
    public sealed class Server : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Stubs = FindStubs(Bin);
        readonly Process proc;
        public readonly string Url;

        static string FindStubs(string d)
        {
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return Path.Combine(d, "stubs");
        }

        public Server()
        {
            proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "licserver.py") + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            Url = "http://127.0.0.1:" + proc.StandardOutput.ReadLine().Trim() + "/check";
            Environment.SetEnvironmentVariable("XY_LICENSE_URL", Url);
            Environment.SetEnvironmentVariable("XY_THEME", null);
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            UserShellFolders(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        }

        public void Dispose() { proc.Kill(); proc.Dispose(); }

        // Windows always has this key, and Known.SetPath does not create it; Mono keeps keys as lower-case folders.
        public static void UserShellFolders(string home)
        {
            Directory.CreateDirectory(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/explorer/user shell folders"));
        }

        public static string Scratch()
        {
            string d = Path.Combine(Path.GetTempPath(), "fmtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Runs FolderMove.exe with the stand-ins on PATH and home as the user's whole home.
        public static int Run(string home, string url, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "FolderMove.exe \"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false, WorkingDirectory = Bin };
            foreach (string v in new[] { "USERPROFILE", "SHELL32_STUB_STATE", "XDG_CONFIG_HOME", "XY_THEME" }) psi.EnvironmentVariables.Remove(v);
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + Bin + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["XY_LICENSE_URL"] = url;
            UserShellFolders(home);
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    [CollectionDefinition("stand-ins")]
    public sealed class StandIns : ICollectionFixture<Server> { }
}
