/*
 * Builds a status grid of local services, apps, peers and locks, and also assembles a vault totals
 * record and throttled watch alerts. Crew probes each entry by HTTP, TCP, process count, service
 * state or a file read, and maps the result to a colour and a detail string. A shared row helper
 * turns probe exceptions into red and hides outside rows until they have once been green. It also
 * keeps per-id CrewState (colour, since, last ok, red streak) in _crewState across calls.
 * VaultStatus's receiver check upgrades its record only when the endpoint answers ok, and
 * WatchAlert spaces repeat alerts per key through _watchAlerted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace ValdeLio {
public partial class Node {
 // Board site/tool crew: one row per local service, app or peer, with its
 // state, detail and since-when. A row that is not ours (valdelio-*, keeper-*)
 // only joins the grid once it has been seen green, unless the roster is "all".
 private object[] Crew() {
  var crewRows = new List<object>();
  // The seen set is loaded only on the first call; later calls reuse the copy in memory.
  if (_crewSeen == null) {
   LoadCrewSeen();
  }
  // Catching here means one failing probe gives its own red row instead of aborting the whole
  // grid.
  Action<string, string, string, Func<Tuple<string, string>>> row = delegate (string id, string group, string name, Func<Tuple<string, string>> probe) {
   Tuple<string, string> r;
   try { r = probe(); } catch (Exception ex) { r = Tuple.Create("red", ex.GetBaseException().Message); }
   bool isMine = id.StartsWith("valdelio-") || id.StartsWith("keeper-");
   // An unseen outside row that is not green is dropped entirely. Its first green adds it to the
   // seen set and saves the set at once, so from then on it stays on the grid even when red.
   if (!isMine && !_crewAll && !_crewSeen.Contains(id)) {
    if (r.Item1 != "green") { return; }
    _crewSeen.Add(id); SaveCrewSeen();
   }
   var st = _crewState.GetOrAdd(id, delegate(string _) { return new CrewState(); });
   // Since moves only on a colour change: over green, green, red it holds the time of the red
   // call.
   if (r.Item1 != st.State) { st.Since = DateTime.Now; }
   st.State = r.Item1; st.Detail = r.Item2;
   if (r.Item1 == "green") { st.LastOk = DateTime.Now; }
   if (id.StartsWith("keeper-")) { st.Name = name; }
   // Bad counts consecutive red results; any yellow, green or grey resets it to 0.
   st.Bad = (r.Item1 == "red") ? st.Bad + 1 : 0;
   crewRows.Add(J.N("id", id, "group", group, "name", name, "state", st.State,
     "detail", st.Detail, "since", Util.Iso(st.Since),
     "lastOk", st.LastOk == DateTime.MinValue ? null : Util.Iso(st.LastOk)));
  };
  // One copy is normal and gives null (no note); 0 gives "not running" and 3 gives "3 copies
  // running!".
  Func<int, string> one = delegate (int n) {
   return (n == 1) ? null : (n == 0 ? "not running" : n + " copies running!");
  };
  // An HTTP service on localhost: alive when it answers (with the expected text,
  // if any), and more than one copy of its launching process earns yellow with a note.
  Func<string, string, string, string, Tuple<string, string>> svc = delegate (string url, string expect, string procName, string procCmd) {
   Tuple<bool, string> a = Http(url, 5000);
   // With no process name the count is taken as 1, so no copy note is ever added.
   int copies = (procName == null) ? 1 : WinCollector.Find(procName, procCmd).Count;
   // Healthy needs an answer and, if given, the expected text; 2 copies turns it yellow with "ok -
   // 2 copies running!".
   if (a.Item1 && (expect == null || a.Item2.Contains(expect))) {
    return Tuple.Create((copies > 1) ? "yellow" : "green", "ok" + ((copies > 1) ? " - " + one(copies) : ""));
   }
   // If it answered with the wrong text, the detail is "unexpected answer: " plus up to 60
   // characters, otherwise the error itself. A copy note follows whenever the count is not 1, e.g.
   // "HTTP 500 (not running)".
   return Tuple.Create("red", ((a.Item1) ? "unexpected answer: " + Trim(a.Item2, 60) : a.Item2) + (((procName != null) && (copies != 1)) ? " (" + one(copies) + ")" : ""));
  };
  // Quinn's computer.
  row("quinn-router", "Quinn's House", "face-router :11440", delegate () { return svc("http://127.0.0.1:11440/health", "ok", "^python", "face-router\\\\router\\.py"); });
  row("quinn-gate", "Quinn's House", "gate :12443", delegate () {
   bool up = Tcp("127.0.0.1", 12443, 3000);
   int copies = WinCollector.Find("^python", "face-router\\\\gate\\.py").Count;
   return Tuple.Create(up ? ((copies > 1) ? "yellow" : "green") : "red", up ? "listening" + ((copies > 1) ? " - " + one(copies) : "") : "nothing listening on 12443");
  });
  row("quinn-tts", "Quinn's House", "TTS :8880", delegate () { return svc("http://127.0.0.1:8880/health", "\"ok\"", "^python", "tts_server\\.py"); });
  row("quinn-llama", "Quinn's House", "llama :11435", delegate () { return svc("http://127.0.0.1:11435/health", "ok", "^llama-server$", "--port\\s+11435"); });
  row("quinn-vtuber", "Quinn's House", "VTuber :12393", delegate () { return svc("http://127.0.0.1:12393/", null, "^python", "run_server\\.py"); });
  // A closed app is yellow, not red, since it is not always expected to be open.
  row("qin-app", "Quinn's House", "Qin app", delegate () {
   int copies = WinCollector.Find("^Quinn$", null).Count;
   return (copies == 0) ? Tuple.Create("yellow", "not open (Quinn.exe / :4760)") : Tuple.Create((copies > 1) ? "yellow" : "green", (copies > 1) ? one(copies) : "open");
  });
  // IMAGO and its face/courier sites.
  if (_crewAll || _crewSeen.Contains("imago-face") || _crewSeen.Contains("imago-site")) { // the site row only where the IMAGO rows are already on the grid
   row("imago-site", "IMAGO", "site /plan/health", delegate () {
    Tuple<bool, string> a = Http("https://imago.ixnedex.com/plan/health", 10000);
    // The body must begin with "ok"; any other answer is red with up to 80 characters of it.
    if (!a.Item1 || !a.Item2.StartsWith("ok")) { return Tuple.Create("red", Trim(a.Item2, 80)); }
    return Tuple.Create("green", Trim(a.Item2, 70));
   });
  }
  row("imago-face", "IMAGO", "face worker :8097", delegate () { return svc("http://127.0.0.1:8097/faces/health", "face-ok", "^python", "imago_faces\\.webserver"); });
  row("imago-courier", "IMAGO", "web courier", delegate () {
   int copies = WinCollector.Find("^python", "web_courier\\.py").Count;
   string log = "C:\\ProgramData\\VaultMag Sender Web\\sender.log";
   // A missing log counts as 9999 minutes old, so a running courier without a log shows yellow.
   double logAge = File.Exists(log) ? (DateTime.Now - File.GetLastWriteTime(log)).TotalMinutes : 9999.0;
   if (copies == 0) { return Tuple.Create("red", "not running"); }
   return Tuple.Create((copies > 1 || logAge > 15) ? "yellow" : "green", ((copies > 1) ? one(copies) + ", " : "") + "log written " + Ago(logAge));
  });
  // Nightshift and the vault receiver.
  row("nightshift", "Nightshift", "pipeline", Nightshift);
  // Both checks run first, but only the service state decides red; the hub ping only picks yellow
  // or green.
  row("vaultmag", "VaultMag", "receiver service", delegate () {
   string state = SvcState("VaultMagReceiver");
   Tuple<bool, string> hub = Http("http://127.0.0.1:20140/nightshift/ping", 4000);
   if (state != "Running") { return Tuple.Create("red", "service " + (state ?? "not installed")); }
   return Tuple.Create(hub.Item1 ? "green" : "yellow", "service running" + (hub.Item1 ? ", hub answers" : ", hub :20140 not answering"));
  });
  // ValdeLio itself: this hub and every peer.
  row("valdelio-mcg", "ValdeLio", Cfg.Name, delegate () { return Tuple.Create("green", "hub v" + Ver.Version); });
  // The peer collection is copied with ToList before the loop, so the loop walks a snapshot.
  foreach (Peer p in Pcs.ToList()) {
   row("valdelio-" + p.Id, "ValdeLio", p.Name, delegate () {
    // No best path means red, with the down time or "?" when it was never recorded.
    if (p.Best == null) { return Tuple.Create("red", "unreachable since " + ((p.DownSince == DateTime.MinValue) ? "?" : p.DownSince.ToString("MM-dd HH:mm"))); }
    // Green needs every expected path up; 1 of 2 paths gives yellow "v?, 1/2 paths" when no remote
    // version is known.
    return Tuple.Create((p.Up >= p.ExpectedCount) ? "green" : "yellow", "v" + (((p.Remote != null) ? J.S(p.Remote, "version", null) : null) ?? "?") + ", " + p.Up + "/" + p.ExpectedCount + " paths");
   });
  }
  // Keeper rows go through the same helper; their "keeper-" prefix counts as ours, so they skip
  // the seen-green gate.
  KeeperRows(row);
  // Single-slot things on this machine.
  row("gpu-lock", "GPU", "GPU lock", GpuLock);
  // Exactly one server copy is green, none is yellow and more than one is red, since two would
  // clash.
  row("minecraft", "Games", "Minecraft server", delegate () { int copies = WinCollector.Find("^bedrock_server$", null).Count; return (copies == 1) ? Tuple.Create("green", "running") : ((copies == 0) ? Tuple.Create("yellow", "not running") : Tuple.Create("red", one(copies))); });
  return crewRows.ToArray();
 }
 /// <summary>
 /// Reads the per-machine board file. An age over 120 seconds is checked after parsing, so a bad
 /// file surfaces as red through the row helper's catch rather than here. Yellow means work is
 /// running while some location is offline.
 /// </summary>
 private Tuple<string, string> Nightshift() {
  string board = "D:\\Programing\\IMAGO\\IMAGO Program\\work\\nightshift-link\\board-" + Environment.MachineName + ".json";
  if (!File.Exists(board)) { return Tuple.Create("grey", "no board file"); }
  double boardAge = (DateTime.Now - File.GetLastWriteTime(board)).TotalSeconds;
  Dictionary<string, object> b = J.Obj(File.ReadAllText(board));
  long done = J.L(b, "states_done", 0), total = J.L(b, "states_total", 0);
  long working = J.L(b, "working", 0);
  // seen_seconds is turned into minutes for Ago, so 300 gives "offline 5 min ago".
  List<string> offline = J.A(b, "locations").OfType<Dictionary<string, object>>().Where(delegate (Dictionary<string, object> l) { return !J.B(l, "online", false); }).Select(delegate (Dictionary<string, object> l) { return J.S(l, "name", null) + " offline " + Ago(J.L(l, "seen_seconds", 0) / 60.0); }).ToList();
  string detail = done + "/" + total + " states, " + ((working > 0) ? working + " working" : "idle") + ((offline.Count > 0) ? "; " + string.Join(", ", offline) : "");
  if (boardAge > 120) { return Tuple.Create("red", "reporter silent " + Ago(boardAge / 60.0) + " - " + detail); }
  return Tuple.Create((working > 0 && offline.Count > 0) ? "yellow" : "green", detail);
 }
 /// <summary>
 /// The lock text is expected as holder, a second word, then pid=N. No folder gives grey, no file
 /// gives free, and unparsable text gives yellow. A dead holder is red, and a lock held over 120
 /// minutes is yellow.
 /// </summary>
 private static Tuple<string, string> GpuLock() {
  if (!Directory.Exists("C:\\LocalAI")) { return Tuple.Create("grey", "no GPU lock on this computer"); }
  string path = "C:\\LocalAI\\gpu.lock";
  if (!File.Exists(path)) { return Tuple.Create("green", "free"); }
  string raw = (File.ReadAllText(path) ?? "").Trim();
  Match m = Regex.Match(raw, "^(\\S+)\\s+(\\S+)\\s+pid=(\\d+)");
  double age = (DateTime.Now - File.GetLastWriteTime(path)).TotalMinutes;
  if (!m.Success) { return Tuple.Create("yellow", "held: " + Trim(raw, 60)); }
  bool holderAlive;
  // GetProcessById throws for a pid with no process, and an int.Parse overflow lands in the same
  // catch, so both count as a gone holder.
  try { using (Process p = Process.GetProcessById(int.Parse(m.Groups[3].Value))) { holderAlive = !p.HasExited; } } catch { holderAlive = false; }
  if (!holderAlive) { return Tuple.Create("red", "STALE: " + m.Groups[1].Value + " (pid " + m.Groups[3].Value + " is gone) since " + Ago(age)); }
  return Tuple.Create((age > 120) ? "yellow" : "green", "held by " + m.Groups[1].Value + " for " + Ago(age));
 }
 /// <summary>
 /// Any failure, including a service that does not exist, gives null, which callers show as "not
 /// installed".
 /// </summary>
 private static string SvcState(string name) {
  try { using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(name)) { return sc.Status.ToString(); } } catch { return null; }
 }
 /// <summary>
 /// Takes minutes: 45 gives "45 min ago", 200 gives "3 h ago", and 9999 gives "7 d ago". The switch
 /// to days is at 2880 minutes (48 hours).
 /// </summary>
 private static string Ago(double min) {
  if (min < 1) { return "just now"; }
  if (min < 90) { return Math.Round(min) + " min ago"; }
  if (min < 2880) { return Math.Round(min / 60.0) + " h ago"; }
  return Math.Round(min / 1440.0) + " d ago";
 }
 /// <summary>
 /// Line breaks become spaces, and a cut adds "...", so the result can be n + 3 characters long.
 /// </summary>
 private static string Trim(string s, int n) { s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); return (s.Length <= n) ? s : s.Substring(0, n) + "..."; }
 // A quick yes/no on whether something is listening on a TCP port.
 private static bool Tcp(string host, int port, int ms) {
  try {
   using (System.Net.Sockets.TcpClient c = new System.Net.Sockets.TcpClient()) {
    // A timeout makes Wait return false, and a refused connection throws out of Wait into the
    // catch; either gives false.
    return c.ConnectAsync(host, port).Wait(ms) && c.Connected;
   }
  } catch { return false; }
 }
 // A plain GET, returning (ok, body-or-error); only the first 2048 characters
 // of the body are read.
 private static Tuple<bool, string> Http(string url, int ms) {
  try {
   // The OR adds TLS 1.2 to whatever protocols are already enabled; the setting applies to the
   // whole process.
   ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
   HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
   r.Timeout = ms; r.ReadWriteTimeout = ms; r.Proxy = null;
   r.UserAgent = "ValdeLio-Watch/" + Ver.Version;
   using (HttpWebResponse res = (HttpWebResponse)r.GetResponse()) {
    using (StreamReader rd = new StreamReader(res.GetResponseStream())) {
     char[] buf = new char[2048];
     // One Read call only; text past what it returns is never seen, so expected-text checks look
     // at the start of the body.
     int n = rd.Read(buf, 0, buf.Length);
     return Tuple.Create(true, new string(buf, 0, Math.Max(0, n)));
    }
   }
  } catch (WebException webEx) when (webEx.Response is HttpWebResponse) {
   return Tuple.Create(false, "HTTP " + (int)((HttpWebResponse)webEx.Response).StatusCode);
  } catch (Exception ex) { return Tuple.Create(false, ex.GetBaseException().Message); }
 }
 // The vault status row: service state, its binary's version, the process's
 // RAM and uptime, and the vault's byte/file totals. When the receiver's own
 // status endpoint (20142, with the API token) answers ok, its health and
 // transfer numbers are added and the 'locked' note goes away.
 private Dictionary<string, object> VaultStatus() {
  // Each section has its own try, so a failure only leaves that section's keys out of the result.
  Dictionary<string, object> v = new Dictionary<string, object>();
  string svc = SvcState("VaultMagReceiver");
  v["service"] = svc ?? "not installed";
  try { // the service binary's own version
   using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\VaultMagReceiver")) {
    string img = ((k != null) ? k.GetValue("ImagePath") as string : null) ?? "";
    // ImagePath may carry quotes and arguments; the lazy match stops at the first ".exe", so
    // "\"C:\\A\\B.exe\" -run" yields C:\A\B.exe.
    string exe = Regex.Match(img.Trim('"'), "^(.*?\\.exe)", RegexOptions.IgnoreCase).Groups[1].Value.Trim('"');
    if (File.Exists(exe)) { v["version"] = FileVersionInfo.GetVersionInfo(exe).ProductVersion; }
   }
  } catch { }
  // When several processes match, only the first pid is measured.
  List<int> pids = WinCollector.Find("^VaultMag\\.Service$", null);
  if (pids.Count > 0) {
   try { using (Process p = Process.GetProcessById(pids[0])) { v["ram"] = p.WorkingSet64; v["upSec"] = (long)(DateTime.Now - p.StartTime).TotalSeconds; } } catch { }
  }
  string vault = "D:\\VaultMag";
  if (Directory.Exists(vault)) {
   try { DriveInfo di = new DriveInfo(Path.GetPathRoot(vault)); v["driveFree"] = di.AvailableFreeSpace; v["driveTotal"] = di.TotalSize; } catch { }
   long bytes = 0; int files = 0;
   // An error partway through the walk stops it, leaving whatever totals were reached so far.
   try { foreach (FileInfo f in new DirectoryInfo(vault).EnumerateFiles("*", SearchOption.AllDirectories)) { bytes += f.Length; files++; } } catch { }
   v["bytes"] = bytes; v["files"] = files; // totals only; no names
  }
  v["state"] = (svc != "Running") ? "red" : "green";
  v["checked"] = Util.Iso(DateTime.Now); v["locked"] = VaultLockedNote; v["source"] = "ValdeLio (totals only)";
  try {
   HttpWebRequest wq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:20142/valdelio/status");
   wq.Timeout = 4000; wq.Proxy = null;
   // A missing token file throws into the outer catch, so the locked note and the totals-only
   // source stay.
   wq.Headers["X-ValdeLio-Token"] = File.ReadAllText(Paths.ApiToken).Trim();
   using (WebResponse wr = wq.GetResponse())
    using (StreamReader wsr = new StreamReader(wr.GetResponseStream())) {
     Dictionary<string, object> vs = J.Obj(wsr.ReadToEnd());
     // Only an explicit ok:true replaces the note; any other answer leaves the record as built
     // above.
     if (J.B(vs, "ok", false)) { // the receiver answered: real book numbers
      v["vault"] = J.D(vs, "health"); v["transfers"] = J.D(vs, "transfers");
      v.Remove("locked"); v["source"] = "VaultMag status endpoint";
     }
    }
  } catch { }
  return v;
 }
 // Raises a watch alert once per key, and again only after repeatMin minutes.
 private void WatchAlert(string key, int repeatMin, string level, string title, string text, string device) {
  DateTime seen;
  // A repeatMin of 0 or less lets every call through. The time is stored before Alert runs, so a
  // failing Alert still starts the quiet period.
  if (_watchAlerted.TryGetValue(key, out seen) && (DateTime.Now - seen).TotalMinutes < repeatMin) { return; }
  _watchAlerted[key] = DateTime.Now;
  Alert(level, "WATCH: " + title, text, device, level == "bad", false);
 }
}
}
