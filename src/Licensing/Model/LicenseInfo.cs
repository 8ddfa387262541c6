/*
 * Holds the license data returned on activation and cached in serialized form, plus a derived
 * count of days until expiry.
 */
using System;
using Newtonsoft.Json;
using System.Reflection;

namespace Licensing.Model
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public string Type { get; set; }
        public string LicenseKey { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string HWID { get; set; }
        public string IP { get; set; }

        /// <summary>
        /// Whole days, truncated toward zero: 36 hours left gives 1, and 12 hours past expiry gives
        /// 0.
        /// </summary>
        public int DaysRemaining =>
            (ExpiresAt - DateTime.UtcNow).Days;
    }
}
