using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeLio {
    public partial class Node {
        // ---- peers, addresses, pairing ----
        public readonly ConcurrentDictionary<string, Peer> Peers = new ConcurrentDictionary<string, Peer>();
        public IEnumerable<Peer> Pcs { get { return Peers.Values.Where(p => p.Kind != "phone"); } }
        public AddrInfo Addrs = new AddrInfo();
        public readonly DateTime Started = DateTime.Now;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, DateTime> _nonces = new ConcurrentDictionary<string, DateTime>();
        private readonly SemaphoreSlim _netChanged = new SemaphoreSlim(0, 1);
        private DateTime _lastNetChange = DateTime.MinValue;
        private readonly ConcurrentDictionary<string, string> _beaconHubs = new ConcurrentDictionary<string, string>();
        private string _myPairStatus = "searching";
        private readonly ConcurrentDictionary<string, PendingPair> _pending = new ConcurrentDictionary<string, PendingPair>();
        private readonly ConcurrentDictionary<string, DateTime> _skewSeen = new ConcurrentDictionary<string, DateTime>();
        private DateTime _lastClockFix = DateTime.MinValue;
        private static readonly object _ltLock = new object();

        // ---- keep running ----
        private readonly Dictionary<string, AliveSt> _alive = new Dictionary<string, AliveSt>(StringComparer.OrdinalIgnoreCase);
        // minutes to wait before try 1, 2, 3 and on
        private static readonly int[] AliveWaitMin = { 0, 1, 5, 15 };
        private readonly DateTime AliveSvcStart = DateTime.Now;
        private DateTime _keeperTrayAt = DateTime.MinValue;

        // ---- alerts, watch, jobs ----
        private readonly List<AlertRec> _alerts = new List<AlertRec>();
        private long _alertSeq;
        private readonly Dictionary<string, DateTime> _localAlerted = new Dictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, DateTime> _watchAlerted = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, AppJob> _appJobs = new ConcurrentDictionary<string, AppJob>();
        private readonly ConcurrentDictionary<string, DogJob> _dogJobs = new ConcurrentDictionary<string, DogJob>();
        private DateTime _pcUpdateAt = DateTime.MinValue, _pcLatestAt = DateTime.MinValue;
        private volatile object[] _crew = new object[0];
        private readonly ConcurrentDictionary<string, CrewState> _crewState = new ConcurrentDictionary<string, CrewState>();
        private readonly ConcurrentDictionary<string, List<double[]>> _hist = new ConcurrentDictionary<string, List<double[]>>();
        private readonly ConcurrentDictionary<string, Dictionary<string, object>> _snaps = new ConcurrentDictionary<string, Dictionary<string, object>>();
        private readonly ConcurrentDictionary<string, DateTime> _snapAt = new ConcurrentDictionary<string, DateTime>();

        // ---- police, optimize, auto-clean ----
        private readonly object _pk = new object(), _plk = new object(), _exLk = new object(), _otLk = new object();
        private readonly List<Dictionary<string, object>> _pLog = new List<Dictionary<string, object>>();
        private List<Dictionary<string, object>> _pFind = new List<Dictionary<string, object>>(), _pRows = new List<Dictionary<string, object>>(),
            _pStartupNow = new List<Dictionary<string, object>>();
        private readonly HashSet<string> _pWould = new HashSet<string>();
        private DateTime _pSaved = DateTime.MinValue, _pNextStartup = DateTime.MinValue, _polWantFull = DateTime.MinValue;
        private readonly Dictionary<string, int> _pCand = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), _pDupTicks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, PInfo> _pPar = new Dictionary<int, PInfo>();
        private readonly ConcurrentDictionary<string, Dictionary<string, object>> _polRep = new ConcurrentDictionary<string, Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _exQ = new List<Dictionary<string, object>>(), _deepDone = new List<Dictionary<string, object>>();
        private readonly ConcurrentDictionary<string, Tuple<DateTime, Dictionary<string, object>>> _fullRep = new ConcurrentDictionary<string, Tuple<DateTime, Dictionary<string, object>>>();
        private readonly ConcurrentDictionary<string, OptJob> _optJobs = new ConcurrentDictionary<string, OptJob>();
        private readonly ConcurrentDictionary<string, DateTime> _acSeen = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, bool> _acDone = new ConcurrentDictionary<string, bool>();

        public class CrewState { public string State, Detail, Name; public DateTime Since = DateTime.Now, LastOk = DateTime.MinValue; public int Bad; }

        static string Gb(long b) { return ControlTab.Gb(b); }
        internal static long UnixMs(DateTime t) { return (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }
        static bool TailscaleInstalled { get { return File.Exists(@"C:\Program Files\Tailscale\tailscale.exe"); } }

        // Runs a program and returns what it printed (or why it could not run).
        internal static string Run(string exe, string args) {
            try {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) {
                    var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return "timed out"; }
                    return o.Result + e.Result;
                }
            } catch (Exception ex) { return "could not run " + exe + ": " + ex.Message; }
        }

        // ---- status ----
        string Overall(out string sum) {
            var pcs = Pcs.ToList();
            int bad = Heal.Checks.Count(c => J.S(c, "state") == "bad"), warn = Heal.Checks.Count(c => J.S(c, "state") == "warn");
            int down = pcs.Count(p => p.State() == "red"), weak = pcs.Count(p => p.State() == "yellow");
            sum = Cfg.Role == "unpaired" ? "not part of a ValdeLio system yet" :
                pcs.Count + " PC(s) linked" + (down > 0 ? ", " + down + " unreachable" : "") + (weak > 0 ? ", " + weak + " with a path down" : "")
                + (bad + warn > 0 ? ", " + (bad + warn) + " check(s) need a look" : "");
            return bad > 0 || down > 0 ? "red" : warn > 0 || weak > 0 ? "yellow" : "green";
        }
        // one linked PC as the tray and the keeper read it: its paths, its last ping and its record
        Dictionary<string, object> PeerJ(Peer p) {
            return J.N("id", p.Id, "name", p.Name, "kind", p.Kind, "state", p.State(), "best", p.Best, "bestIp", p.BestDirectIp(), "pathLine", p.PathLine(),
                "up", p.Up, "expected", p.ExpectedCount, "lastOk", p.LastOk == DateTime.MinValue ? null : Util.Iso(p.LastOk), "remote", p.Remote,
                "device", Cfg.IsHub ? DevJ(Cfg.Dev(p.Id)) : null,
                "paths", Peer.Order.ToDictionary(k => k, k => { var ps = p.Paths[k]; return (object)J.N("label", Peer.Label(k), "ok", ps.Ok, "expected", ps.Expected,
                    "standby", ps.Standby, "ip", ps.Ip, "ips", ps.Ips.ToArray(), "rtt", ps.Rtt, "err", ps.Err); }));
        }
        Dictionary<string, object> PhoneJ(Peer p) { return PeerJ(p); }
        static string Hint(string path, string name) {
            switch (path) {
                case "cable": return "check the network cable between this PC and " + name;
                case "lan": return "are this PC and " + name + " on the same router / Wi-Fi?";
                case "ts": return "sign in to Tailscale on both PCs";
                case "hotspot": return name + " must be near enough to join this PC's hotspot";
                case "bt": return "pair the PCs over Bluetooth once";
            }
            return "";
        }

        // The hotspot is the spare path: on while some PC has lost both cable and LAN, off again after.
        async Task PathPolicies() {
            if (!Cfg.IsHub || Cfg.Hotspot == null || !Heal.HotspotCapable) return;
            bool need = Pcs.Any(p => (p.Paths["cable"].Expected || p.Paths["lan"].Expected) && !p.Paths["cable"].Ok && !p.Paths["lan"].Ok);
            if (need == _hotspotActive) return;
            var r = await Heal.Run("fix", need ? "hotspot-on" : "hotspot-off", "path policy").ConfigureAwait(false);
            if (J.B(r, "ok")) _hotspotActive = need;
        }

        // ---- messages between PCs ----
        async Task<Dictionary<string, object>> Dispatch(Peer p, string type, Dictionary<string, object> b, string via) {
            switch (type) {
                case "ping": LearnFromPing(p, b); return PingBody(p);
                case "run":
                    if (J.S(b, "script") != null) return Healer.RunScript(J.S(b, "script"), (int)J.L(b, "timeoutSec", 120));
                    return await Heal.Run(J.S(b, "mode") ?? "fix", J.S(b, "x"), p.Name).ConfigureAwait(false);
                case "watch": return LocalSnapshot();
                case "watch-action": return WatchActionLocal(b, J.S(b, "who") ?? p.Name);
                case "police": return J.S(b, "act") != null ? PoliceLocal(b, J.S(b, "who") ?? p.Name) : PoliceFromHub(b);
                case "alert":
                    string level = J.S(b, "level") ?? "info";
                    Alert(level, p.Name + ": " + J.S(b, "title"), J.S(b, "text"), p.Id, level == "bad", false);
                    return J.N("ok", true);
            }
            return J.N("error", "unknown message " + type);
        }

        // ---- process police helpers ----
        Node Police { get { return this; } }
        static readonly string[] PoliceLists = { "keep", "allow", "allowed", "once", "many", "never", "alive" };
        static readonly Regex NeverStop = new Regex(@"^(System|Idle|Registry|smss|csrss|wininit|winlogon|services|lsass|lsaiso|svchost|dwm|fontdrvhost|sihost|ctfmon|audiodg|spoolsv|MsMpEng|NisSrv|SecurityHealthService|Memory Compression|Secure System|ValdeLio|ValdeLioSvc)$", RegexOptions.IgnoreCase);
        static readonly Regex PoliceWorker = new Regex(@"^(conhost|cmd|powershell|pwsh|python\d*|pythonw|node|java|javaw|wscript|cscript|rundll32|dllhost|WerFault|timeout|git|ssh|curl)$", RegexOptions.IgnoreCase);
        static readonly Regex PoliceProtName = new Regex(@"^(ValdeLio.*|claude|rustdesk|sshd|explorer|Everything|MouseWithoutBorders.*|PowerToys.*|tailscale.*|Qin.*|DogPack.*)$", RegexOptions.IgnoreCase);
        static readonly Regex PoliceProtPath = new Regex(@"\\(ValdeLio|Claude|AnthropicClaude|RustDesk|Tailscale|PowerToys)\\", RegexOptions.IgnoreCase);
        static readonly Regex PoliceProtCmd = new Regex(@"dog[-_ ]?pack|valdelio|claude", RegexOptions.IgnoreCase);
        static readonly string[] OptClasses = { "essential", "important", "optional" };
        static readonly Regex OptEssName = new Regex(@"^(tailscale.*|surfshark.*|endpointprotection|msmpeng|nissrv|securityhealth.*|nv.*|igfx.*|amd.*|atie.*|wudfhost|rtkaud.*|audiodg|mousewithoutborders.*|powertoys.*|rustdesk|sshd|anydesk|teamviewer)$", RegexOptions.IgnoreCase);
        static readonly Regex OptOwnPath = new Regex(@"\\Programing\\", RegexOptions.IgnoreCase);
        static readonly Regex OptUseName = new Regex(@"^(chrome|msedge|firefox|code|devenv|notepad|notepad\+\+|winword|excel|powerpnt|outlook|onenote|spotify|discord|teams|ms-teams|slack|steam|vlc|obs64|windowsterminal|explorer|everything)$", RegexOptions.IgnoreCase);
        static readonly Regex OptHelperName = new Regex(@"(updat|helper|crashpad|crashhandler|reporter|notifier|broker|tray$|agent$)", RegexOptions.IgnoreCase);
        static readonly Dictionary<string, string> OptWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "chrome", "Google Chrome, the web browser" }, { "msedge", "Microsoft Edge, the web browser" }, { "firefox", "Firefox, the web browser" },
            { "explorer", "Windows Explorer - the desktop, taskbar and folders" }, { "code", "Visual Studio Code, a code editor" },
            { "python", "Python, running a script" }, { "pythonw", "Python, running a script without a window" }, { "node", "Node.js, running a script" },
            { "java", "Java, running a program" }, { "powershell", "PowerShell, a command window" }, { "cmd", "a command window" },
            { "svchost", "a Windows service host" }, { "rustdesk", "RustDesk remote desktop" }, { "claude", "the Claude app" } };

        public Dictionary<string, object> HandleLocal(Dictionary<string, object> x, string machine, string who) {
            if (machine == Cfg.Id) return PoliceLocal(x, who);
            Peer p;
            if (!Peers.TryGetValue(machine ?? "", out p)) return J.N("error", "no such PC " + machine);
            var b = new Dictionary<string, object>(x); b["who"] = who;
            return Send(p, "police", b, 60000).GetAwaiter().GetResult();
        }
        // Takes the key off the "from" lists and, with a "to", puts it on that one.
        public void MoveKey(Dictionary<string, object> d, string key, string to, params string[] from) {
            foreach (var l in from) PRemove(d, l, key);
            if (to != null) PAdd(d, to, J.N("key", key, "ts", Util.Iso(DateTime.Now)));
        }
        // Takes the key off the given lists, or off every list.
        public void RemoveKeyEverywhere(Dictionary<string, object> d, string key, params string[] lists) {
            foreach (var l in lists.Length > 0 ? lists : PoliceLists) PRemove(d, l, key);
        }
        static void KeepRunningSet(Dictionary<string, object> d, string key, Dictionary<string, object> it) {
            string m = J.S(it, "machine");
            d["alive"] = J.A(d, "alive").OfType<Dictionary<string, object>>().Where(x => !(string.Equals(J.S(x, "key"), key, StringComparison.OrdinalIgnoreCase)
                && (m == "*" || J.S(x, "machine") == m))).Cast<object>().Concat(new object[] { it }).ToArray();
        }
        static void KeepRunningOff(Dictionary<string, object> d, string key, bool all) {
            d["alive"] = J.A(d, "alive").OfType<Dictionary<string, object>>().Where(x => !(string.Equals(J.S(x, "key"), key, StringComparison.OrdinalIgnoreCase)
                && (all || J.S(x, "machine") != "*"))).Cast<object>().ToArray();
        }
        string AwaySummary(string since) {
            DateTime from; if (!DateTime.TryParse(since, out from)) from = DateTime.Now.AddDays(-1);
            List<Dictionary<string, object>> l;
            lock (_pk) l = _pLog.Where(e => Ts(J.S(e, "ts")) >= from).ToList();
            int let = l.Count(e => J.S(e, "act") == "allowed while away"), stopped = l.Count(e => J.S(e, "act") == "stopped");
            return "While you were away" + (since != null ? " (since " + since.Replace("T", " ") + ")" : "") + ": " + let + " new program(s) ran, " + stopped + " stopped.";
        }
        static readonly string[] RunSubs = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run" };
        // The folder of this PC's LINK share, ending in a backslash; null when it has none.
        static string ShareRoot() {
            try {
                using (var s = new ManagementObjectSearcher("SELECT Path FROM Win32_Share WHERE Name='LINK'"))
                    foreach (ManagementObject o in s.Get()) return Convert.ToString(o["Path"]).TrimEnd('\\') + "\\";
            } catch { }
            return null;
        }
        // Stops a process and every process it started; returns how many stopped.
        static int KillTree(int pid) {
            var rows = WinCollector.LastRows ?? new List<Dictionary<string, object>>();
            int n = 0;
            foreach (var c in rows.Where(r => Convert.ToInt32(r["ppid"]) == pid && (int)r["pid"] != pid).ToList()) n += KillTree((int)c["pid"]);
            try { using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); n++; } } catch { }
            return n;
        }
        // Which of the pids listens on the TCP port (netstat), or null.
        static int? ListeningPid(List<int> pids, string port) {
            foreach (string l in Run("netstat.exe", "-ano -p TCP").Split('\n')) {
                var f = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); int v;
                if (f.Length >= 5 && f[3] == "LISTENING" && f[1].EndsWith(":" + port) && int.TryParse(f[4], out v) && pids.Contains(v)) return v;
            }
            return null;
        }
        // Asks the claude command-line program; null when it gave no answer in time.
        string RunClaude(string prompt, bool web, int minutes) {
            if (ClaudeForTest != null) return ClaudeForTest(prompt, web, minutes);
            try {
                var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("VALDELIO_CLAUDE") ?? "claude", "-p" + (web ? " --allowedTools WebSearch,WebFetch" : ""))
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                using (var p = Process.Start(psi)) {
                    p.StandardInput.Write(prompt); p.StandardInput.Close();
                    var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(minutes * 60000)) { try { p.Kill(); } catch { } return null; }
                    ClaudeProblem = null;
                    return p.ExitCode == 0 ? o.Result : "ERROR: " + (e.Result + o.Result).Trim();
                }
            } catch (System.ComponentModel.Win32Exception) { ClaudeProblem = "web research needs Claude Code on this computer (optional)"; return "ERROR: claude not found"; }
        }
        // The hub files each PC's police report, tells the owner about new programs once, and
        // lets auto-clean look at the leftovers.
        void PoliceStore(Dictionary<string, object> rep) {
            string id = J.S(rep, "id"); if (id == null) return;
            _polRep[id] = rep;
            PolHubLoad();
            bool changed = false;
            foreach (var p in J.A(rep, "pending").OfType<Dictionary<string, object>>()) {
                string aid = J.S(p, "id") ?? id + "|" + J.S(p, "key");
                lock (_polAlerted) { if (!_polAlerted.Add(aid)) continue; }
                changed = true;
                Alert("warn", "POLICE: new program on " + (J.S(rep, "name") ?? id), (J.S(p, "title") ?? J.S(p, "exe")) + " (" + J.S(p, "path") + ") - STOP / ALLOW ONCE / ALWAYS ALLOW / ALWAYS STOP on the main computer", id, false, false);
                ExplainQueue(p, J.S(rep, "name") ?? id, false);
            }
            if (changed) PolHubSave();
            AutoCleanCheck(rep);
        }
        void PoliceHubTick() {
            var own = PoliceReport(false);
            PoliceStore(own);
            ExplainTick();
        }
        // What the tray's police pop-up and the dashboard read: every PC's report, the programs
        // waiting for an answer and the deeper research that came in.
        internal Dictionary<string, object> PoliceBoard(bool full) {
            if (!Cfg.IsHub) return J.N("spoke", true, "report", PoliceReport(full));
            if (full) _polWantFull = DateTime.Now.AddMinutes(2);
            var reps = _polRep.Values.ToList();
            var pend = reps.SelectMany(r => J.A(r, "pending").OfType<Dictionary<string, object>>().Select(p => {
                var x = new Dictionary<string, object>(p); x["machine"] = J.S(p, "machine") ?? J.S(r, "id"); x["machineName"] = J.S(r, "name");
                x["kind"] = "stranger"; x["explain"] = ExplainGet(J.S(p, "key"), J.S(p, "exe")); return (object)x; })).ToArray();
            return J.N("ok", true, "ts", Util.Iso(DateTime.Now), "away", PoliceAway, "machines", reps.Cast<object>().ToArray(), "pending", pend, "researched", DeepList());
        }

        // A watch action on this PC: stop one process, or the extra copies of a duplicate group.
        internal Dictionary<string, object> WatchActionLocal(Dictionary<string, object> b, string who) {
            if (!J.B(b, "confirm")) return J.N("error", "not confirmed");
            var rows = WinCollector.LastRows ?? WinCollector.Rows();
            switch (J.S(b, "action")) {
                case "stop-process": {
                    int pid = (int)J.L(b, "pid");
                    var r = rows.FirstOrDefault(x => (int)x["pid"] == pid) ?? J.N("pid", pid, "name", J.S(b, "name"), "startMs", J.L(b, "startMs"));
                    if ((r.ContainsKey("prot") && (bool)r["prot"]) || SysProtected(r)) return J.N("error", (J.S(r, "title") ?? J.S(r, "name")) + " is protected - not stopped");
                    string res = StopOne(r);
                    bool ok = res.StartsWith("stopped");
                    PLog(ok ? "stopped" : "not stopped", "watch", r, "watch action", who, ok, res, RestartInfo(r));
                    return ok ? J.N("ok", true, "msg", (J.S(r, "title") ?? J.S(b, "name")) + ": " + res) : J.N("error", res);
                }
                case "stop-duplicates": {
                    var d = WinCollector.Dups(rows).OfType<Dictionary<string, object>>().FirstOrDefault(x => J.S(x, "group") == J.S(b, "group") && (J.S(x, "key") ?? "") == (J.S(b, "key") ?? ""));
                    if (d == null) return J.N("ok", true, "msg", "no extra copies any more - nothing to do");
                    var pids = J.A(d, "pids").Select(Convert.ToInt32).ToList();
                    var byPid = rows.ToDictionary(x => (int)x["pid"]);
                    int keep = KeepOf(pids, byPid, null);
                    var res = pids.Where(x => x != keep).Select(x => StopOne(byPid[x])).ToList();
                    return J.N("ok", true, "msg", "kept pid " + keep + "; " + string.Join("; ", res));
                }
            }
            return J.N("error", "unknown action " + J.S(b, "action"));
        }

        // Once a minute on the hub: a PC that went quiet, a full disk or copies of a crew program become alerts.
        void WatchRules() {
            foreach (var kv in _snaps) {
                var s = kv.Value; string name = J.S(s, "name") ?? kv.Key;
                DateTime at; _snapAt.TryGetValue(kv.Key, out at);
                if ((DateTime.Now - at).TotalMinutes >= Cfg.Alerts.DownMinutes && J.S(s, "os") != "android")
                    WatchAlert("quiet:" + kv.Key, Cfg.Alerts.RepeatMinutes, "warn", name + " is not reporting", "No watch data from " + name + " for " + Math.Round((DateTime.Now - at).TotalMinutes) + " min.", kv.Key);
                foreach (var d in J.A(s, "disks").OfType<Dictionary<string, object>>().Where(d => J.L(d, "total") > 0 && J.L(d, "free") * 20 < J.L(d, "total")))
                    WatchAlert("disk:" + kv.Key + ":" + J.S(d, "mount"), Cfg.Alerts.RepeatMinutes, "bad", name + " disk " + J.S(d, "mount") + " almost full", Gb(J.L(d, "free")) + " free of " + Gb(J.L(d, "total")) + ".", kv.Key);
                foreach (var d in J.A(s, "dups").OfType<Dictionary<string, object>>())
                    WatchAlert("dup:" + kv.Key + ":" + J.S(d, "group") + ":" + J.S(d, "key"), Cfg.Alerts.RepeatMinutes, "warn", name + ": " + J.S(d, "group") + " runs " + J.A(d, "pids").Length + " times", "It should run once - STOP DUPLICATES on the Watch board.", kv.Key);
            }
        }

        // The action log of the watch board: what was changed, by whom, and how it went.
        private readonly List<Dictionary<string, object>> _actions = new List<Dictionary<string, object>>();
        void LogAction(string machine, Dictionary<string, object> what, string who, Dictionary<string, object> res) {
            var e = J.N("ts", Util.Iso(DateTime.Now), "machine", MachineName(machine), "action", J.S(what, "action"), "target", J.S(what, "name"),
                "ok", J.B(res, "ok"), "result", J.S(res, "msg") ?? J.S(res, "error"), "who", who);
            lock (_actions) { _actions.Add(e); if (_actions.Count > 50) _actions.RemoveAt(0); }
            Log.W("ACTION " + J.S(what, "action") + " " + J.S(what, "name") + " by " + who + " -> " + J.S(e, "result"));
        }
        // The watch board: every PC's last snapshot, the crew grid and the action log.
        internal Dictionary<string, object> WatchBoard() {
            if (!Cfg.IsHub) Store(LocalSnapshot());
            var ms = _snaps.Values.Select(s => {
                var m = new Dictionary<string, object>(s); DateTime at; _snapAt.TryGetValue(J.S(s, "id") ?? "", out at);
                m["online"] = (DateTime.Now - at).TotalMinutes < 3; m["seenAgo"] = (long)(DateTime.Now - at).TotalSeconds;
                m["procs"] = J.A(s, "procs").OfType<Dictionary<string, object>>().OrderByDescending(x => J.L(x, "ws")).Take(80).Cast<object>().ToArray();
                return (object)m; }).ToArray();
            object[] acts; lock (_actions) acts = _actions.AsEnumerable().Reverse().Cast<object>().ToArray();
            return J.N("ok", true, "ts", Util.Iso(DateTime.Now), "hub", Cfg.IsHub ? Cfg.Name : Cfg.HubName, "machines", ms, "crew", _crew, "actions", acts, "vault", _vault);
        }
    }

    public class PInfo { public long Start; public int Ppid; public bool Known, ParProt; public string ParTitle, ParExe; public DateTime GoneAt = DateTime.MinValue; }

    public class OptJob {
        public string Id, Machine, Name, Who, Level, Now, State = "running";
        public int Total, Done, Stopped, Failed;
        public long PlanMem, Before, After = -1;
        public DateTime At = DateTime.Now;
        public readonly List<string> Lines = new List<string>();
    }

    public class AppJob { public string Id, Peer, PhoneName, Version, State = "queued", Msg; public bool Fallback; public DateTime At = DateTime.Now; }
    public class DogJob { public string Id, Text, Title, Machine, Who, State = "queued", Msg; public DateTime At = DateTime.Now; }

    // The cleaner engine is a separate program that only learns what this engine decided. None is
    // installed with ValdeLio: this stand-in answers that there is none.
    public static class Cleaner {
        public static Task<Dictionary<string, object>> Call(string op, Dictionary<string, object> body) { return Task.FromResult(J.N("ok", false, "error", "no cleaner engine on this PC")); }
    }
}
