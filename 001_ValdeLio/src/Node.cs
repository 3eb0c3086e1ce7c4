using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ValdeLio {
    public partial class Node {
        private volatile bool _fixingClock;
        private readonly object _clockLk = new object();
        private const int AliveMaxPerHour = 6;
        private Dictionary<string, Dictionary<string, object>> _aliveLaunch;
        private bool _aliveDirty;
        internal Func<int, string, string, int> AliveLaunchForTest;
        internal Func<int, string> AliveSessionUserForTest;
        internal Func<int, string> AliveCmdForTest;
        private volatile Dictionary<string, object> _keeperTray;
        private static bool _ltRunning;

        public NodeConfig Cfg;
        public Healer Heal;
        public RelayClient Relay;
        private TcpListener _tcp;
        private UdpClient _udp;
        private Api _api;
        private Dictionary<string, object> _optTags;
        [ThreadStatic] private static HashSet<string> _clsAlive;
        private const string CodeChars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        private string _myCode;
        private string _myHubName;
        private string _myPairVia;
        public Dictionary<string, object> PendingRelayPairReply;
        private bool _hotspotActive;
        private bool _onPhone;
        private Dictionary<string, object> _policy;
        private Dictionary<string, Dictionary<string, object>> _pSeen;
        private Dictionary<string, Dictionary<string, object>> _pPending;
        private Dictionary<string, Dictionary<string, object>> _pStartup;
        private Dictionary<string, Dictionary<string, object>> _pDisabled;
        private bool _pBaselined;
        private bool _pStartupBaselined;
        private bool _pDirty;
        private long _pLogSeq;
        private volatile bool _pScanning;
        private HashSet<int> _pListen;
        private Dictionary<string, Dictionary<string, object>> _explain;
        private int _exCount;
        private HashSet<string> _polAlerted;
        private int _lookCount;
        private volatile bool _looking;
        public string ClaudeProblem;
        internal Func<string, bool, int, string> ClaudeForTest;
        public const int InputPort = InSess.Port;
        public const string ApkDir = "D:\\Programing\\INSTALLS\\ValdeLio-Android";
        private Dictionary<string, object> _pcLatest;
        private Dictionary<string, object> _vault;
        private Dictionary<string, object> _localSnap;
        private HashSet<string> _crewSeen;
        private bool _crewAll;
        public const string VaultLockedNote = "File and backup names and sender details require the VaultMag status endpoint (not installed yet).";

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SYSTEMTIME st);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(IntPtr server, int sess, int infoClass, out IntPtr buf, out int bytes);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr p);
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);
        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [DllImport("userenv.dll")]
        private static extern bool DestroyEnvironmentBlock(IntPtr env);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, int flags, IntPtr env, string cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        private void ClockSkew(Peer p, long skewMs, string via, bool trusted = true) {
            double min = Math.Round(skewMs / 60000d, 1);
            DateTime last;
            // Warnings for one peer are limited to one every 10 minutes so repeated skewed
            // messages do not flood the log or the alerts.
            bool fresh = !_skewSeen.TryGetValue(p.Id, out last) || (DateTime.Now - last).TotalMinutes >= 10;
            if (fresh) {
                _skewSeen[p.Id] = DateTime.Now;
                Log.W("CLOCK: " + p.Name + " is " + Math.Abs(min) + " min " + (skewMs > 0 ? "ahead of" : "behind") + " " + Cfg.Name + " (via " + via + ")");
            }
            if (Cfg.IsHub) {
                if (fresh) Alert("warn", p.Name + "'s clock is " + Math.Abs(Math.Round(min)) + " min off", "ValdeLio can't talk to " + p.Name + " until the clocks agree (messages older than 10 min are refused for safety). ValdeLio 1.14.2+ on " + p.Name + " fixes its clock by itself; older versions: on " + p.Name + " right-click the clock > Adjust date and time > Set time automatically > Sync now.", p.Id, false, false);
                // The hub does not follow peers. It only resyncs its own Windows time, at most
                // once an hour, and never with a peer's value.
                if (!_fixingClock && (DateTime.Now - _lastClockFix).TotalMinutes > 60) Task.Run(() => FixClock(null, "hub check"));
                return;
            }
            // Only a non-hub node repairs its own clock, and only when the skew was measured
            // against its hub; other peers are logged but ignored. The 3-minute gap keeps a burst
            // of skewed messages from starting back-to-back repairs.
            if (p.Id != Cfg.HubId || _fixingClock || (DateTime.Now - _lastClockFix).TotalMinutes < 3) return;
            // skewMs is the hub's time minus ours, so adding it gives the hub's wall clock now.
            // For example, NowMs 1,000,000 and skew +300,000 means the hub reads 1,300,000.
            long hubNowMs = Util.NowMs + skewMs;
            // The UTC moment the hub time was estimated is captured now, so FixClock can move the
            // estimate forward by however long the sync commands take before it uses it.
            DateTime seenAt = DateTime.UtcNow;
            // Untrusted skew readings pass no hub time, so FixClock only tries internet time sync
            // and never forces the clock to the hub's value.
            Task.Run(() => FixClock(trusted ? Tuple.Create(hubNowMs, seenAt) : null, "the hub " + p.Name + " is " + Math.Abs(min) + " min " + (skewMs > 0 ? "ahead" : "behind")));
        }

        private void FixClock(Tuple<long, DateTime> hubTime, string why) {
            // This flag is cleared in finally, so a failed fix never blocks later attempts. It is
            // tested and set under a lock here, so only one fix runs at a time even when several
            // were started before the first one began.
            lock (_clockLk) { if (_fixingClock) return; _fixingClock = true; }
            // This is stamped before the work starts, so the 3-minute and 60-minute gaps in
            // ClockSkew count from the start of the attempt, failed ones included.
            _lastClockFix = DateTime.Now;
            try {
                DateTime before = DateTime.UtcNow;
                string said = Cfg.IsHub ? Run("w32tm.exe", "/resync")
                    : Run("sc.exe", "config w32time start= auto") + Run("net.exe", "start w32time") + Run("w32tm.exe", "/config /manualpeerlist:\"time.windows.com,0x9 pool.ntp.org,0x9\" /syncfromflags:manual /reliable:no /update") + Run("w32tm.exe", "/resync /force");
                if (!Cfg.IsHub) {
                    // A failure here is swallowed so the sync result is still logged and the hub
                    // fallback still runs.
                    try { using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\W32Time\\Parameters")) k.SetValue("Type", "NTP"); } catch { }
                }
                // This includes any jump the resync made, so a figure over 60 s shows the clock
                // itself moved.
                double moved = (DateTime.UtcNow - before).TotalSeconds;
                Log.W("CLOCK fix (" + why + "): Windows time sync " + (said.IndexOf("completed successfully", StringComparison.OrdinalIgnoreCase) >= 0 ? "OK" : "said: " + said.Replace("\r", " ").Replace("\n", " ").Trim()) + (Math.Abs(moved) > 60 ? ", clock moved " + Math.Round(moved / 60d, 1) + " min" : ""));
                if (hubTime != null && !Cfg.IsHub) {
                    // The hub estimate is moved forward by the time since it was taken. If 20 s
                    // went by running w32tm, 20,000 ms is added before comparing with our clock.
                    long hubNow = hubTime.Item1 + (long)(DateTime.UtcNow - hubTime.Item2).TotalMilliseconds;
                    // This is measured after the w32tm resync, so it is the offset that is left
                    // once internet time sync has had its turn.
                    long off = hubNow - Util.NowMs;
                    // Forcing the hub's time only happens when internet sync still leaves the
                    // clock more than 2 minutes (120,000 ms) off, so small differences are not
                    // fought over.
                    if (Math.Abs(off) > 120000) {
                        DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(hubNow);
                        // SetSystemTime takes UTC, which is why t is built with DateTimeKind.Utc
                        // from the Unix epoch.
                        SYSTEMTIME st = new SYSTEMTIME { Year = (ushort)t.Year, Month = (ushort)t.Month, Day = (ushort)t.Day, Hour = (ushort)t.Hour, Minute = (ushort)t.Minute, Second = (ushort)t.Second, Ms = (ushort)t.Millisecond };
                        bool ok = SetSystemTime(ref st);
                        Log.W("CLOCK: internet time did not fix it (" + Math.Round(off / 60000d, 1) + " min off) - set to the hub's time: " + (ok ? "OK" : "failed, error " + Marshal.GetLastWin32Error()));
                    }
                }
                if (!Cfg.IsHub) {
                    // Messages older than 10 minutes are refused, so the relay connection is
                    // rebuilt after the clock moves.
                    Relay.Reconnect();
                    Alert("info", "Clock fixed on " + Cfg.Name, "It was off from the hub (" + why + "); Windows time sync is on now.", Cfg.Id, false, true);
                }
            } catch (Exception e) {
                Log.W("CLOCK fix failed: " + e.GetBaseException().Message);
            } finally {
                _fixingClock = false;
            }
        }

        public Dictionary<string, object> DogPackQueue(Dictionary<string, object> b, string who) {
            if (!Cfg.IsHub) return J.N("error", "only the main computer sends work to The Dog Pack");
            string title = (J.S(b, "title") ?? "").Trim();
            if (title.Length == 0) return J.N("error", "no problem given");
            string machine = J.S(b, "machine");
            string machineName = J.S(b, "machineName") ?? MachineLabel(machine);
            // The dedupe key is machine plus title. A job with the same key that is still queued
            // or being sent is not queued a second time.
            string key = machine + "|" + title;
            if (_dogJobs.Values.Any(j => j.Machine + "|" + j.Title == key && (j.State == "queued" || j.State == "sending")))
                return J.N("ok", true, "msg", "Already on its way to The Dog Pack.");
            string text = "[From ValdeLio on " + Cfg.Name + " - sent by " + who + "]\nProblem" + (machineName != null ? " on " + machineName : "") + ": " + StripTag(title) + "\n" + J.S(b, "text") + "\n" + Usage(machine)
                + "\nPlease find out why this is happening and fix it, then tell me in plain words what it was and what you did."
                + (machine != null && machine != Cfg.Id ? "\n" + machineName + " is linked to this computer by ValdeLio (local API http://127.0.0.1:47780, token in C:\\ProgramData\\ValdeLio\\api.token, header X-ValdeLio-Token)." : "")
                + "\nAsk me before deleting files, uninstalling programs or restarting a computer.";
            DogJob job = new DogJob { Id = Guid.NewGuid().ToString("N").Substring(0, 10), Text = text, Title = title, Machine = machine ?? "", Who = who };
            _dogJobs[job.Id] = job;
            // Jobs older than 6 hours are dropped on each new request, whatever their state. This
            // is the only pruning shown.
            foreach (DogJob old in _dogJobs.Values.Where(j => (DateTime.Now - j.At).TotalHours > 6).ToList()) {
                DogJob gone;
                _dogJobs.TryRemove(old.Id, out gone);
            }
            Log.W("dogpack: queued " + job.Id + " from " + who + ": " + title);
            return J.N("ok", true, "id", job.Id, "msg", "Sent to The Dog Pack on " + Cfg.Name + ". Its Dispatch hands it to a worker.");
        }

        private static string StripTag(string t) {
            // Removes the "WATCH: " prefix, 7 characters long, so it is not repeated in job text
            // or alert titles.
            return t.StartsWith("WATCH: ") ? t.Substring(7) : t;
        }

        private string MachineLabel(string id) {
            if (id == null) return null;
            if (id == Cfg.Id) return Cfg.Name;
            Peer p;
            // Unknown ids fall back to the raw id, so callers always get some label for a non-null
            // id.
            return Peers.TryGetValue(id, out p) ? p.Name : id;
        }

        private string Usage(string mid) {
            Dictionary<string, object> snap;
            // Returns an empty string when there is no snapshot or no processes, so the job text
            // just leaves the usage block out.
            if (mid == null || !_snaps.TryGetValue(mid, out snap)) return "";
            var procs = J.A(snap, "procs").OfType<Dictionary<string, object>>().ToList();
            if (procs.Count == 0) return "";
            Func<Dictionary<string, object>, string> nm = p => (J.S(p, "title") ?? J.S(p, "name")) + (J.S(p, "exe") != null ? " [" + J.S(p, "exe") + ", pid " + J.L(p, "pid") + "]" : " [pid " + J.L(p, "pid") + "]");
            var ram = J.D(snap, "ram");
            // RAM percent is shown only when total is above zero, which avoids dividing by zero.
            // For example, used 6 GB of total 16 GB shows 38%.
            string now = "\nRight now: CPU " + Math.Round(Dbl(snap, "cpu")) + "%" + (ram != null && J.L(ram, "total") > 0 ? ", RAM " + Math.Round(100d * J.L(ram, "used") / J.L(ram, "total")) + "% of " + Gb(J.L(ram, "total")) : "");
            var topCpu = procs.OrderByDescending(p => Dbl(p, "cpu")).Take(5).Select(p => "  " + nm(p) + " " + Math.Round(Dbl(p, "cpu")) + "% CPU");
            // Memory is ranked by the larger of "ws" and "mem", since either one may be the bigger
            // or the only figure reported.
            var topRam = procs.OrderByDescending(p => Math.Max(J.L(p, "ws"), J.L(p, "mem"))).Take(5).Select(p => "  " + nm(p) + " " + Gb(Math.Max(J.L(p, "ws"), J.L(p, "mem"))));
            var disks = J.A(snap, "disks").OfType<Dictionary<string, object>>().Where(d => J.L(d, "total") > 0).Select(d => J.S(d, "mount") + " " + Gb(J.L(d, "free")) + " free of " + Gb(J.L(d, "total")));
            return now + "\nTop CPU:\n" + string.Join("\n", topCpu) + "\nTop RAM:\n" + string.Join("\n", topRam) + (disks.Any() ? "\nDisks: " + string.Join(", ", disks) : "") + "\n";
        }

        public object[] PendingDogJobs() {
            // Only queued jobs under 30 minutes old are handed out, oldest first. Marking them
            // "sending" means the next poll does not return them again.
            var jobs = _dogJobs.Values.Where(j => j.State == "queued" && (DateTime.Now - j.At).TotalMinutes < 30).OrderBy(j => j.At).ToList();
            foreach (DogJob j in jobs) j.State = "sending";
            return jobs.Select(j => (object)J.N("id", j.Id, "text", j.Text, "title", j.Title)).ToArray();
        }

        public Dictionary<string, object> DogJobState(Dictionary<string, object> b) {
            DogJob job;
            // An unknown or missing id gets an error. A missing state is taken to mean "done".
            if (!_dogJobs.TryGetValue(J.S(b, "id") ?? "", out job)) return J.N("error", "no such job");
            job.State = J.S(b, "state") ?? "done";
            job.Msg = J.S(b, "msg");
            string label = job.Machine.Length > 0 ? MachineLabel(job.Machine) : null;
            if (job.State == "done")
                Alert("info", "WATCH: sent to The Dog Pack", StripTag(job.Title) + (label != null ? " (" + label + ")" : "") + " - " + (job.Msg ?? "Dispatch has it"), job.Machine.Length > 0 ? job.Machine : Cfg.Id, false, false);
            else if (job.State == "failed")
                Alert("warn", "WATCH: couldn't reach The Dog Pack", StripTag(job.Title) + " - " + (job.Msg ?? "failed"), Cfg.Id, false, false);
            return J.N("ok", true);
        }

        public Dictionary<string, object> WatchProcs(string mid, string sort) {
            Dictionary<string, object> snap;
            if (mid == null || !_snaps.TryGetValue(mid, out snap)) return J.N("error", "no data for " + (mid ?? "?") + " yet");
            var procs = J.A(snap, "procs").OfType<Dictionary<string, object>>().ToList();
            IOrderedEnumerable<Dictionary<string, object>> ordered = sort == "ram"
                ? procs.OrderByDescending(p => Math.Max(J.L(p, "ws"), J.L(p, "mem")))
                : procs.OrderByDescending(p => Dbl(p, "cpu")).ThenByDescending(p => J.L(p, "ws"));
            var rows = ordered.Select(p => (object)J.N("pid", J.L(p, "pid"), "name", J.S(p, "name"), "title", J.S(p, "title") ?? J.S(p, "name"), "exe", J.S(p, "exe"), "cpu", Math.Round(Dbl(p, "cpu"), 1), "ws", J.L(p, "ws"), "mem", J.L(p, "mem"), "vram", J.L(p, "vram"), "ageSec", p.ContainsKey("ageSec") ? p["ageSec"] : null, "named", p.ContainsKey("named") ? p["named"] : null)).ToList();
            double other = Dbl(snap, "cpuOther");
            // CPU that cannot be tied to a listed process is shown as a synthetic first row when
            // it reaches 1%. It is left out of the RAM view because it has no memory figure.
            if (sort != "ram" && other >= 1)
                rows.Insert(0, J.N("pid", 0, "name", "(short-lived processes + kernel)", "title", "Short-lived programs + system kernel", "cpu", Math.Round(other, 1), "ws", 0L, "synthetic", true));
            var ram = J.D(snap, "ram");
            return J.N("ok", true, "id", mid, "name", J.S(snap, "name"), "count", procs.Count, "ramTotal", ram == null ? 0L : J.L(ram, "total"), "procs", rows.ToArray());
        }

        private static string AliveFile { get { return Path.Combine(Paths.Data, "keepalive-state.json"); } }

        private List<Dictionary<string, object>> AliveFor(string machine) {
            // Entries with machine "*" apply to every machine. Machine names are matched without
            // regard to case.
            return PList("alive").Where(x => J.S(x,"machine")=="*" || string.Equals(J.S(x,"machine"),machine,StringComparison.OrdinalIgnoreCase)).ToList(); }

        private HashSet<string> AliveKeys(string machine) {
            // Entries without a key are skipped. Keys compare without regard to case, matching how
            // machines are matched.
            return new HashSet<string>(AliveFor(machine).Select(x => J.S(x,"key")).Where(k => k != null), StringComparer.OrdinalIgnoreCase);
        }
    }
}
