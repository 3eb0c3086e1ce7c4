using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValdeLio {
public partial class Node {

  // ---- keep this program running -------------------------------------------
  // One per PC, runs in the system account, sees every session's programs.

  // Relaunch anything that went away. One item at a time, quietly, with
  // explicit retries.
  void AliveTick(List<Dictionary<string, object>> rows, DateTime now) {
    var items = AliveFor(Cfg.Id);
    lock (_alive) {
      // The launch records are loaded lazily, once, under the lock. If the file is unreadable, the
      // load starts with an empty set and does not retry on the next tick.
      if (_aliveLaunch == null) {
        _aliveLaunch = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        try {
          if (File.Exists(AliveFile)) {
            foreach (var f in J.Obj(File.ReadAllText(AliveFile)))
              if (f.Value is Dictionary<string, object>) _aliveLaunch[f.Key] = (Dictionary<string, object>)f.Value;
          }
        } catch (Exception ex) { Log.W("keep running: state file: " + ex.Message); }
      }
      // Items taken off the keep-running list lose their in-memory state. Their launch records
      // stay in _aliveLaunch and in the state file.
      foreach (var k in _alive.Keys.Where(k => !items.Any(i => string.Equals(J.S(i, "key"), k, StringComparison.OrdinalIgnoreCase))).ToList()) _alive.Remove(k);

      // TickCount is cast to uint so it keeps counting up after it wraps negative at about 24.8
      // days of uptime. Either the first 3 minutes after Windows boots or the first 3 minutes of
      // this service count as warm-up, and a stopped item is not relaunched during that time.
      bool warm = (uint)Environment.TickCount < 180000 || (now - AliveSvcStart).TotalMinutes < 3;
      foreach (var it in items) {
        string key = J.S(it, "key"); if (key == null) continue;
        AliveSt st; if (!_alive.TryGetValue(key, out st)) _alive[key] = st = new AliveSt();
        var proc = rows.Where(r => string.Equals(J.S(r, "key"), key, StringComparison.OrdinalIgnoreCase))
                       .OrderByDescending(r => Convert.ToInt32(r["sess"] ?? 0) > 0).ThenBy(r => StartMs(r)).FirstOrDefault();
        if (proc != null) {
          if (st.RunSince == DateTime.MinValue) st.RunSince = now;
          if (st.GaveUp || st.Tries > 0) {
            // A running item resets its tries and gave-up flag only after 2 unbroken minutes of
            // running. A program that comes back and dies at once keeps counting toward the limit
            // of 3.
            if ((now - st.RunSince).TotalMinutes >= 2) {
              if (st.GaveUp) PLog("running again", "alive", proc,
                "on the keep-running list - it is running again", "police (keep running)", true);
              st.Tries = 0; st.GaveUp = false;
            }
          }
          st.GoneAt = DateTime.MinValue; st.Pid = Convert.ToInt64(proc["pid"]);
          st.State = "running"; st.Detail = "";
          // The command line is recorded at most once a minute, and only after the process has run
          // for 2 minutes. That way a program that crashes at startup never becomes the launch
          // record.
          if (J.S(proc, "path") != null && (now - st.LaunchAt).TotalSeconds >= 60 && (now - st.RunSince).TotalMinutes >= 2) {
            st.LaunchAt = now;
            string cmd = AliveCmdForTest != null ? AliveCmdForTest((int)proc["pid"]) : WinCollector.FullCmd((int)proc["pid"]);
            string first = Regex.Match(cmd ?? "", "^\\s*(\"[^\"]*\"|\\S+)").Groups[1].Value.Trim('"');
            // If the first token of the command line names neither the exe's file name nor its
            // base name, the process was started through something else, such as a shortcut or a
            // host. That record is skipped and the old one is kept.
            if (!string.IsNullOrEmpty(cmd) && !string.Equals(Path.GetFileName(first), Path.GetFileName(J.S(proc, "path")), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Path.GetFileNameWithoutExtension(first), Path.GetFileNameWithoutExtension(J.S(proc, "path")), StringComparison.OrdinalIgnoreCase)) continue; // a shortcut, not this program
            int sess = Convert.ToInt32(proc["sess"] ?? 0);
            var rec = J.N("path", J.S(proc, "path"), "cmd", cmd, "sess", sess, "user", sess > 0 ? SessionUser(sess) : "", "title", J.S(proc, "title"), "seen", Util.Iso(now));
            Dictionary<string, object> prev; _aliveLaunch.TryGetValue(key, out prev);
            // The record is rewritten only when the path, command, session or user changes. A new
            // "seen" time alone does not mark the file dirty, so the state file is not written
            // every minute.
            if (prev == null || J.S(prev, "path") != J.S(rec, "path") || J.S(prev, "cmd") != J.S(rec, "cmd")
                || J.L(prev, "sess") != J.L(rec, "sess") || J.S(prev, "user") != J.S(rec, "user")) { _aliveLaunch[key] = rec; _aliveDirty = true; }
          }
          continue;
        }
        st.RunSince = DateTime.MinValue; st.Pid = 0;
        if (st.GoneAt == DateTime.MinValue) st.GoneAt = now;
        Dictionary<string, object> li; _aliveLaunch.TryGetValue(key, out li);
        string title = J.S(it, "title") ?? (li != null ? J.S(li, "title") : null) ?? J.S(it, "exe");
        var t = J.N("title", title, "exe", J.S(it, "exe"), "key", key);
        if (J.B(it, "paused")) { st.State = "paused"; st.Detail = "on the list, but paused"; continue; }
        // Without a launch record there is no path or session to restart into. The process must
        // first be seen running under the rules above.
        if (li == null) { st.State = "not seen"; st.Detail = "has not run on this PC for 2 minutes since it was put on the list - start it once, leave it running 2 minutes, and ValdeLio keeps it running"; continue; }
        // Session 0 is the services session, so the item is left to the Service Control Manager.
        if (J.L(li, "sess") == 0) { st.State = "service"; st.Detail = "runs as a Windows service - Windows restarts it, not ValdeLio"; continue; }
        if (st.GaveUp) { st.State = "gave up"; continue; }
        if (warm) { st.State = "waiting"; st.Detail = "Windows or ValdeLio just started - giving it 3 minutes to start by itself"; continue; }
        double downS = (now - st.GoneAt).TotalSeconds;
        if (downS < 30) { st.State = "stopped"; st.Detail = "stopped " + Math.Round(downS) + " s ago - restarting at 30 s"; continue; }
        if (now < st.NextTry) { st.State = "stopped"; st.Detail = "stopped - next try " + st.NextTry.ToString("HH:mm"); continue; }
        if (st.Tries >= 3) {
          st.GaveUp = true; st.State = "gave up"; st.Detail = "restarted 3 times and it keeps stopping - press TRY AGAIN when it is fixed";
          PLog("gave up", "alive", t, "on the keep-running list - restarted " + st.Tries + " times and it keeps stopping", "police (keep running)", false, "not restarted any more until it runs again or you press TRY AGAIN");
          continue;
        }
        // This window is separate from Tries. Six restarts within any hour give up, even if each
        // one ran long enough to reset Tries.
        st.Recent.RemoveAll(x => (now - x).TotalHours >= 1);
        if (st.Recent.Count >= 6) {
          st.GaveUp = true; st.State = "gave up"; st.Detail = "restarted " + st.Recent.Count + " times in the last hour and it keeps stopping - press TRY AGAIN when it is fixed";
          PLog("gave up", "alive", t, "on the keep-running list - restarted " + st.Recent.Count + " times in the last hour and it keeps stopping", "police (keep running)", false, "not restarted any more until you press TRY AGAIN");
          continue;
        }
        string path = J.S(li, "path");
        if (!File.Exists(path)) { st.GaveUp = true; st.State = "gave up"; st.Detail = "its program file is gone: " + path;
          PLog("gave up", "alive", t, "on the keep-running list, but its program file is gone (" + path + ")", "police (keep running)", false, "not restarted - reinstall it, then press TRY AGAIN"); continue; }
        // The recorded user must match whoever is signed in to that session now. This stops the
        // program being relaunched into another person's desktop when the session id is reused. An
        // empty recorded user matches only an empty session.
        string user = J.S(li, "user") ?? ""; string nowUser = SessionUser((int)J.L(li, "sess"));
        if (!string.Equals(user, nowUser, StringComparison.OrdinalIgnoreCase))
          { st.State = "waiting"; st.Detail = "waiting for " + (user.Length > 0 ? user : "the same person") + " to sign in to Windows" ; continue; }
        try {
          int pid = AliveLaunchForTest != null ? AliveLaunchForTest((int)J.L(li, "sess"), path, J.S(li, "cmd")) : LaunchAs((int)J.L(li, "sess"), path, J.S(li, "cmd"), false);
          st.Tries++; st.Restarts++; st.LastRestart = now; st.Recent.Add(now);
          // The wait before the next try is looked up by try count and capped at the last entry of
          // AliveWaitMin. With the 4-entry table, try 5 uses index 3.
          st.NextTry = now.AddMinutes(AliveWaitMin[Math.Min(st.Tries, AliveWaitMin.Length - 1)]);
          st.State = "restarted"; st.Detail = "started again " + now.ToString("HH:mm") + " (try " + st.Tries + " of 3)";
          t["pid"] = pid;
          PLog("restarted", "alive", t, "on the keep-running list - it had stopped " + Math.Round(downS) + " s before", "police (keep running)", true, "started again (new pid " + pid + ", try " + st.Tries + " of 3)");
        } catch (Exception ex) {
          string why = ex.GetBaseException().Message;
          if (why.StartsWith("nobody is signed in")) { st.State = "waiting"; st.Detail = "waiting for someone to sign in to Windows"; continue; }
          // A failed launch still counts as a try, so after three failures the item gives up.
          // "nobody is signed in" is caught above and is not counted, because that launch was
          // never really attempted.
          st.Tries++; st.NextTry = now.AddMinutes(AliveWaitMin[Math.Min(st.Tries, AliveWaitMin.Length - 1)]);
          st.State = "stopped"; st.Detail = "could not start it: " + why;
          PLog("restart failed", "alive", t, "on the keep-running list - it had stopped", "police (keep running)", false, why);
        }
      }
      // The write is atomic, so a crash mid-write never leaves half a JSON file. Dirty stays set
      // on failure, so the next tick tries again.
      if (_aliveDirty) { try { Util.AtomicWrite(AliveFile, J.Str(_aliveLaunch.ToDictionary(kv => kv.Key, kv => (object)kv.Value))); _aliveDirty = false; }
        catch (Exception ex) { Log.W("keep running: save: " + ex.Message); } }
    }
  }

  // Who is signed in on a session, as "DOMAIN\user". "" when the session
  // has nobody on it, which is how a locked or logged-out desktop looks.
  string SessionUser(int sess) {
    if (AliveSessionUserForTest != null) return AliveSessionUserForTest(sess) ?? "";
    IntPtr p; int n; string u = "", d = "";
    try {
      if (WTSQuerySessionInformationW(IntPtr.Zero, sess, 5, out p, out n)) { u = Marshal.PtrToStringUni(p) ?? ""; WTSFreeMemory(p); }
      if (u.Length > 0 && WTSQuerySessionInformationW(IntPtr.Zero, sess, 7, out p, out n)) { d = Marshal.PtrToStringUni(p) ?? ""; WTSFreeMemory(p); }
    } catch { }
    return u.Length == 0 ? "" : (d.Length > 0 ? d + "\\" : "") + u;
  }

  // What the keep-running list shows: the state of every item, on this PC.
  object[] AliveReport() {
    var items = AliveFor(Cfg.Id);
    lock (_alive) return items.Select(it => {
      AliveSt st; _alive.TryGetValue(J.S(it, "key") ?? "", out st);
      Dictionary<string, object> li = null; if (_aliveLaunch != null) _aliveLaunch.TryGetValue(J.S(it, "key") ?? "", out li);
      return (object)J.N("key", J.S(it, "key"), "machine", J.S(it, "machine"),
        "state", (st != null ? st.State : null) ?? "starting", "detail", (st != null ? st.Detail : null) ?? "",
        "pid", st != null ? st.Pid : 0L, "restarts", st != null ? st.Restarts : 0,
        "tries", st != null ? st.Tries : 0,
        "lastRestart", st != null && st.LastRestart != DateTime.MinValue ? Util.Iso(st.LastRestart) : null,
        "known", li != null, "path", li != null ? J.S(li, "path") : null);
    }).ToArray();
  }

  // TRY AGAIN on the keep-running page: the item is no longer "gave up".
  Dictionary<string, object> AliveRetry(string key) {
    lock (_alive) {
      AliveSt st; if (_alive.TryGetValue(key ?? "", out st)) {
        // GoneAt is set 30 s back so the 30-second stop grace is already over. The restart can
        // happen on the next tick instead of waiting again.
        st.GaveUp = false; st.Tries = 0; st.Recent.Clear(); st.NextTry = DateTime.MinValue; st.GoneAt = DateTime.Now.AddSeconds(-30);
      }
    }
    return J.N("ok", true, "msg", "ok");
  }

  static string KCut(string s, int n) { s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length <= n ? s : s.Substring(0, n); }
  static string KState(string s) { return s == "green" || s == "yellow" || s == "red" ? s : "grey"; }

  // The tray posts this: its file ledger, whether auto-relaunch is paused,
  // and the Claude-link watcher.
  public Dictionary<string, object> KeeperPost(Dictionary<string, object> b) {
    // Tray input is capped at 20 files, and each field is cut to a fixed length with line breaks
    // turned into spaces. Unknown states become "grey".
    var files = J.A(b, "files").OfType<Dictionary<string, object>>().Take(20).Select(f => (object)J.N(
      "peer", KCut(J.S(f, "peer"), 40), "state", KState(J.S(f, "state")), "detail", KCut(J.S(f, "detail"), 220), "route", KCut(J.S(f, "route"), 60))).ToArray();
    var claude = J.D(b, "claude");
    _keeperTray = J.N("files", files, "paused", J.B(b, "paused", false),
      "claude", claude == null ? null : J.N("state", KState(J.S(claude, "state")), "detail", KCut(J.S(claude, "detail"), 220), "relaunched", KCut(J.S(claude, "relaunched"), 40)));
    _keeperTrayAt = DateTime.Now;
    return J.N("ok", true);
  }

  // What the local keeper page shows: the tray's own view (if it has posted),
  // plus the hub's own checks for sleep, peer routes, and Claude.
  public Dictionary<string, object> KeeperJ() {
    // An age of -1 means the tray has never posted. KeeperRows treats anything under 0, or 300 s
    // and over, as stale.
    var tray = _keeperTray; long age = tray != null ? (long)(DateTime.Now - _keeperTrayAt).TotalSeconds : -1;
    var local = J.N("ts", Util.Iso(DateTime.Now), "trayAgeSec", tray != null ? age : null);
    if (tray != null) { local["files"] = tray["files"]; local["claudeTray"] = tray["claude"]; local["paused"] = tray["paused"]; }
    foreach (string id in new[] { "claude-link", "sleep", "peers" }) {
      var c = Heal.Checks.FirstOrDefault(x => J.S(x, "id") == id);
      if (c != null) local[id] = J.N("state", J.S(c, "state"), "detail", J.S(c, "detail"));
    }
    return local;
  }

  // Every keeper report this page should show: this PC's own tray, then the
  // keeper block each other PC reports.
  static string KMap(string healState) { return healState == "ok" ? "green" : healState == "warn" ? "yellow" : healState == "bad" ? "red" : "grey"; }
  static string KFlag(string state) { return state == "yellow" || state == "red" ? "! " : ""; }
  static string KSlug(string s) { return new string((s ?? "").ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()); }
  void KeeperRows(Action<string, string, string, Func<Tuple<string, string>>> add) {
    var who = new List<Tuple<string, string, Dictionary<string, object>>> { Tuple.Create(Cfg.Id, Cfg.Name, KeeperJ()) };
    foreach (var p in Pcs.ToList()) who.Add(Tuple.Create(p.Id, p.Name, p.Remote != null ? J.D(p.Remote, "keeper") : null));
    foreach (var w in who) {
      string id = w.Item1, name = w.Item2; var k = w.Item3;
      long age = k != null && k.ContainsKey("trayAgeSec") && k["trayAgeSec"] != null ? J.L(k, "trayAgeSec") : -1;
      // A report is fresh only if the tray posted within the last 5 minutes.
      bool fresh = age >= 0 && age < 300; var files = k == null ? new List<Dictionary<string, object>>() : J.A(k, "files").OfType<Dictionary<string, object>>().ToList();
      if (!fresh || files.Count == 0) {
        string why = k == null ? "no report from " + name + " yet (older ValdeLio, or offline)" : !fresh ? "the ValdeLio tray on " + name + " has not reported for a while (nobody signed in, or the tray is closed)" : "no other PCs to reach yet";
        // No report, or a stale one, shows as yellow. A fresh report with no files means there are
        // no peers yet, which shows as grey.
        string st = k == null || !fresh ? "yellow" : "grey";
        add("keeper-files-" + KSlug(id), "Connection Keeper", KFlag(st) + name + " file access", () => Tuple.Create(st, why));
      } else foreach (var f in files) { string st = KState(J.S(f, "state")); add("keeper-files-" + KSlug(id) + "-" + KSlug(J.S(f, "peer")), "Connection Keeper", KFlag(st) + name + " → " + J.S(f, "peer") + " files", () => Tuple.Create(st, (J.S(f, "route") != null && J.S(f, "route").Length > 0 ? J.S(f, "route") + ": " : "") + J.S(f, "detail"))); }
      var claude = k == null ? null : J.D(k, "claude-link"); var ct = k == null ? null : J.D(k, "claudeTray");
      { string st = claude == null ? "grey" : KMap(J.S(claude, "state")); string det = claude == null ? "not reported yet" : J.S(claude, "detail");
        if (ct != null && !string.IsNullOrEmpty(J.S(ct, "relaunched"))) det += "  (tray relaunched Claude " + J.S(ct, "relaunched") + ")";
        else if (ct != null && st != "green" && !string.IsNullOrEmpty(J.S(ct, "detail"))) det += "  | tray: " + J.S(ct, "detail");
        if (k != null && J.B(k, "paused")) det += "  [auto-relaunch is paused]";
        add("keeper-claude-" + KSlug(id), "Connection Keeper", KFlag(st) + name + " Claude link", () => Tuple.Create(st, det)); }
      { var sl = k == null ? null : J.D(k, "sleep"); string st = sl == null ? "grey" : KMap(J.S(sl, "state")); string det = sl == null ? "not reported yet" : J.S(sl, "detail");
        add("keeper-sleep-" + KSlug(id), "Connection Keeper", KFlag(st) + name + " sleep settings", () => Tuple.Create(st, det)); }
      { var pr = k == null ? null : J.D(k, "peers"); string st = pr == null ? "grey" : KMap(J.S(pr, "state")); string det = pr == null ? "not reported yet" : J.S(pr, "detail");
        add("keeper-routes-" + KSlug(id), "Connection Keeper", KFlag(st) + name + " routes to other PCs", () => Tuple.Create(st, det)); }
    }
  }

  // One round trip, timed. Every address of the route is tried in turn, and
  // the time and the answer come from the same one.
  // Returns round trip ms; -1 and the last error when nothing reached.
  async Task<Tuple<double, string>> TryPath(Peer p, string kind) {
    var route = p.Paths[kind];
    // The relay has no addresses, so a single placeholder entry makes the loop run exactly once.
    var ips = kind == "relay" ? new List<string> { "relay" } : route.Ips.ToList();
    string lastError = "no address";
    foreach (var ip in ips) {
      // The timer restarts for each address, so the time returned covers only the address that
      // answered.
      var t0 = DateTime.Now;
      try {
        var rsp = kind == "relay" ? await Relay.Request(p, "ping", PingBody(p), 6000).ConfigureAwait(false)
                                  : await Direct(ip, p, "ping", PingBody(p), 4000).ConfigureAwait(false);
        LearnFromPing(p, rsp);
        return Tuple.Create((DateTime.Now - t0).TotalMilliseconds, (string)null);
      } catch (Exception ex) { lastError = ex.Message; }
    }
    return Tuple.Create(-1.0, lastError);
  }

  public string MyId { get { return Cfg.Role == "unpaired" ? "unpaired:" + Cfg.InstallId : Cfg.Id; } }
  public System.Threading.CancellationToken Ct { get { return _cts.Token; } }

  public void Start() {
    Cfg = NodeConfig.Load();
    if (Cfg == null) throw new Exception("no config at " + Paths.Config + " - run ValdeLioSvc.exe install");
    Log.W("=== ValdeLio " + Ver.Version + " starting: id=" + Cfg.Id + " name=" + Cfg.Name + " role=" + Cfg.Role);
    Heal = new Healer(this);
    // A hub with no valid system code gets a new one, which is saved before peers and listeners
    // start.
    if (Cfg.IsHub && NormCode(Cfg.SystemCode) == null) {
      Cfg.SystemCode = NewSystemCode(); Cfg.Save();
      Log.W("this main computer's system code: " + ShowCode(Cfg.SystemCode));
    }
    ImportSeed();
    RebuildPeers();
    Addrs = AddrInfo.Scan(Cfg);
    StartTcp();
    StartUdp();
    Relay = new RelayClient(this);
    Task.Run(() => Relay.Loop());
    _api = new Api(this);
    try { _api.Start(); } catch (Exception ex) { Log.W("local API failed to start: " + ex.Message); }
    NetworkChange.NetworkAddressChanged += (s, e) => OnNetChange("address change");
    NetworkChange.NetworkAvailabilityChanged += (s, e) => OnNetChange("availability " + e.IsAvailable);
    Task.Run(() => HealLoop());
    Task.Run(() => ProbeLoop());
    Task.Run(() => BeaconLoop());
    Task.Run(() => WatchLoop());
    Task.Run(() => EnsureInputFirewall());
    if (Cfg.Role == "unpaired") Task.Run(() => PairLoop());
  }

  // A main computer picks up devices and mappings left for it next to the
  // program, once; the seed file is removed afterwards.
  void ImportSeed() {
    string seed = Path.Combine(Paths.AppDir, "seed-devices.json");
    if (!Cfg.IsHub || !File.Exists(seed)) return;
    try {
      var s = J.To<NodeConfig>(File.ReadAllText(seed));
      foreach (var d in s.Devices ?? new List<DeviceRec>()) {
        if (Cfg.Dev(d.Id) == null) {
          d.Added = d.Added ?? Util.Iso(DateTime.Now);
          Cfg.Devices.Add(d);
          Log.W("seed: imported device " + d.Name + " (" + d.Id + ")");
        }
      }
      // Mappings are matched on Letter alone. A seed mapping for a letter that is already used is
      // dropped.
      foreach (var m in s.Mappings ?? new List<MapRec>())
        if (!Cfg.Mappings.Any(x => x.Letter == m.Letter)) Cfg.Mappings.Add(m);
      Cfg.Save();
      // The seed is deleted only after a successful save. If the import fails, the file stays and
      // is tried again on the next start.
      File.Delete(seed);
    } catch (Exception ex) { Log.W("seed import failed: " + ex.Message); }
  }

  public void Stop() {
    Log.W("ValdeLio stopping");
    _cts.Cancel();
    try { if (_tcp != null) _tcp.Stop(); } catch { }
    try { if (_udp != null) _udp.Close(); } catch { }
    try { if (_api != null) _api.Stop(); } catch { }
    if (Relay != null) Relay.Close();
  }

  // Network changes come in bursts; wake the loops at most once per 3 s.
  void OnNetChange(string why) {
    // Bursts of network events are throttled: events within 3 s of the last accepted one are
    // dropped. The semaphore Release is wrapped in try because it can throw once its maximum count
    // is reached.
    if ((DateTime.Now - _lastNetChange).TotalSeconds < 3) return;
    _lastNetChange = DateTime.Now;
    Log.W("network change: " + why);
    try { _netChanged.Release(); } catch { }
  }
}
}
