/*
 * Lets a PC that belongs to no system either join one by its code or become the main computer of a
 * new one, and serves phones the update status, the app build in chunks and the update commands.
 * App installs are queued as AppJob entries in _appJobs; the adb worker reads them through
 * PendingAppJobs and reports back through AppJobState. WatchLoop runs every 15 s: it refreshes the
 * local snapshot, and on the hub it stores it, pulls linked PCs every 30 s into _snaps through
 * Store, adds one history row per fresh PC each minute and saves the history every 10 minutes.
 * History later averages those rows into time buckets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValdeLio {
  public partial class Node {
    // this PC is part of no system (first start, or it left one): ValdeLio
    // runs but answers "Unpaired". action "join" = this PC asks the main
    // computer of a system (by its code) to pair; action "main" = this PC
    // becomes the main computer of a fresh system with a fresh code.
    public Dictionary<string, object> SystemChoice(Dictionary<string, object> b) {
      // Only the role "unpaired" may choose; the error says whether this PC is a main computer or
      // linked to one.
      if (Cfg.Role != "unpaired")
        return J.N("error", "this PC is already part of a ValdeLio system (" + (Cfg.IsHub ? "main computer, code " + ShowCode(Cfg.SystemCode) : "linked to " + Cfg.HubName) + ")");
      string act = J.S(b, "action");
      if (act == "join") {
        // NormCode gives null for anything that is not a valid code; the normalized form is
        // stored, and ShowCode only formats it for display.
        string code = NormCode(J.S(b, "code"));
        if (code == null)
          return J.N("error", "That is not a system code. It has 8 letters/numbers, e.g. ABCD-2345 - see ValdeLio on your main computer: DEVICES > ADD DEVICE.");
        Cfg.SystemCode = code;        // the daemon pairs with the system's main computer that carries it
        Cfg.Save();
        // Only the code and the pairing status change here; the role stays "unpaired" in this
        // method.
        _myPairStatus = "searching";
        Log.W("system code set to " + ShowCode(code) + " - asking that main computer to pair");
        return J.N("ok", true, "msg", "This PC now asks the main computer of system " + ShowCode(code) + " to link it. Approve it there (the 6-digit codes must match).");
      }
      if (act == "main") {
        Cfg.Role = "hub";
        // Example: a machine named "Office PC_2" gets the id "office-pc-2": lower case, each run
        // of other characters becomes one hyphen, and hyphens at either end are trimmed.
        Cfg.Id = Regex.Replace(Environment.MachineName.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        Cfg.Name = Environment.MachineName;
        // An existing hub token is kept; a new 32-character one is minted only when none is set.
        Cfg.RelayHubToken = Cfg.RelayHubToken ?? Crypto.Token(32);
        Cfg.SystemCode = NewSystemCode();   // the system: this computer + its phones/tablets
        Cfg.Alerts.MailTo = null;            // joined PCs' addresses live on their own computer
        Cfg.HubId = null; Cfg.HubName = null; Cfg.HubKey = null;     // the old system's data stays on your PCs/phones - relinking them with that system's code restores it
        Cfg.RelayToken = null;               // re-mint: a relay never sees this new system's code
        Cfg.Save();
        Log.W("this PC is now the MAIN computer of a new ValdeLio system " + ShowCode(Cfg.SystemCode) + " - restarting ValdeLio");
        // restart on our own terms - the same re-pair task the uninstall uses,
        // so an elevated call can never hang in the UAC consent prompt
        Run("schtasks.exe", "/create /tn ValdeLioRestart /ru SYSTEM /rl HIGHEST /sc once /st 23:59 /f /tr \"cmd.exe /c net stop ValdeLio & net start ValdeLio & schtasks /delete /tn ValdeLioRestart /f\"");
        // Scheduled tasks by default start only on AC power, so without these settings the restart
        // could be skipped on a laptop running on battery.
        Run(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
          "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Set-ScheduledTask -TaskName ValdeLioRestart -Settings (New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries)\"");
        Run("schtasks.exe", "/run /tn ValdeLioRestart");
        // The reply is built before the restart runs, so the caller gets the new code even though
        // the service goes down moments later.
        return J.N("ok", true, "code", ShowCode(Cfg.SystemCode), "msg", "This PC is now your MAIN computer. Your system code is " + ShowCode(Cfg.SystemCode) + " - type it on each of your other PCs and phones to add them. ValdeLio restarts now (a few seconds).");
      }
      return J.N("error", "unknown action");
    }

    #region updates + app-update - ValdeLio upgrades itself and everything under its control

    /// <summary>
    /// Reads the build metadata from apk.json and adds the apk's size and path; any read or parse
    /// failure, or a missing apk, gives null, which every caller treats as no published build.
    /// </summary>
    public static Dictionary<string, object> ApkInfo() {
      try {
        var i = J.Obj(File.ReadAllText(Path.Combine(ApkDir, "apk.json")));
        var p = Path.Combine(ApkDir, "ValdeLio-Android.apk");
        if (!File.Exists(p)) return null;
        i["size"] = new FileInfo(p).Length; i["path"] = p;
        return i;
      } catch { return null; }
    }

    // everything an operator needs on an MSP tool: which version is the build,
    // what every machine runs, and whether an app-update / pc-update is still in flight
    Dictionary<string, object> UpdatesJ(Peer phone) {
      // The latest PC version is cached for 10 minutes and fetched again whenever it is still
      // null.
      if ((DateTime.Now - _pcLatestAt).TotalMinutes > 10 || _pcLatest == null) { _pcLatest = CheckUpdate(); _pcLatestAt = DateTime.Now; }
      var app = ApkInfo();
      // The newest job of this phone; with no phone, only jobs whose Peer is null match.
      var job = _appJobs.Values.Where(j => j.Peer == (phone == null ? null : phone.Id))
                   .OrderByDescending(j => j.At).FirstOrDefault();
      // The hub always comes first with its own build version; linked PCs follow sorted by name,
      // with a null version when they have reported no state and online when a Best route exists.
      var pcs = new List<object> { J.N("id", Cfg.Id, "name", Cfg.Name, "version", Ver.Version, "hub", true) };
      pcs.AddRange(Pcs.OrderBy(p => p.Name).Select(p => (object)J.N("id", p.Id, "name", p.Name, "version", p.Remote == null ? null : J.S(p.Remote, "version"),
                                          "online", p.Best != null)));
      return J.N("ok", true,
        "app", app == null ? null : (object)J.N("version", J.S(app, "versionName"), "code", J.L(app, "versionCode", 0), "size", J.L(app, "size", 0)),
        "pcLatest", _pcLatest == null ? null : J.S(_pcLatest, "latest"), "pcNotes", _pcLatest == null ? null : J.S(_pcLatest, "notes"),
        "pcs", pcs.ToArray(),
        "job", job == null ? null : (object)J.N("id", job.Id, "state", job.State, "msg", job.Msg, "version", job.Version,
                                           "fallback", job.Fallback, "at", Util.Iso(job.At)));
    }

    // updates via relay-forwarded phone connections: every command reaches the
    // hub as (phone, op, ...) - "updates" and "app-apk" always, the rest need op+confirm
    async Task<Dictionary<string, object>> UpdatesOp(Peer phone, Dictionary<string, object> b) {
      // "updates" and "app-apk" are read-only and need no confirm.
      var op = J.S(b, "op"); var who = "phone " + phone.Name;
      if (op == "updates") return UpdatesJ(phone);
      if (op == "app-apk") {         // a phone pulls the build byte-range by byte-range
        var app = ApkInfo(); if (app == null) return J.N("error", "no published app build on " + Cfg.Name);
        // The chunk length defaults to 512 KiB and is capped at 1 MiB; with no offset and no len a
        // phone gets the first 524,288 bytes.
        long off = J.L(b, "offset", 0); int len = (int)Math.Min(J.L(b, "len", 512 * 1024), 1024 * 1024);
        using (var fs = new FileStream(J.S(app, "path"), FileMode.Open, FileAccess.Read, FileShare.Read)) {
          // An offset past the end is clamped to the file length, which gives an empty chunk with
          // eof true.
          if (off > fs.Length) off = fs.Length;
          fs.Position = off;
          // Example: a 1,300,000-byte apk read from offset 1,048,576 with len 524,288 gets a
          // buffer of 251,424 bytes, the rest of the file.
          var buf = new byte[(int)Math.Min(len, fs.Length - off)];
          // Read may return fewer bytes than asked, so it loops until the buffer is full or the
          // stream ends.
          int r = 0; while (r < buf.Length) { var n = fs.Read(buf, r, buf.Length - r); if (n <= 0) break; r += n; }
          // The sha256 comes from apk.json and is sent with each chunk, so the phone can check the
          // whole file once it has assembled it.
          return J.N("ok", true, "size", fs.Length, "offset", off, "data", Convert.ToBase64String(buf, 0, r),
                     "eof", off + r >= fs.Length, "sha256", J.S(app, "sha256"));
        }
      }
      // Every op from here on changes something and is refused without confirm.
      if (!J.B(b, "confirm")) return J.N("error", "not confirmed - every update needs a confirm tap");
      if (op == "app-update") {
        var app = ApkInfo(); if (app == null) return J.N("error", "no published app build on " + Cfg.Name);
        var job = new AppJob { Id = Crypto.Token(6), Peer = phone.Id, PhoneName = phone.Name, Version = J.S(app, "versionName") };
        // Older queued jobs of this phone are dropped so at most one waits in the queue; jobs
        // already past "queued" stay.
        foreach (var old in _appJobs.Values.Where(j => j.Peer == phone.Id && j.State == "queued").ToList()) {
          AppJob rm; _appJobs.TryRemove(old.Id, out rm);
        }
        _appJobs[job.Id] = job;
        var rOk = J.N("ok", true, "msg", "queued: " + Cfg.Name + " installs " + job.Version + " on " + phone.Name + " over adb", "job", job.Id);
        LogAction(Cfg.Id, J.N("action", "app-update", "name", "ValdeLio app " + job.Version + " -> " + phone.Name), who, rOk);
        return rOk;
      }
      if (op == "pc-update") {              // every PC that is behind, then this one
        // A second request within 3 minutes of the last start gets an ok message instead of
        // starting the updates again.
        if ((DateTime.Now - _pcUpdateAt).TotalMinutes < 3) return J.N("ok", true, "msg", "already updating (started " + _pcUpdateAt.ToString("HH:mm:ss") + ") - watching the versions");
        _pcUpdateAt = DateTime.Now;
        // CheckUpdate gives the latest version and whether this hub itself is behind ("newer").
        var pc = CheckUpdate(); var latest = J.S(pc, "latest");
        // Only PCs that reported a version older than the latest are updated; PCs with no reported
        // state are left out.
        var behind = Pcs.Where(p => p.Remote != null && J.S(p.Remote, "version") != null && Newer(latest, J.S(p.Remote, "version"))).ToList();
        var parts = behind.Select(p => p.Name + " " + J.S(p.Remote, "version") + " -> " + latest).ToList();
        if (J.B(pc, "newer")) parts.Add(Cfg.Name + " " + Ver.Version + " -> " + latest + " (last; the hub restarts)");
        // With nothing to do the timestamp is reset, so the 3-minute guard does not block the next
        // request.
        if (parts.Count == 0) { _pcUpdateAt = DateTime.MinValue; return J.N("ok", true, "msg", "every PC is already on " + latest); }
        // Runs in the background: the reply below returns the plan at once, and the results reach
        // the action log.
        Task.Run(async () => {
          var res = new List<string>();
          // PCs are updated one after another; a failure is recorded for that PC and the loop goes
          // on.
          foreach (var p in behind) {
            // The message is the reply's msg, else its error, else "update started".
            try { var r = await Update(p.Id).ConfigureAwait(false); res.Add(p.Name + ": " + (J.S(r, "msg") ?? J.S(r, "error") ?? "update started")); }
            catch (Exception e) { res.Add(p.Name + ": " + e.GetBaseException().Message); }
          }
          if (J.B(pc, "newer")) res.Add(Cfg.Name + ": updating itself now");
          LogAction(Cfg.Id, J.N("action", "pc-update", "name", "ValdeLio on PCs -> " + latest), who, J.N("ok", true, "msg", string.Join("; ", res)));
          // The hub updates itself last, since its restart would end this task. The 5 s wait lets
          // the log line above be written first.
          // A failure of its own update is logged as an action of its own.
          if (J.B(pc, "newer")) { await Task.Delay(5000).ConfigureAwait(false); try { await Update("self").ConfigureAwait(false); } catch (Exception e) { LogAction(Cfg.Id, J.N("action", "pc-update", "name", "ValdeLio on " + Cfg.Name + " -> " + latest), who, J.N("error", e.GetBaseException().Message)); } }   // last: the hub restarts itself too
        });
        return J.N("ok", true, "msg", "started: " + string.Join(", ", parts));
      }
      return J.N("error", "unknown op " + op);
    }

    // queue an app install on a phone - the hub's adb worker pushes + installs it
    public Dictionary<string, object> QueueAppUpdate(string peerId, string who, bool confirm) {
      if (!confirm) return J.N("error", "not confirmed");
      // The id must name a known peer of kind "phone"; a null id is looked up as an empty string
      // and fails.
      Peer p; if (!Peers.TryGetValue(peerId ?? "", out p) || p.Kind != "phone") return J.N("error", "no such phone/tablet " + peerId);
      var app = ApkInfo(); if (app == null) return J.N("error", "no published app build");
      var job = new AppJob { Id = Crypto.Token(6), Peer = p.Id, PhoneName = p.Name, Version = J.S(app, "versionName") };
      _appJobs[job.Id] = job;
      var rOk = J.N("ok", true, "msg", "queued: install " + job.Version + " on " + p.Name + " over adb", "job", job.Id);
      LogAction(Cfg.Id, J.N("action", "app-update", "name", "ValdeLio app " + job.Version + " -> " + p.Name), who, rOk);
      return rOk;
    }

    /// <summary>
    /// Lets a caller poll a job by id for its state, message and fallback flag.
    /// </summary>
    public Dictionary<string, object> AppJobJ(string id) {
      AppJob j; if (!_appJobs.TryGetValue(id ?? "", out j)) return J.N("error", "no such job");
      return J.N("ok", true, "state", j.State, "msg", j.Msg, "fallback", j.Fallback);
    }

    // the hub's adb worker (GET, LocalSystem):
    public object[] PendingAppJobs() {
      // Only queued jobs younger than 30 minutes are offered; older ones stay in the dictionary
      // but are never handed out.
      return _appJobs.Values.Where(j => j.State == "queued" && (DateTime.Now - j.At).TotalMinutes < 30)
        .Select(j => (object)J.N("id", j.Id, "peer", j.Peer, "phone", j.PhoneName, "version", j.Version,
                                 "apk", Path.Combine(ApkDir, "ValdeLio-Android.apk"))).ToArray();
    }
    public Dictionary<string, object> AppJobState(Dictionary<string, object> b) {
      AppJob j; var id = J.S(b, "id");
      if (!_appJobs.TryGetValue(id ?? "", out j)) return J.N("error", "no such job");
      // A missing state keeps the old one, while msg and fallback are overwritten on every report,
      // even when absent.
      var st = J.S(b, "state"); j.State = st ?? j.State; j.Msg = J.S(b, "msg"); j.Fallback = J.B(b, "fallback");
      // Each report with state "done" or "failed" writes an action log entry, and ok is true only
      // for "done".
      if (j.State == "done" || j.State == "failed")
        LogAction(Cfg.Id, J.N("action", "app-install", "name", "ValdeLio app " + j.Version + " on " + j.PhoneName), "the main computer adb", J.N("ok", j.State == "done", "msg", j.Msg));
      return J.N("ok", true);
    }

    #endregion

    #region watch history - 24h of system pulses only this PC can see

    static string HistFile { get { return Path.Combine(Paths.Data, "watch-history.json"); } }

    public Dictionary<string, object> LocalSnapshot() {
      // Takes a snapshot on first use if WatchLoop has not run yet; after that it returns the copy
      // the loop refreshes every 15 s.
      return _localSnap ?? (_localSnap = WinCollector.Take(Cfg.Id ?? Environment.MachineName.ToLower(), Cfg.Name ?? Environment.MachineName));
    }

    async Task WatchLoop() {
      await Task.Delay(8000).ConfigureAwait(false);
      // Only the hub keeps history, so only it loads the saved file.
      if (Cfg.IsHub) LoadHist();
      // MinValue makes the first pass pull, refresh crew and vault and take a history row at once;
      // the first save waits 10 minutes.
      DateTime nextPull = DateTime.MinValue, nextCrew = DateTime.MinValue, nextMin = DateTime.MinValue, nextSave = DateTime.Now.AddMinutes(10),
               nextVault = DateTime.MinValue;  // the control PC's own drives + the repos under them, every 2 min
      while (!Ct.IsCancellationRequested) {
        try {
          _localSnap = WinCollector.Take(Cfg.Id ?? Environment.MachineName.ToLower(), Cfg.Name ?? Environment.MachineName);   // 15 s-fresh local stats
          // Each police tick has its own catch so that a failure there does not skip the rest of
          // the pass.
          try { PoliceTick(); } catch (Exception e) { Log.W("police tick: " + e.GetBaseException().Message); }
          if (Cfg.IsHub) {
            Store(_localSnap);
            try { PoliceHubTick(); } catch (Exception e) { Log.W("police hub tick: " + e.GetBaseException().Message); }
            if (DateTime.Now >= nextPull) {                 // pull every linked PC, parallel, best-effort
              nextPull = DateTime.Now.AddSeconds(30);
              // pp is a per-iteration copy for the lambdas; the pulls are not awaited, so a slow
              // PC never delays the loop.
              foreach (var p in Pcs.ToList()) { var pp = p; Task.Run(() => Pull(pp)); Task.Run(() => PolicePull(pp)); }
            }
            if (DateTime.Now >= nextCrew) { nextCrew = DateTime.Now.AddSeconds(30); var c = await Task.Run(() => Crew()).ConfigureAwait(false); _crew = c; }
            if (DateTime.Now >= nextVault) { nextVault = DateTime.Now.AddMinutes(2); var vsnap = await Task.Run(() => VaultStatus()).ConfigureAwait(false); _vault = vsnap; }   // never block the 30 s crew refresh
            // HistTick relies on this 60 s cadence: one row per minute is what makes 1440 rows
            // equal 24 h.
            if (DateTime.Now >= nextMin) { nextMin = DateTime.Now.AddSeconds(60); HistTick(); WatchRules(); }
            if (DateTime.Now >= nextSave) { nextSave = DateTime.Now.AddMinutes(10); SaveHist(); }
          }
        } catch (Exception e) { Log.W("watch loop: " + e.Message); }
        // Cancelling Ct ends the delay with an exception, which is swallowed so the while
        // condition ends the loop.
        try { await Task.Delay(15000, Ct).ConfigureAwait(false); } catch { }
      }
      // One final save on shutdown keeps up to 10 minutes of rows that would otherwise be lost.
      if (Cfg.IsHub) SaveHist();
    }

    async Task Pull(Peer p) {            // get another of our PCs' state - one request, 20 s timeout
      try {
        var s = await Send(p, "watch", J.N(), 20000).ConfigureAwait(false);
        // Replies with an error or without procs are dropped; id and name are set from our peer
        // record so the snapshot is stored under that peer's id.
        if (J.S(s, "error") == null && s.ContainsKey("procs")) { s["id"] = p.Id; s["name"] = p.Name; Store(s); }
      } catch { }
    }

    public void Store(Dictionary<string, object> s) {
      // Snapshots without an id are ignored.
      var id = J.S(s, "id"); if (string.IsNullOrEmpty(id)) return;
      if (J.S(s, "os") == "android") {          // human titles: com.example.app -> 'Example App'
        var procs = J.A(s, "procs").OfType<Dictionary<string, object>>().ToList();
        // The set holds the top 12 processes by cpu plus the top 12 by memory (the larger of ws
        // and mem); membership is passed to Names.Android.
        var dup = new HashSet<object>(procs.OrderByDescending(p => Dbl(p, "cpu")).Take(12)
                    .Concat(procs.OrderByDescending(p => Math.Max(J.L(p, "ws", 0), J.L(p, "mem", 0))).Take(12)));
        foreach (var p in procs) {
          if (string.IsNullOrEmpty(J.S(p, "title"))) {
            var tr = Names.Android(J.S(p, "name"), dup.Contains(p));
            // Names.Android gives the title first and a "1" flag second; a null result leaves the
            // process untitled.
            if (tr != null) { p["title"] = tr[0]; p["named"] = tr[1] == "1"; }
          }
        }
      }
      // The newest snapshot replaces the previous one for that id; its time is what HistTick
      // checks for staleness.
      _snaps[id] = s; _snapAt[id] = DateTime.Now;
    }

    public Dictionary<string, object> PushSnapshot(Dictionary<string, object> s) {   // pushed by the relay for a linked remote PC
      // Only snapshots with v equal to 1 and a non-empty id are accepted.
      if (J.L(s, "v", 0) != 1 || string.IsNullOrEmpty(J.S(s, "id"))) return J.N("error", "not a v1 watch snapshot");
      Store(s); return J.N("ok", true);
    }

    void HistTick() {
      // Rows are keyed by whole minutes from Util.NowMs.
      var min = Util.NowMs / 60000;
      foreach (var kv in _snaps) {
        DateTime at; if (!_snapAt.TryGetValue(kv.Key, out at)) continue;
        if ((DateTime.Now - at).TotalMinutes > 3) continue;          // stale PCs make no lines
        var s = kv.Value;
        var ram = J.D(s, "ram"); var g = J.A(s, "gpus").OfType<Dictionary<string, object>>().FirstOrDefault();
        // RAM is 0 when there is no total; example: used 8,000 of 16,000 gives 50.0.
        double ramPct = ram == null || J.L(ram, "total", 0) == 0 ? 0 : 100.0 * J.L(ram, "used", 0) / J.L(ram, "total", 0);
        // Only the first GPU is used; -1 marks no GPU or no memory total.
        double gmem = g == null || J.L(g, "memTotal", 0) == 0 ? -1 : 100.0 * J.L(g, "memUsed", 0) / J.L(g, "memTotal", 0);
        double gu = g == null ? -1 : Dbl(g, "util");
        var ds = J.A(s, "disks").OfType<Dictionary<string, object>>().Where(d => J.L(d, "total", 0) > 0).ToList();
        // Example: C at 20% free and D at 5% free gives 5.0; -1 means no disk reported a size.
        double dfree = ds.Count == 0 ? -1 : ds.Min(d => 100.0 * J.L(d, "free", 0) / J.L(d, "total", 0));   // tightest drive - a full disk halts a busy system
        var v = _hist.GetOrAdd(kv.Key, _ => new List<double[]>());
        lock (v) {
          // Row layout: minute, cpu, ram %, gpu memory %, gpu util, lowest free disk %; gpu util
          // is stored unrounded.
          v.Add(new[] { min, Math.Round(Dbl(s, "cpu"), 1), Math.Round(ramPct, 1), Math.Round(gmem, 1), gu, Math.Round(dfree, 1) });
          while (v.Count > 1440) v.RemoveAt(0);                      // 24 h at 1/min
        }
      }
    }

    static double Dbl(Dictionary<string, object> d, string k) { object v; return d == null || !d.TryGetValue(k, out v) || v == null ? 0 : Convert.ToDouble(v); }

    void SaveHist() {
      try {
        // Each list is copied under its lock, so HistTick can add rows while the file is written.
        Util.AtomicWrite(HistFile, J.Str(_hist.ToDictionary(kv => kv.Key, kv => { lock (kv.Value) return (object)kv.Value.Select(x => (object)x.Cast<object>().ToArray()).ToArray(); })));
      } catch (Exception e) { Log.W("watch: save history: " + e.Message); }
    }
    void LoadHist() {
      try {
        if (!File.Exists(HistFile)) return;
        // Rows older than 1440 minutes are dropped on load.
        var cutoff = Util.NowMs / 60000 - 1440;
        foreach (var kv in J.Obj(File.ReadAllText(HistFile))) {
          // Entries that are not arrays are skipped, and each value is converted to double.
          var pts = (kv.Value as object[] ?? new object[0]).OfType<object[]>().Select(a => a.Select(Convert.ToDouble).ToArray())
                    .Where(a => a.Length >= 6 && a[0] >= cutoff).ToList();   // only full 6-value rows of the last 24 h
          // A loaded list replaces any list already held for that PC.
          _hist[kv.Key] = pts;
        }
      } catch (Exception e) { Log.W("watch: load history: " + e.Message); }
    }

    // averaged buckets; step 1 = every sample
    public object[] History(string id, int step) {
      // An unknown id gives an empty history.
      List<double[]> pts; if (!_hist.TryGetValue(id, out pts)) return new object[0];
      // The copy is taken under the lock so grouping never sees a list that HistTick is changing.
      List<double[]> snap; lock (pts) { snap = pts.ToList(); }
      step = Math.Max(1, step);   // a <=0 ?step= would divide by zero and 500 the whole request
      // Example with step 5: minutes 100 to 104 all fall into key 20 and come out as one row at
      // minute 100; the other fields are averaged, while free disk takes the minimum, the tightest
      // moment; -1 markers are averaged like any other value.
      return snap.GroupBy(x => (long)x[0] / step).Select(g => (object)new object[] {
        g.Key * step, Math.Round(g.Average(x => x[1]), 1), Math.Round(g.Average(x => x[2]), 1),
        Math.Round(g.Average(x => x[3]), 1), Math.Round(g.Average(x => x[4]), 1), Math.Round(g.Min(x => x[5]), 1) }).ToArray();
    }
    #endregion
    #region crew - who of this org's people are on a watched PC, and when that PC was last awake

    string CrewSeenFile { get { return Path.Combine(Paths.Data, "watch-seen.json"); } }
    /// <summary>
    /// Reads the "all" flag and the seen list; with no file, "all" is true when any device with a
    /// parseable Added time was added before a fixed cutoff, and that choice is saved at once. Any
    /// error leaves an empty seen set.
    /// </summary>
    void LoadCrewSeen() {
      _crewSeen = new HashSet<string>();
      try {
        if (File.Exists(CrewSeenFile)) {
          var o = J.Obj(File.ReadAllText(CrewSeenFile)); _crewAll = J.B(o, "all");
          foreach (var x in J.A(o, "seen")) _crewSeen.Add(x.ToString());
        } else {
          DateTime t;
          _crewAll = (Cfg.Devices ?? new List<DeviceRec>()).Any(d => DateTime.TryParse(d.Added, out t) && t < new DateTime(2026, 10, 24));
          SaveCrewSeen();
        }
      } catch { }
    }
    /// <summary>
    /// Write errors are ignored, so the seen list then lives only in memory.
    /// </summary>
    void SaveCrewSeen() { try { File.WriteAllText(CrewSeenFile, J.Str(J.N("all", _crewAll, "seen", _crewSeen.ToArray()))); } catch { } }
    #endregion
  }
}
