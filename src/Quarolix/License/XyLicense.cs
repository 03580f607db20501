/*
 * Licence rules as pure functions: callers supply the current time, last successful check,
 * first-seen time and server data, and Decide turns them into a LicMode plus days left.
 * EffectiveNow takes the latest of the local, last-seen and server times. IsLocked says which
 * modes stop the tool. LicFetch and RebindKeyResult are plain result holders whose strings default
 * to empty.
 */
using System;

namespace Quarolix.License
{
    // ------------------------------------------------------------
    // 規則核心：純函式，不讀系統時鐘
    // ------------------------------------------------------------
    public static class LicRules
    {
        /// <summary>
        /// Decide uses a strict greater-than, so exactly 14.0 days since the last success is still
        /// within grace.
        /// </summary>
        public const int OfflineGraceDays = 14;
        public const int FirstRunGraceDays = 3;
        public const int NagDays = 5;
        public const int CheckHours = 6;

        // 月度到期一律用台灣日曆日（UTC+8）判斷
        public static DateTime TwDate(DateTime utc)
        {
            // Shifts by eight hours, then truncates; 17:00 UTC becomes the next calendar day,
            // while 16:59 UTC stays on the same day.
            return utc.AddHours(8).Date;
        }

        // 把竄到過去的時鐘墊回實際已知時間。nowUtc/serverUtc 都是 UTC
        public static DateTime EffectiveNow(DateTime nowUtc, DateTime lastSeenUtc, DateTime serverUtc)
        {
            DateTime r = nowUtc;
            // The result is the maximum of the three values, so their order does not matter;
            // DateTime comparison ignores Kind.
            if (lastSeenUtc > r) r = lastSeenUtc;
            if (serverUtc > r) r = serverUtc;
            return r;
        }

        public static LicMode Decide(string kind, DateTime? expiresTw, string blocked,
            DateTime nowUtc, DateTime? lastOkUtc, DateTime firstSeenUtc, out int daysLeft)
        {
            // Stays 0 on every path that never reaches an expiry date.
            daysLeft = 0;
            // 後台明確停用/撤銷本機永遠優先，不看有效期
            if (blocked == "revoked") return LicMode.Revoked;
            if (blocked == "suspended") return LicMode.Suspended;

            if (kind == null)
            {
                // 從未驗證：首次啟動給 72 小時沒網寬限；逾期沒連過線就停用
                if ((nowUtc - firstSeenUtc).TotalDays <= FirstRunGraceDays) return LicMode.Pending;
                return LicMode.NeedOnline;
            }

            if (kind == "trial")
            {
                if (expiresTw == null) return LicMode.Expired;
                DateTime today = TwDate(nowUtc);
                // 0 on the expiry day, and -1 the day after, once Expired.
                daysLeft = (expiresTw.Value.Date - today).Days;
                if (today > expiresTw.Value.Date) return LicMode.Expired;   // 到期當天仍可用
                return LicMode.Trial;
            }

            // 離線寬限：超過 14 天未成功驗證就停用
            bool offlineLong = lastOkUtc == null || (nowUtc - lastOkUtc.Value).TotalDays > OfflineGraceDays;
            if (offlineLong) return LicMode.OfflineTooLong;
            // A null expiry means the licence has no end date.
            if (expiresTw != null)
            {
                DateTime today = TwDate(nowUtc);
                daysLeft = (expiresTw.Value.Date - today).Days;
                if (today > expiresTw.Value.Date) return LicMode.PlanExpired;
            }
            switch (kind)
            {
                case "gift": return LicMode.Gift;
                case "full": return LicMode.Full;
                // Any other non-null kind, including unknown strings, is treated as Plan.
                default: return LicMode.Plan;
            }
        }

        public static bool IsLocked(LicMode m)
        {
            // Pending and Trial are not listed, so the first-run grace period and an active trial
            // still run.
            return m == LicMode.Expired || m == LicMode.Suspended || m == LicMode.Revoked
                || m == LicMode.OfflineTooLong || m == LicMode.NeedOnline || m == LicMode.PlanExpired;
        }
    }

    public sealed class LicFetch
    {
        public bool Reached;
        public string Status = "";
        public string Blob = "";
        /// <summary>
        /// MinValue never wins the maximum in EffectiveNow, so an unreached server leaves local
        /// time in charge.
        /// </summary>
        public DateTime ServerUtc = DateTime.MinValue;
        public string Error = "";
        public string ShopUrl = "";
        public string ShopText = "";
    }

    public sealed class RebindKeyResult
    {
        public bool Ok;
        public string Key = "";
        public string Url = "https://lic.example/rebind";
        public string Message = "";
    }
}
