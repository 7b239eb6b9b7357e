// Host example: does the host's part for the plugins and no more. It creates the plugin classes,
// calls Init, then DataUpdate 60 times a second with one frame of a recording per call (or, given a
// number of seconds instead, frames with no game running), prints every attached property as
// "name = value", sorted by name, and calls End.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace SimHubHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SimHubHost.exe <recording.jsonl[.gz]> | <seconds with no game>");
                return 2;
            }
            var pm = new PluginManager();
            var plugins = new List<IDataPlugin> { new LanreTia.SimHubTiming.DrabetiaTiming(), new LanreTia.SimHubThreshold.ThresholdCoach() };
            foreach (var p in plugins) { p.PluginManager = pm; p.Init(pm); }

            var frames = double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
                ? Enumerable.Range(0, (int)(seconds * 60)).Select(_ => new GameData())
                : Recording(args[0]);
            var clock = Stopwatch.StartNew();
            long n = 0;
            foreach (var frame in frames)
            {
                var data = frame;
                foreach (var p in plugins) p.DataUpdate(pm, ref data);
                double wait = ++n / 60.0 - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            // Printed before End, which stops the Timing plugin's demo and clears its view.
            foreach (var name in pm.PropertyNames.OrderBy(x => x, StringComparer.Ordinal))
                Console.WriteLine(name + " = " + Convert.ToString(pm.GetPropertyValue(name), CultureInfo.InvariantCulture));
            foreach (var p in plugins) p.End(pm);
            return 0;
        }

        /// <summary>One GameData a line. A line without SessionData keeps the previous one's object.</summary>
        public static IEnumerable<GameData> Recording(string path)
        {
            IRacingSessionData session = null;
            Stream s = File.OpenRead(path);
            if (path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) s = new GZipStream(s, CompressionMode.Decompress);
            using (var reader = new StreamReader(s))
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    if (line.Trim().Length == 0) continue;
                    var data = JsonConvert.DeserializeObject<GameData>(line);
                    var raw = data.NewData?.Raw;
                    if (raw != null)
                    {
                        if (raw.SessionData == null) raw.SessionData = session;
                        else session = raw.SessionData;
                    }
                    yield return data;
                }
        }
    }
}
