using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace LanreTia.Threshold.Core
{
    public class BestLapStore
    {
        public readonly string Folder;
        public string LastError;

        public BestLapStore(string folder) { Folder = folder; }

        /// <summary>Filename-safe token: letters, digits, '-' and '_' survive, everything else becomes '_'.</summary>
        public static string Safe(string s)
        {
            // Null, empty and whitespace names all map to "unknown".
            if (string.IsNullOrWhiteSpace(s)) return "unknown";
            StringBuilder sb = new StringBuilder();
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            string u = sb.ToString();
            // Capped at 60 characters. Distinct names can share a token, such as "a b" and "a_b".
            return u.Length > 60 ? u.Substring(0, 60) : u;
        }

        public string PathFor(string car, string track) { return Path.Combine(Folder, Safe(car) + "__" + Safe(track) + ".json"); }

        /// <summary>null if no file for that pair (first run at a track is not an error).</summary>
        public BestLapFile Load(string car, string track)
        {
            try
            {
                string p = PathFor(car, track);
                if (!File.Exists(p)) return null;
                // Read or parse failures also return null, with LastError set.
                return JsonConvert.DeserializeObject<BestLapFile>(File.ReadAllText(p));
            }
            catch (Exception e) { LastError = e.Message; return null; }
        }

        /// <summary>Write to <c>*.json.tmp</c> then swap — a crash mid-write must never corrupt the best lap.</summary>
        public bool Save(BestLapFile f)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string path = PathFor(f.Car, f.Track);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(f));
                // File.Move throws if the destination exists, so an old file is replaced in one step.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }

        public bool Delete(string car, string track)
        {
            // A missing file still counts as success.
            try { string p = PathFor(car, track); if (File.Exists(p)) File.Delete(p); return true; }
            catch (Exception e) { LastError = e.Message; return false; }
        }
    }
}
