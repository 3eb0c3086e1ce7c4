/*
 * Polls every ADB device that has a Target, at most once per 55 seconds, and sends each one a
 * single shell command. The output is split into sections, parsed into one snapshot dictionary and
 * posted to /api/watch/push. CPU percentages are deltas against the previous sample for that
 * device serial, which is kept in _prev, so a device's first tick reports 0 for total and
 * per-process CPU. Dur turns ps time columns into seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ValdeLio
{
    /// <summary>Android-Watch via ADB. Android hat keine GPUs.</summary>
    public static class WatchAndroid
    {
        // EINE Shell-Runde pro Gerät und Tick.
        private const string Cmd =
            "head -3 /proc/meminfo; echo @@; cat /proc/uptime; echo @@; grep '^cpu' /proc/stat; echo @@;" +
            " df -k /data | tail -1; echo @@; dumpsys battery | grep -E '^  (level|status|temperature):'; echo @@;" +
            " ps -A -o PID,PPID,RSS,ELAPSED,TIME,NAME";

        /// <summary>
        /// Keyed by device serial and replaced on every successful parse for that device.
        /// </summary>
        private static readonly Dictionary<string, Prev> _prev = new Dictionary<string, Prev>();
        /// <summary>
        /// MinValue lets the very first Tick run.
        /// </summary>
        private static DateTime _last = DateTime.MinValue;

        private class Prev
        {
            public long Total, Idle;
            public DateTime At;
            /// <summary>
            /// PID mapped to cumulative CPU seconds from the ps TIME column.
            /// </summary>
            public Dictionary<int, double> Cpu = new Dictionary<int, double>();
        }

        public static void Tick()
        {
            if ((DateTime.Now - _last).TotalSeconds < 55) return;
            _last = DateTime.Now;
            foreach (var d in Adb.Devices.Where(x => x.Target != null))
            {
                // A failure on one device is logged and the loop continues with the next device.
                try
                {
                    var f = Take(d);
                    // Null means the shell call failed or its output had too few sections, so
                    // nothing is posted for that device.
                    if (f != null) ApiC.Post("/api/watch/push", f, 10000);
                }
                catch (Exception e) { Adb.Log("watch " + d.Label + ": " + e.Message); }
            }
        }

        private static Dictionary<string, object> Take(ADev d)
        {
            var r = Adb.ShOn(d, Cmd, 20000);
            if (!r.Ok) return null;
            // After CRs are removed, the sections follow the order in Cmd: meminfo, uptime, stat,
            // df, battery and ps.
            var sec = r.Out.Replace("\r", "").Split(new[] { "@@\n" }, StringSplitOptions.None);
            if (sec.Length < 6) return null;
            // meminfo reports kB, which is scaled to bytes; a missing key yields 0.
            Func<string, string, long> kb = (txt, key) => { var m = Regex.Match(txt, key + @":\s+(\d+)"); return m.Success ? long.Parse(m.Groups[1].Value) * 1024 : 0; };
            long memT = kb(sec[0], "MemTotal"), memA = kb(sec[0], "MemAvailable");
            double.TryParse(sec[1].Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var upSec);
            // gesamt-CPU (Delta) + #Kerne
            var cpu = sec[2].Split('\n').Where(l => l.StartsWith("cpu")).ToList();
            // Counts the per-core lines cpu0, cpu1 and so on; the aggregate "cpu" line does not
            // match.
            int cores = Math.Max(1, cpu.Count(l => Regex.IsMatch(l, @"^cpu\d")));
            Func<string, long[]> nums = s => s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(x => { long v; long.TryParse(x, out v); return v; }).ToArray();
            var all = nums((cpu.FirstOrDefault() ?? "cpu 0"));
            long tot = all.Sum();
            // Fields 3 and 4 are idle and iowait in /proc/stat order, and both count as idle.
            long idle = all.Length > 4 ? all[3] + all[4] : 0;
            var p = _prev.TryGetValue(d.Serial, out var pv) ? pv : null;
            var now = new Prev { Total = tot, Idle = idle, At = DateTime.Now };
            // Example: the previous sample had total 1000 and idle 800, and this one has 1400 and
            // 1100, giving 100*(1-300/400)=25.0. A total that did not grow gives 0.
            double cpuTot = p == null || tot <= p.Total ? 0 : Math.Round(100.0 * (1 - (double)(idle - p.Idle) / (tot - p.Total)), 1);
            var dfLine = sec[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            long dTot = 0, dFree = 0;
            // df -k columns are filesystem, size, used and available, in KiB.
            if (dfLine.Length >= 4) { long.TryParse(dfLine[1], out dTot); long.TryParse(dfLine[3], out dFree); dTot *= 1024; dFree *= 1024; }
            Func<string, string> bat = k => Regex.Match(sec[4], k + @":\s+(\S+)").Groups[1].Value;
            // The battery temperature is in tenths of a degree and is divided by 10 in the result.
            double.TryParse(bat("temperature"), out double tempc);

            var list = new List<Dictionary<string, object>>();
            double dt = p == null ? 0 : (DateTime.Now - p.At).TotalSeconds;
            foreach (var line in sec[5].Split('\n').Skip(1))
            {
                // The limit of 6 keeps a NAME containing spaces whole in c[5]; Skip(1) drops the
                // ps header.
                var c = line.Split(new[] { ' ' }, 6, StringSplitOptions.RemoveEmptyEntries);
                // Rows with RSS 0 are left out of both the list and the CPU history.
                if (c.Length < 6 || !int.TryParse(c[0], out int pid) || !int.TryParse(c[1], out int ppid) || !long.TryParse(c[2], out long rss) || rss == 0) continue;
                double dur = Dur(c[4]);
                now.Cpu[pid] = dur;
                double pc = 0;
                // Example: TIME rising from 10 to 40 s over dt=60 s on 4 cores gives
                // 30/60/4*100=12.5. A PID whose time decreased gets 0.
                if (p != null && dt > 1 && p.Cpu.TryGetValue(pid, out var pd) && dur >= pd) pc = Math.Round(100.0 * (dur - pd) / dt / cores, 1);
                list.Add(J.N("pid", pid, "ppid", ppid, "name", c[5].Trim(), "cmd", null, "ws", rss * 1024L, "cpu", pc, "vram", 0L, "ageSec", (long)Dur(c[3])));
            }
            _prev[d.Serial] = now;
            double sumProc = list.Sum(x => (double)x["cpu"]);
            // Takes the top 18 by memory and the top 10 by CPU, deduplicated by PID, so at most 28
            // entries.
            var procs = list.OrderByDescending(x => (long)x["ws"]).Take(18)
                .Concat(list.OrderByDescending(x => (double)x["cpu"]).Take(10)).GroupBy(x => (int)x["pid"]).Select(g => (object)g.First()).ToArray();
            return J.N("v", 1, "id", d.PeerId ?? ("adb-" + d.Serial), "name", d.Name ?? d.Model ?? d.Serial, "os", "android", "model", d.Model,
                "ts", Util.NowMs, "cpu", cpuTot, "cores", cores,
                "ram", J.N("total", memT, "used", memT - memA), "gpus", new object[0],
                "cpuOther", Math.Round(Math.Max(0, cpuTot - sumProc), 1), "cpuProcSum", Math.Round(sumProc, 1),
                "disks", dTot > 0 ? new object[] { J.N("mount", "/data", "label", "storage", "total", dTot, "free", dFree) } : new object[0],
                "uptimeSec", (long)upSec, "battery", J.N("level", bat("level"), "charging", bat("status") == "2" || bat("status") == "5", "tempC", tempc / 10.0),
                "procs", procs, "dups", new object[0], "nproc", list.Count, "via", "adb " + d.Via);
        }

        /// <summary>
        /// Parses [DD-][hh:]mm:ss; for example, "2-03:04:05" gives 172800+10800+240+5=183845. Parts
        /// are reversed so seconds come first, and unparsable parts count as 0.
        /// </summary>
        private static double Dur(string s)
        {
            s = (s ?? "").Trim();
            double d = 0;
            int dash = s.IndexOf('-');
            if (dash > 0) { double.TryParse(s.Substring(0, dash), out d); s = s.Substring(dash + 1); }
            var parts = s.Split(':').Select(x => { double v; double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v; }).Reverse().ToArray();
            return d * 86400 + (parts.Length > 0 ? parts[0] : 0) + (parts.Length > 1 ? parts[1] * 60 : 0) + (parts.Length > 2 ? parts[2] * 3600 : 0);
        }
    }
}
