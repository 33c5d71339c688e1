using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BilliardLicensing
{
    static class LicenseProtocol
    {
        /// <summary>
        /// The device code shown to the user: eight groups of four hex digits from a SHA-256 of the
        /// disk serial, so the same disk always gives the same code, and the code is safe as a
        /// folder and registry key name.
        /// </summary>
        internal static string MachineCode(string serial)
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(serial ?? ""));
            string hex = string.Concat(hash.Take(16).Select(b => b.ToString("X2")));
            return string.Join("-", Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4)));
        }
    }

    sealed class TrialState
    {
        const string Header = "BILLIARD-TRIAL-1";
        internal DateTime FirstUtc { get; set; }
        internal DateTime LastUtc { get; set; }
        internal bool Locked { get; set; }

        /// <summary>
        /// A wall clock more than five minutes behind the session time means the clock was moved
        /// back, and that locks the trial for good. LastUtc only moves forward. The trial lasts 24
        /// hours from FirstUtc.
        /// </summary>
        internal bool Advance(DateTime wallUtc, DateTime sessionUtc)
        {
            if (wallUtc < sessionUtc.AddMinutes(-5)) Locked = true;
            if (sessionUtc > LastUtc) LastUtc = sessionUtc;
            return !Locked && LastUtc < FirstUtc.AddHours(24);
        }

        /// <summary>
        /// Times are kept as ticks so they come back exactly.
        /// </summary>
        internal string Serialize(string deviceCode)
        {
            return string.Join("|", Header, deviceCode, FirstUtc.Ticks.ToString(CultureInfo.InvariantCulture), LastUtc.Ticks.ToString(CultureInfo.InvariantCulture), Locked ? "1" : "0");
        }

        internal static TrialState Parse(string text, string deviceCode)
        {
            string[] fields = (text ?? "").Split('|');
            long first, last;
            if (fields.Length != 5 || fields[0] != Header || !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out first) || !long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out last) || (fields[4] != "0" && fields[4] != "1"))
                throw new FormatException("اطلاعات دمو معتبر نیست.");
            if (fields[1] != deviceCode) throw new InvalidOperationException("اطلاعات دمو متعلق به این دستگاه نیست.");
            return new TrialState { FirstUtc = new DateTime(first, DateTimeKind.Utc), LastUtc = new DateTime(last, DateTimeKind.Utc), Locked = fields[4] == "1" };
        }
    }
}
