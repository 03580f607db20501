/*
 * The licence check. Asks the licence server about this product and machine at most once every
 * CheckHours hours, keeps what Decide needs across starts in %AppData%\QuarolixUI beside
 * theme.json, and turns it into a LicMode with LicRules. An answer grants a licence only when its
 * signature verifies for this product and machine; a block counts either way. XY_LICENSE_URL
 * points the check at another server, in the manner of XY_THEME.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Quarolix.License
{
    /// <summary>
    /// Describe indexes its wording by these numbers, and the first member is what a fresh,
    /// unchecked gate holds.
    /// </summary>
    public enum LicMode { Pending, NeedOnline, Trial, Expired, OfflineTooLong, PlanExpired, Gift, Full, Plan, Revoked, Suspended }

    public sealed class LicenseGate
    {
        const string DefaultUrl = "https://lic.example/check";
        // 驗簽章用的公開金鑰；私鑰沒有留下，換上正式金鑰之前沒有任何回覆驗得過
        const string PublicKey = "<RSAKeyValue><Modulus>kgAV6AIJP5Z84J1nBkwpnePfDAjwwmIFvTpNbknBmUAdBVqax2am3nDSY48zH14OBu+OO/MVXGzUIbxK8ekdtr4G9pG+OWpxUEfUfjWhoyLq4Z4mjPBWLXLzLa6d+tpUiayJfx4gCJqwykhvMTFL+Wy5ym2nh6OrZm5182NXDuS/gnqchwT2f/lVSFcT2UlWoDEy+IoQykaxn2NQf+ORijQK+ADtHZpeaGShEI7/INNPFxnwfHRsTa/Ta04yvZXm42pXztl/nfM4cd44J/iE/0Ih0TTSwO28ipoGgiU1HN2Y3rWuqWhCE3jBiObqlaqxUNVnXc5MIrL/ENimJ9IMQw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Mode, DaysLeft and Dated are set together by Check; the screenshot paths set Mode alone.
        /// </summary>
        public LicMode Mode;
        public int DaysLeft;
        /// <summary>True when the licence has an end date, so DaysLeft counts toward it.</summary>
        public bool Dated;
        public LicFetch Fetch = new LicFetch();

        public bool Locked { get { return LicRules.IsLocked(Mode); } }
        /// <summary>
        /// Remind holds for an unlocked licence with an end date that is within NagDays of it.
        /// </summary>
        public bool Remind { get { return !Locked && Dated && DaysLeft <= LicRules.NagDays; } }

        /// <summary>
        /// One key=value per line, split at the first '=', so a=b=c gives key a with value b=c;
        /// lines with no '=' or starting with it are skipped, a later duplicate key wins, and Trim
        /// also drops a trailing carriage return.
        /// </summary>
        static Dictionary<string, string> Fields(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in text.Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0) map[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return map;
        }

        /// <summary>
        /// A missing key reads as empty.
        /// </summary>
        static string Field(Dictionary<string, string> map, string key)
        {
            string v;
            return map.TryGetValue(key, out v) ? v : "";
        }

        /// <summary>
        /// Times without a zone are taken as UTC and times with an offset are turned into UTC;
        /// anything unparsable gives null.
        /// </summary>
        static DateTime? Utc(string s)
        {
            DateTime t;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ? t : (DateTime?)null;
        }

        // 伺服器的回覆是一行一個 key=value；整份留著當 Blob
        public static LicFetch Parse(string answer)
        {
            // Reached is true for any answer read, even one without fields; a missing or bad now
            // leaves ServerUtc at MinValue, which EffectiveNow never picks as the latest.
            var m = Fields(answer);
            return new LicFetch { Reached = true, Status = Field(m, "status"), Blob = answer,
                ServerUtc = Utc(Field(m, "now")) ?? DateTime.MinValue, ShopUrl = Field(m, "shop"), ShopText = Field(m, "shoptext") };
        }

        public static LicFetch Ask(string product)
        {
            string url = Environment.GetEnvironmentVariable("XY_LICENSE_URL");
            if (string.IsNullOrEmpty(url)) url = DefaultUrl;
            // Any failure, including an error status that GetResponse throws for, comes back as a
            // fetch with Error set and Reached false.
            try
            {
                // Product and machine name are escaped into the query, and each timeout is eight
                // seconds.
                var req = (HttpWebRequest)WebRequest.Create(url + "?product=" + Uri.EscapeDataString(product) + "&machine=" + Uri.EscapeDataString(Environment.MachineName));
                req.Timeout = req.ReadWriteTimeout = 8000;
                using (WebResponse resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Parse(r.ReadToEnd());
            }
            catch (Exception e) { return new LicFetch { Error = e.Message }; }
        }

        // 授權種類只認簽章對得上本產品、本機的回覆；停用或撤銷不論有沒有簽章都算
        static string Kind(string blob, string product, out DateTime? expiresTw, out string blocked)
        {
            var m = Fields(blob);
            blocked = Field(m, "blocked");
            expiresTw = null;
            // Product and machine must match this program and computer too, so a signed answer
            // from another machine grants nothing; expiry is read only past this point.
            if (!Signed(blob) || Field(m, "product") != product || Field(m, "machine") != Environment.MachineName) return null;
            expiresTw = Utc(Field(m, "expires"));
            return Field(m, "kind").Length > 0 ? Field(m, "kind") : null;
        }

        // The last line, sig=BASE64, signs every byte before it with RSA and SHA-256.
        static bool Signed(string blob)
        {
            // For kind=full\nsig=XYZ, the signed text is kind=full with its newline and the
            // signature is XYZ; a blob with no \nsig= line, or with a malformed key or signature,
            // gives false.
            int i = blob.LastIndexOf("\nsig=", StringComparison.Ordinal);
            if (i < 0) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(blob.Substring(0, i + 1)), "SHA256", Convert.FromBase64String(blob.Substring(i + 5).Trim()));
                }
            }
            catch (Exception) { return false; }
        }

        static string StatePath(string product)
        {
            // State sits under the application-data folder, one file per product; the tests find
            // it under their config directory.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuarolixUI");
            return Path.Combine(dir, "license-" + product + ".txt");
        }

        public static LicenseGate Check(string product)
        {
            string path = StatePath(product);
            var st = File.Exists(path) ? Fields(File.ReadAllText(path, Encoding.UTF8)) : new Dictionary<string, string>();
            // seen is the effective now saved by the last run; passing it through EffectiveNow
            // keeps now from going back when the clock is turned back.
            DateTime seen = Utc(Field(st, "seen")) ?? DateTime.MinValue;
            DateTime now = LicRules.EffectiveNow(DateTime.UtcNow, seen, DateTime.MinValue);
            // The first run stamps first with now, and later runs keep it unchanged.
            DateTime first = Utc(Field(st, "first")) ?? now;
            // ok is when the server was last reached; null means never.
            DateTime? ok = Utc(Field(st, "ok"));
            // The kept answer is stored in base64; when none is kept, Kind finds no sig line and
            // grants nothing.
            string blob = Encoding.UTF8.GetString(Convert.FromBase64String(Field(st, "blob")));

            var g = new LicenseGate();
            // The server is asked only when it was never reached or when CheckHours have passed
            // since; otherwise the kept answer decides.
            if (ok == null || (now - ok.Value).TotalHours >= LicRules.CheckHours)
            {
                g.Fetch = Ask(product);
                // The server's clock may move now forward too.
                now = LicRules.EffectiveNow(now, seen, g.Fetch.ServerUtc);
                // Only a reached server resets ok and replaces the kept answer; a failed request
                // keeps both, so an offline run decides from the last answer.
                if (g.Fetch.Reached) { ok = now; blob = g.Fetch.Blob; }
            }
            DateTime? expiresTw;
            string blocked;
            string kind = Kind(blob, product, out expiresTw, out blocked);
            g.Mode = LicRules.Decide(kind, expiresTw, blocked, now, ok, first, out g.DaysLeft);
            // Dated needs both a granted kind and a parsed expiry.
            g.Dated = kind != null && expiresTw != null;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // State is rewritten on every run with seen set to the effective now; ok stays on the
            // second line, and the answer is base64 so its newlines stay inside one line.
            File.WriteAllText(path, "first=" + first.ToString("o") + "\nok=" + (ok == null ? "" : ok.Value.ToString("o")) + "\nseen=" + now.ToString("o")
                + "\nblob=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(blob)) + "\n", Encoding.UTF8);
            return g;
        }

        public static int CliCheck(string file, string product, string name)
        {
            LicenseGate g = Check(product);
            File.WriteAllText(file, name + "\nmode=" + g.Mode + "\ndays=" + g.DaysLeft + "\nlocked=" + g.Locked + "\n", Encoding.UTF8);
            // The exit code is 1 when locked and 0 otherwise; the bool prints as True or False.
            return g.Locked ? 1 : 0;
        }

        public static void RunSelfTest(Action<bool, string> check, string product)
        {
            // 台灣時間 3/31 23:59，離 4/1 只差一分鐘
            DateTime t = new DateTime(2026, 3, 31, 15, 59, 0, DateTimeKind.Utc), day = new DateTime(2026, 3, 31);
            // grace and offline sit exactly at their limits, so the pairs below check both sides
            // of each.
            DateTime grace = t.AddDays(-LicRules.FirstRunGraceDays), offline = t.AddDays(-LicRules.OfflineGraceDays);
            int n;
            check(LicRules.Decide("full", null, "revoked", t, t, t, out n) == LicMode.Revoked
                && LicRules.Decide("plan", day, "suspended", t, t, t, out n) == LicMode.Suspended, "授權：撤銷、停用優先於有效授權");
            // A first run exactly FirstRunGraceDays ago is still Pending; one minute older is
            // NeedOnline.
            check(LicRules.Decide(null, null, "", t, null, grace, out n) == LicMode.Pending
                && LicRules.Decide(null, null, "", t, null, grace.AddMinutes(-1), out n) == LicMode.NeedOnline, "授權：從未驗證，首次寬限內照用、過了要連線");
            // On the expiry day DaysLeft is 0.
            check(LicRules.Decide("trial", day, "", t, t, t, out n) == LicMode.Trial && n == 0
                && LicRules.Decide("trial", day, "", t.AddMinutes(1), t, t, out n) == LicMode.Expired, "授權：試用到期當天（台灣日曆）可用、隔天到期");
            // ok exactly OfflineGraceDays ago still gives Full; one minute earlier locks.
            check(LicRules.Decide("full", null, "", t, offline, t, out n) == LicMode.Full
                && LicRules.Decide("full", null, "", t, offline.AddMinutes(-1), t, out n) == LicMode.OfflineTooLong, "授權：超過離線寬限就停用");
            // One minute past the plan's day gives PlanExpired with DaysLeft -1.
            check(LicRules.Decide("plan", day, "", t.AddMinutes(1), t, t, out n) == LicMode.PlanExpired && n == -1, "授權：方案過了日期就到期");
            check(LicRules.EffectiveNow(t, t.AddDays(2), t.AddDays(1)) == t.AddDays(2)
                && LicRules.EffectiveNow(t, DateTime.MinValue, t.AddDays(1)) == t.AddDays(1), "授權：時間取本機、上次、伺服器三者最晚");
            check(Array.TrueForAll(new[] { LicMode.NeedOnline, LicMode.Expired, LicMode.OfflineTooLong, LicMode.PlanExpired, LicMode.Revoked, LicMode.Suspended }, LicRules.IsLocked)
                && !Array.Exists(new[] { LicMode.Pending, LicMode.Trial, LicMode.Gift, LicMode.Full, LicMode.Plan }, LicRules.IsLocked), "授權：只有受限的模式停用");
            LicFetch f = Parse("status=none\nkind=full\nblocked=suspended\nnow=2026-03-31T15:59:00Z\nshop=https://lic.example/shop\nshoptext=購買\n");
            DateTime? e;
            string b;
            // The answer has no sig line, so Kind grants nothing, yet it still reports the block.
            check(f.Reached && f.Status == "none" && f.ServerUtc == t && f.ShopUrl == "https://lic.example/shop" && f.ShopText == "購買"
                && Kind(f.Blob, product, out e, out b) == null && b == "suspended", "授權：讀得懂伺服器回覆，沒有簽章的不算授權");
        }
    }
}
