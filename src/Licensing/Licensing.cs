/*
 * Decides whether a product may run fully, either through an Ed25519-signed licence key or a free
 * trial tracked on this PC. CheckKey pulls the raw bytes out of pasted text, verifies the
 * signature over a context tag plus payload, then parses product, dates, machine binding and name.
 * Activate writes the canonical key to every licence store, and Status tries those stores in order
 * before falling back to Trial. Trial merges HMAC-protected records from several stores and
 * rewrites the stale ones. Status caches its result in Last, which Activate and RemoveKey reset to
 * null; time comes from an injectable clock in Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace LanreTia.Licensing
{
    /// <summary>
    /// Decoded contents of a verified key payload, filled in by CheckKey.
    /// </summary>
    public sealed class CwrKeyInfo
    {
        public int Product;
        /// <summary>
        /// Epoch plus the big-endian day count held in payload bytes 2 and 3.
        /// </summary>
        public DateTime Issued;          // date
        public DateTime? Expiry;         // null = perpetual
        /// <summary>
        /// CheckKey sets this to null when all eight payload bytes are zero, meaning the key works
        /// on any PC.
        /// </summary>
        public byte[] Machine;           // 8-byte machine code, or null
        public uint Serial;
        public bool Perpetual { get { return Expiry == null; } }
        /// <summary>
        /// Read from payload byte 27 onward, with its length in byte 26, so it is covered by the
        /// signature.
        /// </summary>
        public string Name = "";         // customer note (signed)
    }

    public sealed class CwrStatus
    {
        // state: licensed, trial, expired, needed, tampered, rollback
        public string State = "trial";
        /// <summary>
        /// Status sets this to PositiveInfinity for a licensed state.
        /// </summary>
        public double RemainingS;        // 0 when not in a trial
        public string Message = "";      // human-readable status line
        public CwrKeyInfo Licence;

        /// <summary>
        /// Every state other than licensed or trial (expired, needed, tampered, rollback) blocks
        /// full use.
        /// </summary>
        public bool AllowsFull { get { return State == "licensed" || State == "trial"; } }

        /// <summary>'' when licensed; else a short colour/product-agnostic string for
        /// the host to brand itself (overlay label vs self-hide banner).</summary>
        public string Badge
        {
            get
            {
                // Tampered, rollback and any unknown state all fall through to "Licence needed"; a
                // trial with 5400 s left shows "Trial: 1h 30m left".
                if ( State == "licensed" ) return "";
                if ( State == "trial" ) return "Trial: " + CwrLicence.FmtRemaining( RemainingS ) + " left";
                if ( State == "expired" ) return "Trial ended";
                return "Licence needed";
            }
        }
    }

    /// <summary>Durable text blob (the trial record). Read() is null/empty when absent;
    /// Write() false on any failure.</summary>
    public interface ITextStore
    {
        /// <summary>
        /// Returns null both when nothing is stored and when the stored text is blank.
        /// </summary>
        string Read();
        bool Write( string text );
    }

    /// <summary>Plain UTF-8 text file.</summary>
    public sealed class FileTextStore : ITextStore
    {
        readonly string _path;
        public FileTextStore( string path ) { _path = path; }

        public string Read()
        {
            try
            {
                // A whitespace-only file and any read error both yield null, so callers cannot
                // tell a missing file from an unreadable one.
                string t = File.ReadAllText( _path, Encoding.UTF8 ).Trim();
                return t.Length > 0 ? t : null;
            }
            catch { return null; }
        }

        public bool Write( string text )
        {
            try
            {
                // Creates the parent folder first so the very first write to a fresh profile
                // succeeds.
                Directory.CreateDirectory( Path.GetDirectoryName( _path ) );
                // No BOM is written, and null becomes an empty file, which Read then reports as
                // absent; RemoveKey relies on this to clear a key.
                File.WriteAllText( _path, text ?? "", new UTF8Encoding( false ) );
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>Per-user registry value (HKCU).</summary>
    public sealed class RegistryTextStore : ITextStore
    {
        readonly string _path; // e.g. Software\LanreTia\FPSLimiter
        readonly string _value;
        public RegistryTextStore( string path, string value ) { _path = path; _value = value; }

        public string Read()
        {
            try
            {
                using ( RegistryKey k = Registry.CurrentUser.OpenSubKey( _path ) )
                {
                    // A missing subkey or a value that is not a string (such as a DWORD) both come
                    // out as null through the as cast.
                    string v = k == null ? null : k.GetValue( _value ) as string;
                    return string.IsNullOrWhiteSpace( v ) ? null : v.Trim();
                }
            }
            catch { return null; }
        }

        public bool Write( string text )
        {
            try
            {
                using ( RegistryKey k = Registry.CurrentUser.CreateSubKey( _path ) )
                {
                    k.SetValue( _value, text ?? "" );
                    return true;
                }
            }
            catch { return false; }
        }
    }

    public sealed class CwrLicence
    {
        // The embedded Ed25519 PUBLIC key (raw 32 bytes).
        public const string PublicKeyHex = "31ce7dc7e762ace036b44c8e740628b65300240c84441efc29be64ab42945b4c";
        public const double TrialHours = 24.0;
        /// <summary>
        /// Slack, in seconds, allowed before a clock that reads earlier than the last-seen time
        /// counts as a rollback.
        /// </summary>
        const double RollbackTolS = 900; // tolerate ~clock skew / timezone

        /// <summary>
        /// Prefixed to the payload before verification, so a signature made over the bare payload
        /// will not verify.
        /// </summary>
        static readonly byte[] SigContext = Encoding.ASCII.GetBytes( "CWR-LIC-v1" );
        // Embedded obfuscation only - customer DLLs are public.
        static readonly byte[] TrialSecret = Encoding.ASCII.GetBytes( "cwr-trial-v1:3f1c9a7e5d2b4086a1e7c5d3b9f20817" );
        public static readonly Dictionary<int, string> Products = new Dictionary<int, string> {
            { 1, "iRacing Overlay" }, { 2, "Colour Tuner" }, { 3, "FPS Tuner" },
            { 4, "iRacing Audio EQ" }, { 5, "SimHub Pro Dash Set" }
        };
        /// <summary>
        /// Day zero for key dates; a stored day count of 31 becomes Epoch plus 31 days.
        /// </summary>
        static readonly DateTime Epoch = new DateTime( 2026, 1, 1 ); // day-count epoch for key dates

        public readonly int Product;
        public readonly string ProductName;
        public readonly string BuyUrl;
        public readonly string WhatStops;
        public readonly byte[] Mid;        // this PC's 8-byte fingerprint - readable
        readonly byte[] _pub;
        readonly List<ITextStore> _trial;
        readonly List<ITextStore> _lic;
        /// <summary>
        /// Returns seconds since the Unix epoch; tests can inject a fixed clock.
        /// </summary>
        readonly Func<double> _clock;
        /// <summary>
        /// Cached by Status; Activate and RemoveKey set it to null.
        /// </summary>
        public CwrStatus Last;

        /// <summary>
        /// RFC 4648 base32 alphabet with no padding; it has no 0, 1 or 8, which is why ExtractRaw
        /// remaps those characters.
        /// </summary>
        const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public CwrLicence( int product, string productName, string appKey, string buyUrl, string whatStops,
            List<ITextStore> trialStores = null, List<ITextStore> licenceStores = null,
            Func<double> clock = null, byte[] machine = null, string publicHex = null )
        {
            // Product 1 is rejected here, so this class cannot be built for that product code.
            if ( product < 2 || product > 255 ) throw new ArgumentException( "product must be 2..255 (1 = iRacing Overlay)" );
            Product = product; ProductName = productName; BuyUrl = buyUrl; WhatStops = whatStops;
            // HexToBytes expects even-length hex; a bad override throws from the constructor.
            _pub = HexToBytes( publicHex ?? PublicKeyHex );
            _clock = clock ?? (Func<double>)( () => ( DateTime.UtcNow - new DateTime( 1970, 1, 1 ) ).TotalSeconds );
            Mid = machine ?? MachineHash( null );

            // Trial + licence stores. Tests inject their own lists; otherwise the per-user
            // defaults (%AppData% + HKCU) are used.
            string roam = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData );
            string local = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );
            string regKey = @"Software\LanreTia\" + appKey;
            bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // On Windows this gives three trial stores (registry plus two files), otherwise two;
            // Trial keeps the earliest start across them, so deleting one copy does not restart
            // the trial.
            _trial = trialStores ?? new List<ITextStore>();
            if ( trialStores == null )
            {
                if ( win ) _trial.Add( new RegistryTextStore( regKey, "trial" ) );
                _trial.Add( new FileTextStore( Path.Combine( roam, "LanreTia-" + appKey, ".cwr_trial" ) ) );
                _trial.Add( new FileTextStore( Path.Combine( local, "LanreTia", appKey, ".trial" ) ) );
            }
            _lic = licenceStores ?? new List<ITextStore>();
            if ( licenceStores == null )
            {
                // Order matters: CurrentLicence checks the file first and the registry value
                // second.
                _lic.Add( new FileTextStore( Path.Combine( roam, "LanreTia-" + appKey, "licence.key" ) ) );
                if ( win ) _lic.Add( new RegistryTextStore( regKey, "licence" ) );
            }
        }

        // ----- machine code ---------------------------------------------------

        /// <summary>Stable machine GUID, falling back so it never crashes.</summary>
        public static string MachineGuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same value as a 64-bit one.
                using ( var baseKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) )
                using ( var key = baseKey.OpenSubKey( "SOFTWARE\\Microsoft\\Cryptography" ) )
                {
                    object val = key == null ? null : key.GetValue( "MachineGuid" );
                    string v = val as string;
                    if ( !string.IsNullOrEmpty( v ) ) return v;
                }
            }
            catch { }
            // Reached when the registry lookup fails or yields nothing, which includes non-Windows
            // hosts.
            string[] files = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
            foreach ( string f in files )
            {
                try
                {
                    string t = File.ReadAllText( f ).Trim();
                    if ( t.Length > 0 ) return t;
                }
                catch { }
            }
            // Every machine that reaches this fallback hashes to the same fingerprint.
            return "node-unknown";
        }

        /// <summary>
        /// SHA-256 of "cwr-mid:" plus the raw id, cut to its first 8 bytes; a null raw id uses
        /// MachineGuid.
        /// </summary>
        public static byte[] MachineHash( string raw )
        {
            using ( SHA256 sha = SHA256.Create() )
            {
                byte[] digest = sha.ComputeHash( Encoding.UTF8.GetBytes( "cwr-mid:" + ( raw ?? MachineGuid() ) ) );
                return digest.Take( 8 ).ToArray();
            }
        }

        public string MachineCode
        {
            get
            {
                string h = BytesToHex( Mid );
                // 16 hex digits shown as four dash-separated groups of four, such as
                // "1A2B-3C4D-5E6F-7081".
                return h.Substring( 0, 4 ) + "-" + h.Substring( 4, 4 ) + "-" + h.Substring( 8, 4 ) + "-" + h.Substring( 12, 4 );
            }
        }

        // ----- base32 ---------------------------------------------------------

        static byte[] B32Decode( string s, int maxBytes )
        {
            // Packs 5 bits per character and emits a byte each time 8 or more bits are pending;
            // leftover bits below 8 are dropped, so 48 characters (240 bits) give exactly 30
            // bytes.
            var outp = new List<byte>();
            int bits = 0, acc = 0;
            foreach ( char c in s )
            {
                int idx = B32.IndexOf( c );
                if ( idx < 0 ) throw new FormatException( "bad base32" );
                acc = ( acc << 5 ) | idx;
                bits += 5;
                if ( bits >= 8 )
                {
                    outp.Add( (byte)( ( acc >> ( bits - 8 ) ) & 0xFF ) );
                    bits -= 8;
                    // Stops once maxBytes is reached, so characters past the key are ignored.
                    if ( outp.Count >= maxBytes ) break;
                }
                // Pending bits never exceed 12, so masking to 16 bits keeps them while stopping
                // the int from growing.
                acc &= 0xFFFF;
            }
            return outp.ToArray();
        }

        /// <summary>
        /// Emits one character per 5 bits; a 91-byte key (728 bits) gives 145 full characters plus
        /// one zero-padded tail character, 146 in all, with no '=' padding.
        /// </summary>
        static string B32Encode( byte[] b )
        {
            var sb = new StringBuilder();
            int bits = 0, acc = 0;
            foreach ( byte ch in b )
            {
                acc = ( acc << 8 ) | ch; bits += 8;
                while ( bits >= 5 ) { sb.Append( B32[( acc >> ( bits - 5 ) ) & 0x1F] ); bits -= 5; }
                acc &= 0xFFFF;
            }
            if ( bits > 0 ) sb.Append( B32[( acc << ( 5 - bits ) ) & 0x1F] );
            return sb.ToString();
        }

        /// <summary>raw key blob from anything containing a key, else null.</summary>
        public static byte[] ExtractRaw( string text )
        {
            if ( string.IsNullOrEmpty( text ) ) return null;
            // Compatibility normalisation folds look-alike and full-width forms; after
            // uppercasing, anything not A-Z or 0-9 is removed, so dashes, spaces and line breaks
            // inside a pasted key vanish.
            string t = new string( text.Normalize( NormalizationForm.FormKC ).ToUpperInvariant()
                .Where( c => ( c >= 'A' && c <= 'Z' ) || ( c >= '0' && c <= '9' ) ).ToArray() );
            string prefix = "CWR1";
            int pos = t.IndexOf( prefix, StringComparison.Ordinal );
            while ( pos >= 0 )
            {
                // The digits 0, 1 and 8 are outside the alphabet, so they are mapped to the
                // letters they resemble instead of failing the decode.
                string body = t.Substring( pos + prefix.Length ).Replace( '0', 'O' ).Replace( '1', 'I' ).Replace( '8', 'B' );
                try
                {
                    if ( body.Length >= 48 )
                    {
                        // 48 characters decode the 30-byte head, enough to read the format byte 0
                        // and the name length in byte 26.
                        byte[] head = B32Decode( body.Substring( 0, 48 ), 30 );
                        int plen = head[26];
                        // 27 header bytes plus the name plus a 64-byte signature; a 10-byte name
                        // gives 101 bytes and (808 + 4) / 5 = 162 characters.
                        int rawLen = 27 + plen + 64;
                        int chars = ( rawLen * 8 + 4 ) / 5;
                        // On a bad version, an oversized name or a short body, the loop moves on
                        // to the next "CWR1" in the text.
                        if ( plen <= 40 && head[0] == 1 && body.Length >= chars )
                            return B32Decode( body.Substring( 0, chars ), rawLen );
                    }
                }
                catch { }
                pos = t.IndexOf( prefix, pos + prefix.Length, StringComparison.Ordinal );
            }
            return null;
        }

        public static string FormatKey( byte[] raw )
        {
            string b32 = B32Encode( raw );
            var groups = new List<string>();
            // Splits into groups of six characters for display; ExtractRaw strips the dashes
            // again, so formatted keys read back unchanged.
            for ( int i = 0; i < b32.Length; i += 6 ) groups.Add( b32.Substring( i, Math.Min( 6, b32.Length - i ) ) );
            return "CWR1-" + string.Join( "-", groups );
        }

        // ----- key check ------------------------------------------------------

        public bool CheckKey( string text, out CwrKeyInfo info, out string message, out string canonical )
        {
            info = null; canonical = null;
            byte[] raw = ExtractRaw( text );
            // 91 bytes is the shortest possible key: a 27-byte header with an empty name plus the
            // 64-byte signature.
            if ( raw == null || raw.Length < 91 )
            {
                if ( string.IsNullOrWhiteSpace( text ) ) message = "The licence key box is empty - paste the key (it starts CWR1-).";
                else if ( text.ToUpperInvariant().Contains( "CWR" ) ) message = "The key looks incomplete - copy the whole key, from CWR1- to the end, and paste it again.";
                else message = "No LanreTia licence key found in that text - the key starts CWR1-.";
                return false;
            }
            byte[] payload = raw.Take( raw.Length - 64 ).ToArray();
            // The last 64 bytes are the signature; everything before them is the signed payload.
            byte[] sig = raw.Skip( raw.Length - 64 ).ToArray();
            // Filled in before the signature check, so canonical is still set when verification
            // fails.
            canonical = FormatKey( raw );
            if ( !Ed25519Verify.Verify( _pub, SigContext.Concat( payload ).ToArray(), sig ) )
            { message = "That licence key isn't genuine (signature check failed)."; return false; }
            int plen = payload[26];
            // The declared name length must account for every payload byte after the header.
            if ( payload.Length != 27 + plen )
            { message = "That licence key can't be read (bad length)."; return false; }
            // Both dates are 16-bit big-endian day counts from Epoch, and an expiry of zero means
            // perpetual.
            int issued = ( payload[2] << 8 ) | payload[3];
            int expires = ( payload[4] << 8 ) | payload[5];
            // Bytes 6 to 13 hold the machine fingerprint; bytes 14 to 21 are not read here.
            byte[] mid = payload.Skip( 6 ).Take( 8 ).ToArray();
            info = new CwrKeyInfo
            {
                Product = payload[1],
                Issued = Epoch.AddDays( issued ),
                Expiry = expires != 0 ? Epoch.AddDays( expires ) : (DateTime?)null,
                Machine = mid.All( b => b == 0x00 ) ? null : mid,
                Serial = ( (uint)payload[22] << 24 ) | ( (uint)payload[23] << 16 ) | ( (uint)payload[24] << 8 ) | payload[25],
                Name = Encoding.UTF8.GetString( payload, 27, plen )
            };
            if ( info.Product != Product )
            {
                string pname;
                CwrLicence.Products.TryGetValue( info.Product, out pname );
                message = "That key is for a different LanreTia product (" + ( pname ?? "product " + info.Product ) + "), not " + ProductName + ".";
                return false;
            }
            // Clock seconds become a local calendar date; the comparison is strict, so the key
            // still works on its expiry day itself.
            DateTime today = ( new DateTime( 1970, 1, 1 ) ).AddSeconds( _clock() ).ToLocalTime().Date;
            if ( info.Expiry != null && today > info.Expiry.Value )
            { message = "That licence expired on " + info.Expiry.Value.ToString( "yyyy-MM-dd" ) + "."; return false; }
            // A bound key must match this PC's Mid byte for byte.
            if ( info.Machine != null && !info.Machine.SequenceEqual( Mid ) )
            { message = "That licence key is for a different PC (machine code doesn't match)."; return false; }
            message = "Licensed to " + info.Name + ( info.Perpetual ? "" : " until " + info.Expiry.Value.ToString( "yyyy-MM-dd" ) );
            return true;
        }

        // ----- stored licence -------------------------------------------------

        public bool Activate( string text, out string message )
        {
            CwrKeyInfo info; string canon;
            if ( !CheckKey( text, out info, out message, out canon ) ) return false;
            bool saved = false;
            // Tries every store and succeeds if at least one write worked.
            foreach ( ITextStore st in _lic ) saved |= st.Write( canon );
            if ( !saved ) { message = "The key is valid but couldn't be saved (check folder permissions)."; return false; }
            // Cleared so a status cached before activation is not taken as current.
            Last = null;
            return true;
        }

        public void RemoveKey()
        {
            // Write failures are ignored here, so a store that cannot be written may still hold
            // the old key.
            foreach ( ITextStore st in _lic ) st.Write( "" );
            Last = null;
        }

        public CwrKeyInfo CurrentLicence( out string msg )
        {
            msg = "";
            // The first store holding a valid key wins; if none does, msg keeps the first failure
            // message from a non-empty store.
            foreach ( ITextStore st in _lic )
            {
                string t = st.Read();
                if ( t == null ) continue;
                CwrKeyInfo info; string canon; string m;
                if ( CheckKey( t, out info, out m, out canon ) ) { msg = m; return info; }
                if ( msg.Length == 0 ) msg = m;
            }
            return null;
        }

        // ----- free trial -----------------------------------------------------
        //   record = body | MAC, MAC = HMAC-SHA256(body) hex[0:32], key = SHA256(secret + MID)
        //   body = "v1|start|last|MID", start = wall time of first run on this PC.
        //   Every store holds a copy; the earliest start and latest last-seen across valid copies win.

        string TrialMac( string body )
        {
            byte[] key;
            // Mixing Mid into the HMAC key makes a record copied from another PC fail the MAC
            // check.
            using ( SHA256 sha = SHA256.Create() ) key = sha.ComputeHash( TrialSecret.Concat( Mid ).ToArray() );
            using ( HMACSHA256 mac = new HMACSHA256( key ) )
            {
                byte[] h = mac.ComputeHash( Encoding.UTF8.GetBytes( body ) );
                // Keeps the first 32 lowercase hex characters, i.e. 128 bits of the MAC.
                return BytesToHex( h ).ToLowerInvariant().Substring( 0, 32 );
            }
        }

        string MakeTrial( double start, double last )
        {
            // Times are truncated to whole seconds before signing.
            string body = "v1|" + ( (long)start ) + "|" + ( (long)last ) + "|" + BytesToHex( Mid ).ToLowerInvariant();
            return body + "|" + TrialMac( body );
        }

        bool ReadTrial( string text, out double start, out double last )
        {
            start = last = 0;
            if ( string.IsNullOrEmpty( text ) ) return false;
            string[] parts = text.Trim().Split( '|' );
            if ( parts.Length != 5 ) return false;
            string body = parts[0] + "|" + parts[1] + "|" + parts[2] + "|" + parts[3];
            // Rejects records with a wrong version, another machine's fingerprint, or a MAC that
            // does not match the first four fields.
            if ( parts[0] != "v1" || parts[3] != BytesToHex( Mid ).ToLowerInvariant() || parts[4] != TrialMac( body ) )
                return false;
            return double.TryParse( parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out start )
                && double.TryParse( parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out last );
        }

        CwrStatus Trial()
        {
            double now = _clock();
            List<string> raws = _trial.Select( s => s.Read() ).ToList();
            var copies = new List<double[]>();
            // Kept index-aligned with _trial so the rewrite loop knows which store is missing,
            // invalid or out of date.
            var ledger = new List<double[]>();      // per store: validated OR null
            foreach ( string t in raws )
            {
                double a, b;
                if ( ReadTrial( t, out a, out b ) ) { double[] p = new[] { a, b }; copies.Add( p ); ledger.Add( p ); } else ledger.Add( null );
            }
            // All stores empty means a first run and a trial starting now; text present with no
            // valid copy means tampering.
            if ( copies.Count == 0 && raws.Any( t => t != null ) )
                return new CwrStatus { State = "tampered",
                    Message = "The trial record on this PC was modified or copied from another PC. A licence key is needed." };
            // Earliest start and latest last-seen across valid copies, so restoring an older copy
            // cannot push the start later.
            double start = copies.Count > 0 ? copies.Min( r => r[0] ) : now;
            double lastSeen = copies.Count > 0 ? copies.Max( r => r[1] ) : now;
            // With last-seen at 10,000 and the 900 s tolerance, a clock reading of 9,000 is a
            // rollback but 9,200 passes.
            if ( now < lastSeen - RollbackTolS )
                return new CwrStatus { State = "rollback",
                    Message = "Your PC clock is earlier than when this was last used. Set the correct date and time (Windows Settings > Time)." };
            lastSeen = Math.Max( lastSeen, now );
            string full = MakeTrial( start, lastSeen );
            // A store is rewritten when it is invalid or missing, has a different start, or lags
            // more than 60 s behind, which avoids writing on every call.
            for ( int i = 0; i < _trial.Count; i++ )
                if ( ledger[i] == null || ledger[i][0] != start || ( lastSeen - ledger[i][1] ) > 60 ) _trial[i].Write( full );
            // Trial length is measured from start; with start 0 and now 3600, remaining is 86400 -
            // 3600 = 82800 s.
            double remaining = ( start + TrialHours * 3600.0 ) - now;
            if ( remaining <= 0 )
                return new CwrStatus { State = "expired",
                    Message = "Your " + TrialHours.ToString("0") + "-hour free trial has ended. " + WhatStops };
            return new CwrStatus { State = "trial", RemainingS = remaining,
                Message = "Free trial: " + FmtRemaining( remaining ) + " left" };
        }

        /// <summary>Current licence or trial status; also cached in <see cref="Last"/>.</summary>
        public CwrStatus Status()
        {
            string msg;
            CwrKeyInfo key = CurrentLicence( out msg );
            CwrStatus s;
            if ( key != null ) s = new CwrStatus { State = "licensed", RemainingS = Double.PositiveInfinity, Licence = key, Message = msg };
            else { s = Trial(); if ( msg.Length > 0 && s.State != "trial" ) s.Message = msg + " " + s.Message; }
            Last = s;
            return s;
        }

        public static string FmtRemaining( double s )
        {
            s = Math.Max( 0, s );
            // 5400 s gives "1h 30m"; at 36000 s or more only rounded hours show, so 40000 s gives
            // "11h".
            if ( s >= 3600 ) return s < 36000 ? ( (int)( s / 3600 ) ) + "h " + ( (int)( ( s % 3600 ) / 60 ) ).ToString( "00" ) + "m" : ( (int)Math.Round( s / 3600 ) ) + "h";
            // Below an hour, whole minutes are shown with a floor of one, so 30 s and 0 s both
            // give "1m".
            return Math.Max( 1, (int)( s / 60 ) ) + "m";
        }

        static byte[] HexToBytes( string h )
        {
            // An odd trailing character is dropped; non-hex pairs make Convert.ToByte throw.
            byte[] outp = new byte[h.Length / 2];
            for ( int i = 0; i < outp.Length; i++ ) outp[i] = Convert.ToByte( h.Substring( i * 2, 2 ), 16 );
            return outp;
        }

        /// <summary>
        /// Produces uppercase hex; the trial code lowercases it wherever it compares or stores it.
        /// </summary>
        static string BytesToHex( byte[] b ) { return string.Concat( b.Select( x => x.ToString( "X2" ) ) ); }
    }
}
