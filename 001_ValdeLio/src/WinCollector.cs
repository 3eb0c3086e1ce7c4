using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ValdeLio {
    // What the watch board and the police know of this PC: its processes (one row each), disks,
    // memory and uptime, and which crew programs run more than once.
    public static class WinCollector {
        public class DupRule { public string Group; public Regex Name, Cmd; }
        // the crew programs that must run once (the name, and the command line where one is given)
        public static readonly List<DupRule> DupRules = new List<DupRule> {
            new DupRule { Group = "Quinn", Name = new Regex("^Quinn$", RegexOptions.IgnoreCase) },
            new DupRule { Group = "IMAGO face", Name = new Regex("^python", RegexOptions.IgnoreCase), Cmd = new Regex(@"face-router\\gate\.py", RegexOptions.IgnoreCase) },
            new DupRule { Group = "IMAGO courier", Name = new Regex("^python", RegexOptions.IgnoreCase), Cmd = new Regex(@"web_courier\.py", RegexOptions.IgnoreCase) },
            new DupRule { Group = "Minecraft server", Name = new Regex("^bedrock_server$", RegexOptions.IgnoreCase) },
            new DupRule { Group = "VaultMag", Name = new Regex(@"^VaultMag\.Service$", RegexOptions.IgnoreCase) } };

        public static volatile List<Dictionary<string, object>> LastRows;
        static readonly object _lk = new object();
        static Dictionary<int, Tuple<DateTime, TimeSpan>> _cpu = new Dictionary<int, Tuple<DateTime, TimeSpan>>();
        static Dictionary<int, Tuple<int, string>> _wmi = new Dictionary<int, Tuple<int, string>>();

        // parent pid and command line of every process, where Windows tells them
        static void ReadWmi() {
            var d = new Dictionary<int, Tuple<int, string>>();
            try {
                using (var s = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, CommandLine FROM Win32_Process"))
                    foreach (ManagementObject o in s.Get()) d[Convert.ToInt32(o["ProcessId"])] = Tuple.Create(Convert.ToInt32(o["ParentProcessId"]), o["CommandLine"] as string);
            } catch { }
            _wmi = d;
        }

        public static string FullCmd(int pid) { Tuple<int, string> t; return _wmi.TryGetValue(pid, out t) ? t.Item2 : null; }

        public static List<Dictionary<string, object>> Rows() {
            lock (_lk) {
                ReadWmi();
                var now = DateTime.UtcNow; var cpuNow = new Dictionary<int, Tuple<DateTime, TimeSpan>>();
                var rows = new List<Dictionary<string, object>>();
                foreach (var p in Process.GetProcesses()) {
                    try {
                        using (p) {
                            int pid = p.Id;
                            string path = null, title = null, company = null;
                            try { path = p.MainModule.FileName; var vi = FileVersionInfo.GetVersionInfo(path); title = vi.FileDescription; company = vi.CompanyName; } catch { }
                            string exe = path != null ? Path.GetFileName(path) : p.ProcessName + ".exe";
                            double cpu = 0; long startMs = 0, age = 0;
                            try {
                                var tot = p.TotalProcessorTime; cpuNow[pid] = Tuple.Create(now, tot);
                                Tuple<DateTime, TimeSpan> was;
                                if (_cpu.TryGetValue(pid, out was) && now > was.Item1) cpu = 100.0 * (tot - was.Item2).TotalMilliseconds / (now - was.Item1).TotalMilliseconds / Environment.ProcessorCount;
                            } catch { }
                            try { var st = p.StartTime; startMs = Node.UnixMs(st); age = (long)(DateTime.Now - st).TotalSeconds; } catch { }
                            string named = Names.Title(exe);
                            Tuple<int, string> w; _wmi.TryGetValue(pid, out w);
                            if (named == null && string.IsNullOrEmpty(title)) Names.Unknown[exe.ToLowerInvariant()] = path ?? exe;
                            long ws = 0, mem = 0; try { ws = p.WorkingSet64; mem = p.PrivateMemorySize64; } catch { }
                            int sess = 0; try { sess = p.SessionId; } catch { }
                            rows.Add(J.N("pid", pid, "ppid", w != null ? w.Item1 : 0, "name", p.ProcessName, "exe", exe, "path", path,
                                "title", named ?? (string.IsNullOrEmpty(title) ? p.ProcessName : title), "named", named != null, "company", company,
                                "cpu", Math.Round(Math.Max(0, cpu), 1), "ws", ws, "mem", mem > 0 ? mem : ws, "vram", 0L, "ageSec", age, "startMs", startMs,
                                "sess", sess, "cmd", w != null ? w.Item2 : null));
                        }
                    } catch { }
                }
                _cpu = cpuNow;
                LastRows = rows;
                return rows;
            }
        }

        // one snapshot of this PC for the watch board
        public static Dictionary<string, object> Take(string id, string name) {
            var rows = Rows();
            Dictionary<string, object> ram = null;
            try {
                using (var s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in s.Get()) { long t = Convert.ToInt64(o["TotalVisibleMemorySize"]) * 1024; ram = J.N("total", t, "used", t - Convert.ToInt64(o["FreePhysicalMemory"]) * 1024); }
            } catch { }
            var disks = DriveInfo.GetDrives().Where(d => { try { return d.IsReady && d.DriveType == DriveType.Fixed && d.TotalSize > 0; } catch { return false; } })
                .Select(d => (object)J.N("mount", d.Name, "free", d.AvailableFreeSpace, "total", d.TotalSize)).ToArray();
            double cpu = Math.Min(100, rows.Sum(r => (double)r["cpu"]));
            return J.N("v", 1, "id", id, "name", name, "os", "windows", "host", Environment.MachineName, "ts", Util.Iso(DateTime.Now),
                "cpu", Math.Round(cpu, 1), "cpuOther", 0.0, "ram", ram, "gpus", new object[0], "disks", disks, "uptimeSec", (long)((uint)Environment.TickCount / 1000),
                "procs", rows.Cast<object>().ToArray(), "dups", Dups(rows));
        }

        // the crew programs running more than once: group, key (what the command line names) and pids
        public static object[] Dups(List<Dictionary<string, object>> rows) {
            var res = new List<object>();
            foreach (var d in DupRules) {
                var hits = rows.Where(r => d.Name.IsMatch(J.S(r, "name") ?? "") && (d.Cmd == null || d.Cmd.IsMatch(FullCmd((int)r["pid"]) ?? ""))).ToList();
                foreach (var g in hits.GroupBy(r => d.Cmd == null ? "" : d.Cmd.Match(FullCmd((int)r["pid"]) ?? "").Value).Where(g => g.Count() > 1))
                    res.Add(J.N("group", d.Group, "key", g.Key, "pids", g.Select(r => r["pid"]).ToArray()));
            }
            return res.ToArray();
        }

        // pids whose name (and command line, when given) match
        public static List<int> Find(string name, string cmd) {
            var rx = new Regex(name, RegexOptions.IgnoreCase); var cx = cmd == null ? null : new Regex(cmd, RegexOptions.IgnoreCase);
            return (LastRows ?? Rows()).Where(r => rx.IsMatch(J.S(r, "name") ?? "") && (cx == null || cx.IsMatch(FullCmd((int)r["pid"]) ?? ""))).Select(r => (int)r["pid"]).ToList();
        }
    }

    // The owner's own names for programs, shared by the hub with every PC (names.json).
    public static class Names {
        public static readonly Regex Runtime = new Regex(@"^(python\d*|pythonw|node|java|javaw|powershell|pwsh|cmd|wscript|cscript|dotnet|mono)$", RegexOptions.IgnoreCase);
        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Unknown = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        public static long SharedVer;
        static Dictionary<string, object> _names;
        static string NamesFile { get { return Path.Combine(Paths.Data, "names.json"); } }

        public static void Load() {
            if (_names != null) return;
            try { var d = J.Obj(File.ReadAllText(NamesFile)); _names = J.D(d, "names"); SharedVer = J.L(d, "ver"); } catch { }
            if (_names == null) _names = J.N();
        }
        static void Save() { try { Util.AtomicWrite(NamesFile, J.Str(J.N("ver", SharedVer, "names", _names))); } catch (Exception e) { Log.W("names: " + e.Message); } }
        public static string Title(string exe) { Load(); lock (_names) return J.S(_names, (exe ?? "").ToLowerInvariant()); }
        public static Dictionary<string, object> Snapshot() { Load(); lock (_names) return new Dictionary<string, object>(_names); }
        public static void Set(string exe, string name) { Load(); lock (_names) { _names[exe.ToLowerInvariant()] = name; SharedVer = Util.NowMs; } Save(); }
        // the hub's names land only when newer
        public static void Replace(Dictionary<string, object> names, long ver) {
            Load();
            if (names == null || ver <= SharedVer) return;
            lock (_names) { _names = new Dictionary<string, object>(names); SharedVer = ver; }
            Save();
        }
        // the script a runtime runs, from its command line
        public static string Script(string cmd) { var m = Regex.Match(cmd ?? "", @"([\w\-. ]+\.(py|pyw|js|mjs|ps1|jar|vbs|bat|cmd))\b", RegexOptions.IgnoreCase); return m.Success ? m.Groups[1].Value.Trim() : null; }
        // an Android package's title: the owner's name ("1"), else, for the busiest ones, one made from the package
        public static string[] Android(string pkg, bool top) {
            string t = Title(pkg); if (t != null) return new[] { t, "1" };
            if (!top || string.IsNullOrEmpty(pkg)) return null;
            var parts = pkg.Split(':')[0].Split('.').Where(x => x.Length > 0 && x != "com" && x != "android" && x != "google" && x != "org").ToList();
            if (parts.Count == 0) return null;
            return new[] { string.Join(" ", parts.Skip(Math.Max(0, parts.Count - 2)).Select(x => char.ToUpperInvariant(x[0]) + x.Substring(1))), "0" };
        }
    }
}
