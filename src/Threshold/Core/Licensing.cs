/*
 * Checks offline licence keys. A key has three dot-separated parts: the literal prefix "CWR1", a
 * base64url JSON payload and a base64url signature. OfflineKeyLicense verifies an ECDSA P-256
 * SHA-256 signature over the prefix and payload text, using the public point given at
 * construction. It then parses the payload and checks the product and expiry. Each failed check
 * returns a LicenseResult with Valid false and a reason, and Display turns the result into the
 * text shown to the user.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace LanreTia.Threshold.Core
{
    public class LicensePayload
    {
        public int v { get; set; } = 1;
        public string id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string[] products { get; set; }
        public string issued { get; set; }
        public string expires { get; set; }
    }
    public class LicenseResult
    {
        public bool Valid;
        public LicensePayload Payload; 
        public string Reason = "";
        public string DisplayOverride;
        public string Display
        {
            get
            {
                // An override applies only to a valid result. An invalid result shows Reason, or
                // "Free version" when Reason is empty.
                if (Valid && !string.IsNullOrEmpty(DisplayOverride)) return DisplayOverride;
                if (Valid) return "Licensed to " + (Payload.name ?? "?");
                return Reason.Length > 0 ? Reason : "Free version";
            }
        }
    }
    public class OfflineKeyLicense : ILicenseProvider
    {
        readonly byte[] _qx, _qy;
        public OfflineKeyLicense(string publicKeyB64)
        {
            // The constructor argument holds X and Y, each in base64, separated by '|'.
            var parts = publicKeyB64.Split('|');
            _qx = Convert.FromBase64String(parts[0]); _qy = Convert.FromBase64String(parts[1]);
        }
        public LicenseResult Check(string key, string product, DateTime todayUtc)
        {
            var r = new LicenseResult();
            if (string.IsNullOrWhiteSpace(key)) { r.Reason = "No licence key (free version)"; return r; }
            var seg = key.Trim().Split('.');
            // Requires exactly three segments with the literal prefix; anything else is rejected
            // before any decoding.
            if (seg.Length != 3 || seg[0] != "CWR1") { r.Reason = "Not a LanreTia key"; return r; }
            byte[] pj, sig;
            try { pj = B64U.Decode(seg[1]); sig = B64U.Decode(seg[2]); }
            catch { r.Reason = "Key is damaged (copy it again)"; return r; }

            bool ok;
            try
            {
                // The signed bytes are the prefix plus the payload segment exactly as written in
                // the key, not the decoded JSON, so re-encoding the payload makes verification
                // fail.
                using (var ec = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = _qx, Y = _qy }
                }))
                    ok = ec.VerifyData(Encoding.ASCII.GetBytes("CWR1." + seg[1]), sig, HashAlgorithmName.SHA256);
            }
            catch (Exception ex) { r.Reason = "Key check failed: " + ex.Message; return r; }
            if (!ok) { r.Reason = "Key signature not valid"; return r; }

            LicensePayload p;
            try { p = JsonConvert.DeserializeObject<LicensePayload>(Encoding.UTF8.GetString(pj)); }
            catch { r.Reason = "Key content unreadable"; return r; }
            // The product must appear exactly in the products list, and a missing list rejects the
            // key.
            if (p == null || p.products == null || Array.IndexOf(p.products, product) < 0) { r.Reason = "Key is not for this product"; return r; }
            DateTime exp;
            // A missing or unparseable expiry means no expiry. Only days strictly after the expiry
            // date fail, so a key still works on its last day.
            if (!string.IsNullOrEmpty(p.expires) &&
                DateTime.TryParse(p.expires, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out exp) &&
                todayUtc.Date > exp.Date) { r.Reason = "Key expired " + p.expires; return r; }
            r.Valid = true; r.Payload = p; return r;
        }
    }
    public static class B64U
    {
        public static string Encode(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        public static byte[] Decode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores padding from the length: remainder 2 needs "==" and 3 needs "=". A
            // remainder of 1 cannot come from valid base64, so it throws.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; case 1: throw new FormatException(); }
            return Convert.FromBase64String(s);
        }
    }
}
