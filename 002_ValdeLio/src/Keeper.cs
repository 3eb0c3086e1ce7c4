/*
 * Checks each peer PC's file sharing, SSH and sync every minute, and soon after start, unlock,
 * logon, connect or resume, and restarts the claude app when it has been missing. Start sets up
 * the timers and session events on the UI thread, and RunAsync allows one Cycle at a time on a
 * worker thread. Cycle reads the tray app's status, rebuilds Peers, probes each peer, checks the
 * app and posts a summary to /api/keeper. SaveLogin puts logins typed in the sign-in dialog into
 * the Windows Credential Manager, tests them at once, and removes them if the share rejects them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValdeLio
{
    // Keeps the things working by itself:
    //  1. Remembers each peer PC's file login in the Windows Credential Manager so file access never asks to sign in,
    //     and re-opens a dropped connection (drives are only a bookkeeping layer).
    //  2. Relaunches Claude Desktop whenever it has gone missing for a couple of checks running,
    //     so the Desktop Commander agent is never left down (the Claude app IS the agent).
    public static class Keeper
    {
        /// <summary>
        /// Set by Start. Cycle reads its Status for peers and mappings, and it shows balloons and
        /// maps drives. While it is null, Cycle skips file access and Say stays silent.
        /// </summary>
        static TrayApp _app;
        /// <summary>
        /// The once-a-minute timer. It is a WinForms timer, so Tick runs on the thread that created
        /// it, which must pump messages.
        /// </summary>
        static System.Windows.Forms.Timer _t;
        /// <summary>
        /// 1 while a Cycle runs and 0 otherwise. RunAsync swaps it atomically, so triggers that
        /// overlap a running cycle are dropped, not queued.
        /// </summary>
        static int _busy;
        /// <summary>
        /// UI context captured at Start, or on the first tick if Start had none. Say posts balloons
        /// through it because Cycle runs on a pool thread.
        /// </summary>
        static SynchronizationContext _ui;
        public static bool Mine;                  // the next balloon is ours, not map events

        /// <summary>
        /// Per-user folder that holds keeper.json. It is recomputed on each access.
        /// </summary>
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeLio"); } }
        static string SettingsFile { get { return Path.Combine(Dir, "keeper.json"); } }

        /// <summary>
        /// Restores Paused, LastExe and LastLaunch. A missing file keeps the defaults, and any read
        /// or parse failure is swallowed, so start-up goes on. A lastLaunch that does not parse
        /// leaves LastLaunch at MinValue.
        /// </summary>
        static void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsFile)) return;
                var s = J.Obj(File.ReadAllText(SettingsFile));
                Paused = J.B(s, "paused", false);
                LastExe = J.S(s, "lastExe", null) ?? "";
                DateTime ll;
                if (DateTime.TryParse(J.S(s, "lastLaunch", null), out ll)) LastLaunch = ll;
            }
            catch { }
        }

        /// <summary>
        /// Writes all three settings through Util.AtomicWrite. LastLaunch is stored as a round-trip
        /// ("o") timestamp, or as "" while it is still MinValue. Write failures are ignored.
        /// </summary>
        static void SaveSettings()
        {
            try { Util.AtomicWrite(SettingsFile, J.Str(J.N("paused", Paused, "lastExe", LastExe, "lastLaunch", LastLaunch == DateTime.MinValue ? "" : LastLaunch.ToString("o")))); }
            catch { }
        }

        /// <summary>
        /// Called from the tray menu's pause item. It saves at once so a restart keeps the choice.
        /// It gates only ClaudeKeep's relaunch; every check still runs.
        /// </summary>
        public static void SetPaused(bool on)
        {
            Paused = on;
            SaveSettings();
            KLog("Claude auto-relaunch " + (on ? "paused" : "resumed"));
        }

        /// <summary>
        /// Folder id that is looked up in the sync config and passed to the completion query.
        /// </summary>
        const string SyncFolder = "bk-big-boy";

        /// <summary>
        /// Refreshed from the status at the start of each Cycle. While it is true, Say shows no
        /// balloons.
        /// </summary>
        static bool _away;                      // Police is online - keep quiet
        static KeeperPanel _panel;              // the Connection Keeper window, once opened

        /// <summary>
        /// Persisted in keeper.json. When true, ClaudeKeep still reports the app as missing but
        /// does not start it.
        /// </summary>
        public static bool Paused;

        /// <summary>
        /// Appends one timestamped line. The lock serialises writers on the UI thread and the Cycle
        /// worker. Once the file passes 400 KB it is deleted first, so the log starts over. All I/O
        /// errors are swallowed.
        /// </summary>
        public static void KLog(string m)
        {
            try
            {
                lock (LogLk)
                {
                    string p = Path.Combine(Path.GetTempPath(), "valdelio-keeper.log");
                    var fi = new FileInfo(p);
                    if (fi.Exists && fi.Length > 400 * 1024) File.Delete(p);
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n");
                }
            }
            catch { }
        }

        /// <summary>
        /// Expected on a thread with a message loop, because both timers here are WinForms timers.
        /// The first unforced run comes after 20 s, then one every 60 s. Calling Start again adds
        /// another timer and another set of event handlers.
        /// </summary>
        public static void Start(TrayApp app)
        {
            _app = app; _ui = SynchronizationContext.Current;
            LoadSettings();
            _t = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            _t.Tick += delegate { if (_ui == null) _ui = SynchronizationContext.Current; RunAsync(false); };
            _t.Start();
            After(20000, delegate { if (_ui == null) _ui = SynchronizationContext.Current; RunAsync(false); });
            try
            {
                // Unlock, logon, console connect and remote connect start a forced run after 6 s,
                // and resume starts one after 10 s. Other reasons, such as lock, are ignored.
                SystemEvents.SessionSwitch += delegate(object s, SessionSwitchEventArgs e)
                {
                    if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock
                        || e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLogon
                        || e.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleConnect
                        || e.Reason == Microsoft.Win32.SessionSwitchReason.RemoteConnect)
                        After(6000, delegate { RunAsync(true); });
                };
                SystemEvents.PowerModeChanged += delegate(object s, PowerModeChangedEventArgs e)
                {
                    if (e.Mode == Microsoft.Win32.PowerModes.Resume) After(10000, delegate { RunAsync(true); });
                };
            }
            catch { }
        }

        /// <summary>
        /// One-shot delay on the UI thread. The timer stops and disposes itself on its first tick
        /// before it calls the action, so the action runs once.
        /// </summary>
        static void After(int ms, Action a)
        {
            var t = new System.Windows.Forms.Timer { Interval = ms };
            t.Tick += delegate { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }

        /// <summary>
        /// force skips the per-peer probe, SSH and connection-clear intervals. If a cycle is
        /// already running, the call returns at once and the request is lost. The finally resets
        /// _busy even when Cycle throws.
        /// </summary>
        public static void RunAsync(bool force)
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            Task.Run(delegate { try { Cycle(force); } catch (Exception ex) { KLog("cycle error: " + ex.Message); } finally { _busy = 0; } });
        }

        /// <summary>
        /// Each stage has its own catch, so a failing stage still lets the others run and the
        /// report go out. _away is refreshed before any stage can raise a balloon. The panel
        /// refresh goes to the panel's own thread with BeginInvoke.
        /// </summary>
        static void Cycle(bool force)
        {
            var st = _app == null ? null : _app.Status;
            _away = st != null && J.B(st, "policeAway", false);
            if (st != null) { try { FileAccess(st, force); } catch (Exception ex) { KLog("file access error: " + ex.Message); } }
            try { ClaudeKeep(); } catch (Exception ex) { KLog("claude keep error: " + ex.Message); }
            try { Report(); } catch { }
            try { var p = _panel; if (p != null && !p.IsDisposed) p.BeginInvoke(p.RefreshView); } catch { }
        }

        /// <summary>
        /// Sends each peer's file, SSH and sync state, the app state and the pause flag to the
        /// local API with an 8000 ms limit. Cycle ignores any failure.
        /// </summary>
        static void Report()
        {
            var peers = Peers.Select(p => (object)J.N("peer", p.Name, "state", p.State, "detail", p.Detail, "route", p.Route,
                                                      "ssh", J.N("state", p.SshState, "detail", p.SshDetail),
                                                      "sync", J.N("state", p.SyncState, "detail", p.SyncDetail))).ToArray();
            ApiC.Post("/api/keeper", J.N("files", peers, "claude", J.N("state", ClaudeState, "detail", ClaudeDetail, "relaunched", ClaudeRelaunched),
                                         "paused", Paused), 8000);
        }

        /// <summary>
        /// Nothing is shown while _away is set. Each peer gets at most one balloon per 60 minutes,
        /// tracked in LastBalloon; for example, a balloon at 10:00 blocks the next one until 11:00.
        /// Mine is set on the UI thread just before the balloon.
        /// </summary>
        static void Say(string title, string text, KPeer p)
        {
            if (_away || _app == null) return;
            if (p != null) { if ((DateTime.Now - p.LastBalloon).TotalMinutes < 60) return; p.LastBalloon = DateTime.Now; }
            try { _ui?.Post(delegate { Mine = true; _app.Say(title, text, ToolTipIcon.Warning); }, null); } catch { }
        }

        // ---------------------------------------------------------- file access ---

        public static List<KAddr> BuildAddrs(IEnumerable<string> cable, IEnumerable<string> lan, IEnumerable<string> ts, IEnumerable<string> other, string host, string name)
        {
            var o = new List<KAddr>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<IEnumerable<string>, string> add = delegate(IEnumerable<string> ips, string label)
            {
                foreach (var raw in ips ?? new string[0])
                    foreach (var x in (raw ?? "").Split(new char[] { ',', ';', ' ' }).Select(z => z.Trim()).Where(z => z.Length > 0))
                        if (!x.StartsWith("127.") && !x.StartsWith("169.254.") && seen.Add(x)) o.Add(new KAddr { Ip = x, Label = label });
            };
            // The order matters: FirstReachable picks the first open address in list order.
            add(cable, "cable"); add(lan, "LAN"); add(ts, "Tailscale"); add(other, "network");
            if (!string.IsNullOrWhiteSpace(host)) add(new[] { host }, "name");
            // A display name that contains a space is not used as an address.
            if (!string.IsNullOrWhiteSpace(name) && !name.Contains(" ")) add(new[] { name }, "name");
            return o;
        }

        /// <summary>
        /// Maps the low 16 bits of an I/O error's HResult to the categories CheckPeer acts on. Any
        /// unlisted code is "other", which ProbeShare turns into "other:" plus the message.
        /// </summary>
        public static string ClassifyWin32(int code)
        {
            switch (code)
            {
                case 5: case 86: case 1311: case 1326: case 1327: case 1328: case 1329: case 1330: case 1331: case 1385: case 1909:
                    return "login";                                          // access denied / bad credentials / login needed
                case 1203: case 1219:
                    return "stale";                                          // another login is already open to it
                case 53: case 64: case 67: case 1231:
                    return "missing";                                        // unreachable / share gone / bad name
                default:
                    return "other";
            }
        }

        /// <summary>
        /// Rebuilds Peers from the status on every cycle. It reuses the existing KPeer with the
        /// same id, so probe times, WasOk, LastBalloon and the other per-peer fields carry over
        /// between cycles. Peers whose kind is set to anything but "pc" are skipped; a missing kind
        /// counts as a PC. Each peer then gets the file check, the SSH check and finally the sync
        /// check, and a failing check turns only that check yellow.
        /// </summary>
        static void FileAccess(Dictionary<string, object> st, bool force)
        {
            var maps = J.A(st, "mappings").OfType<Dictionary<string, object>>().ToList();
            var old = Peers;
            var list = new List<KPeer>();
            foreach (var p in J.A(st, "peers").OfType<Dictionary<string, object>>())
            {
                var kind = J.S(p, "kind", null); if (kind != null && kind != "pc") continue;
                var id = J.S(p, "id", null);
                var kp = old.FirstOrDefault(x => x.Id == id) ?? new KPeer { Id = id };
                kp.Name = J.S(p, "name", null); kp.Host = J.D(p, "remote") == null ? null : J.S(J.D(p, "remote"), "host", null);
                var paths = J.D(p, "paths");
                Func<string, IEnumerable<string>> ips = delegate(string k)
                {
                    var d = paths == null ? null : J.D(paths, k);
                    // A missing path group yields no addresses instead of throwing.
                    return d == null ? new string[0] : J.A(J.D(paths, k), "ips").Select(x => x.ToString());
                };
                var dev = J.D(p, "device");
                // Each route's list is the path's ips plus the device's own reported address for
                // that route. BuildAddrs drops null entries through its ?? "".
                kp.Addrs = BuildAddrs(ips("cable").Concat(dev == null ? new string[0] : new[] { J.S(dev, "cableIp", null) }),
                                ips("lan").Concat(dev == null ? new string[0] : new[] { J.S(dev, "lanIp", null) }),
                                ips("ts").Concat(dev == null ? new string[0] : new[] { J.S(dev, "tsIp", null) }),
                                ips("hotspot"), kp.Host, kp.Name);
                var m = maps.FirstOrDefault(x => J.S(x, "device", null) == id);
                // With no mapping for this device, or an empty value in it, the share is LINK and
                // the user is HOST\link, taken from the host or else the name.
                kp.Share = m != null && !string.IsNullOrEmpty(J.S(m, "share", null)) ? J.S(m, "share", null) : "LINK";
                kp.User = m != null && !string.IsNullOrEmpty(J.S(m, "user", null)) ? J.S(m, "user", null) : (((kp.Host ?? kp.Name) ?? "").ToUpperInvariant() + "\\link");
                // point a user prefix that names another computer at the peer's own host name
                int bs = kp.User.IndexOf('\\');
                // Example: user "OLDPC\link" with host "pc2" becomes "PC2\link". A user with no
                // backslash, or one at index 0, is left unchanged, and so is a user whose peer has
                // no host.
                if (bs > 0 && !string.IsNullOrWhiteSpace(kp.Host) && !kp.User.Substring(0, bs).Equals(kp.Host, StringComparison.OrdinalIgnoreCase))
                    kp.User = kp.Host.ToUpperInvariant() + kp.User.Substring(bs);
                list.Add(kp);
            }
            // Published before the checks so the menu and the report see the current peer set. The
            // whole list reference is replaced, so readers keep the list they already took.
            Peers = list;
            foreach (var kp in list)
            {
                try { CheckPeer(kp, maps, force); }
                catch (Exception ex) { kp.State = "yellow"; kp.Detail = "check error: " + ex.Message; }
            }
            foreach (var kp in list)
            {
                try { CheckSsh(kp, force); } catch (Exception ex) { kp.SshState = "yellow"; kp.SshDetail = "check error: " + ex.Message; }
            }
            // Runs once for all peers, because it reads the config and the connection list only
            // once.
            try { CheckSync(list); } catch (Exception ex) { foreach (var kp in list) { kp.SyncState = "yellow"; kp.SyncDetail = "check error: " + ex.Message; } }
        }

        // ---------------------------------------------------------- SSH + sync ---

        static string SshKey()
        {
            // Returns the first of the three key file names that exists in the user's .ssh folder,
            // in the order listed, or null.
            var sshDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
            foreach (var cand in new[] { "valdelio_ed25519", "id_ed25519", "mindpc_ed25519" })
            {
                var p = Path.Combine(sshDir, cand);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        static string SshExe()
        {
            // Prefers the OpenSSH client in the system folder. Otherwise it passes a bare
            // "ssh.exe" for Process.Start to resolve.
            var w = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe");
            return File.Exists(w) ? w : "ssh.exe";
        }

        /// <summary>
        /// Runs at most once every 5 minutes unless forced. The next time is set before testing, so
        /// a failing test is not repeated every minute. Name entries are used only when no other
        /// address is known.
        /// </summary>
        static void CheckSsh(KPeer kp, bool force)
        {
            if (!force && DateTime.Now < kp.NextSsh) return;
            kp.NextSsh = DateTime.Now.AddMinutes(5);
            string key = SshKey();
            if (key == null) { kp.SshState = "yellow"; kp.SshDetail = "no SSH key on this PC (~\\.ssh\\id_ed25519)"; return; }
            var addrs = kp.Addrs.Where(a => a.Label != "name").ToList();
            if (addrs.Count == 0) addrs = kp.Addrs;
            if (addrs.Count == 0) { kp.SshState = "yellow"; kp.SshDetail = "no address known yet"; return; }
            string lastErr = "";
            // Only addresses whose TCP 22 answers within 1.5 s are tried. Each runs "ssh ... exit"
            // as the current Windows user name with this PC's key, and the first exit code 0 makes
            // the check green.
            foreach (var a in addrs.Where(a => TcpOpen(a.Ip, 22, 1500)))
            {
                // BatchMode stops ssh from prompting, so a missing key or login shows as a
                // non-zero exit, not a hang.
                var psi = new ProcessStartInfo(SshExe(), "-o BatchMode=yes -o ConnectTimeout=6 -o IdentitiesOnly=yes -o StrictHostKeyChecking=accept-new -i \"" + key + "\" " + Environment.UserName + "@" + a.Ip + " exit");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
                using (var pr = Process.Start(psi))
                {
                    // stderr is read asynchronously before waiting, so a full pipe cannot hold the
                    // process past the 15 s limit.
                    var errT = pr.StandardError.ReadToEndAsync();
                    // A timeout records which route timed out and moves on to the next address.
                    if (!pr.WaitForExit(15000)) { try { pr.Kill(); } catch { } lastErr = "timed out via " + a.Label; continue; }
                    if (pr.ExitCode == 0) { kp.SshState = "green"; kp.SshDetail = "works with this PC's key via " + a.Label + " " + a.Ip; return; }
                    // The error text gets at most one more second. Text from any ** to the end of
                    // its line is removed.
                    var err = (errT.Wait(1000) ? errT.Result : "") ?? "";
                    lastErr = err.Contains("Permission denied") ? "this PC's key is not on " + kp.Name + "'s trusted list"
                                                                : Regex.Replace(err, @"\*\*[^\r\n]*", "").Trim();
                }
            }
            // Yellow only when the last recorded error was a "Permission denied" reply; any other
            // error, or no open port at all, gives red.
            kp.SshState = (lastErr.Length > 0 && lastErr.Contains("trusted list")) ? "yellow" : "red";
            kp.SshDetail = lastErr.Length > 0 ? lastErr : "SSH (TCP 22) not reachable on " + string.Join(", ", addrs.Select(x => x.Ip));
        }

        static void CheckSync(List<KPeer> peers)
        {
            var cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".blueprintkeeper", "devsync", "config.xml");
            if (!File.Exists(cfgPath)) { foreach (var p in peers) { p.SyncState = "yellow"; p.SyncDetail = "Blueprint Sync is not set up on this PC"; } return; }
            string xml = File.ReadAllText(cfgPath);
            string key = Regex.Match(xml, "<apikey>([^<]+)</apikey>").Groups[1].Value;
            string gui = Regex.Match(xml, "<gui[^>]*>\\s*<address>([^<]+)</address>").Groups[1].Value;
            if (gui.Length == 0) gui = "127.0.0.1:22191";
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Names are normalised with Norm, so "pc-2", " PC2" and "PC2" all match the same key.
            foreach (Match m in Regex.Matches(xml, "<device id=\"([A-Z0-9-]+)\" name=\"([^\"]*)\""))
                names[Norm(m.Groups[2].Value)] = m.Groups[1].Value;
            Func<string, Dictionary<string, object>> rest = delegate(string path)
            {
                // Only the port is taken from the configured address; requests go to 127.0.0.1. A
                // port that is not 1 to 5 digits throws. From the connections call this becomes
                // red "not answering"; from the completion call it leaves CheckSync, and
                // FileAccess marks every peer yellow.
                string port = gui.Substring(gui.LastIndexOf(':') + 1);
                if (!Regex.IsMatch(port, @"^\d{1,5}$")) throw new Exception("the Blueprint Sync address has no plain port number");
                using (var w = new WebClient())
                {
                    w.Headers["X-API-Key"] = key;
                    return J.Obj(w.DownloadString("http://127.0.0.1:" + port + path));
                }
            };
            Dictionary<string, object> conn;
            try { conn = J.D(rest("/rest/system/connections"), "connections"); }
            catch (Exception ex)
            {
                foreach (var p in peers) { p.SyncState = "red"; p.SyncDetail = "the Blueprint Sync engine on this PC is not answering (" + ex.Message + ")"; }
                return;
            }
            foreach (var p in peers)
            {
                string dev;
                // A peer is matched by its display name first, then by its host name.
                if (!names.TryGetValue(Norm(p.Name), out dev) && !names.TryGetValue(Norm(p.Host), out dev))
                { p.SyncState = "grey"; p.SyncDetail = "not one of Blueprint Sync's computers"; continue; }
                // The folder block runs from its opening tag to the first </folder>. The peer
                // shares the folder only if its device id appears inside that block.
                var folderSec = Regex.Match(xml, "<folder id=\"" + SyncFolder + "\"[\\s\\S]*?</folder>").Value;
                if (!Regex.IsMatch(xml, "<folder id=\"" + SyncFolder + "\"[\\s\\S]*?</folder>") || folderSec.Contains(dev) == false)
                { p.SyncState = "yellow"; p.SyncDetail = "Big Boy is not shared with " + p.Name; continue; }
                var c = conn != null ? J.D(conn, dev) : null;
                if (c == null || !J.B(c, "connected", false))
                { p.SyncState = "yellow"; p.SyncDetail = "Big Boy: " + p.Name + " not connected right now (it catches up when it's back)"; continue; }
                var cm = rest("/rest/db/completion?folder=" + SyncFolder + "&device=" + dev);
                // The completion value is parsed culture-invariantly; a value that does not parse
                // leaves pct at 0.
                double pct; double.TryParse(J.S(cm, "completion", "0"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pct);
                long need = J.L(cm, "needItems", 0);
                // 99.95 or more counts as done. Example: 99.97 is green, while 99.4 stays yellow
                // and is shown as "99%" with the needItems count.
                bool done = pct >= 99.95;
                p.SyncState = done ? "green" : "yellow";
                p.SyncDetail = done ? "Big Boy is the same on both PCs (connected via " + (J.S(c, "address", null) ?? "?") + ")"
                                    : "Big Boy catching up: " + pct.ToString("0") + "% (" + need + " items to go)";
            }
        }

        /// <summary>
        /// Removes hyphens, trims and upper-cases the text; null becomes the empty string.
        /// </summary>
        static string Norm(string s) { return (s ?? "").Replace("-", "").Trim().ToUpperInvariant(); }

        /// <summary>
        /// Skipped until NextProbe unless forced. After a login failure NextProbe is MaxValue, so
        /// only a forced run (sign-in, panel, unlock, resume) probes again, and a rejected saved
        /// password is not retried by itself.
        /// </summary>
        static void CheckPeer(KPeer kp, List<Dictionary<string, object>> maps, bool force)
        {
            if (!force && DateTime.Now < kp.NextProbe) return;
            if (kp.Addrs.Count == 0) { kp.State = "yellow"; kp.Detail = "no address known for " + kp.Name + " yet"; return; }
            var reach = FirstReachable(kp);
            // An unreachable peer also loses WasOk, so its next login failure is not treated as a
            // dropped session.
            if (reach == null) { kp.State = "red"; kp.NeedsLogin = false; kp.WasOk = false; kp.Reach = null; kp.Route = null; kp.Detail = "cannot reach file sharing (TCP 445) on " + string.Join(", ", kp.Addrs.Select(a => a.Label + " " + a.Ip)); return; }
            kp.Reach = reach; kp.Route = reach.Label + " " + reach.Ip;
            string unc = @"\\" + reach.Ip + @"\" + kp.Share;
            string r = ProbeShare(unc);
            // A stale result, or a login failure on a peer that worked last time, first clears
            // this PC's connections to it and probes once more.
            if (r == "stale" || (r == "login" && kp.WasOk))
            {
                ClearConnections(kp, force);
                r = ProbeShare(unc);
            }
            switch (r)
            {
                case "ok":
                    bool wasOk = kp.WasOk;
                    kp.State = "green"; kp.NeedsLogin = false; kp.WasOk = true; kp.Detail = unc + " opens with your saved login";
                    // MinValue means the peer is probed on every cycle while access works.
                    kp.NextProbe = DateTime.MinValue;
                    // Drives are remapped on every good cycle. The verbose remap and the log line
                    // happen only on the first success after a failure, or on a forced run.
                    if (!wasOk || force) { KLog(kp.Name + ": file access OK via " + kp.Route); RemapDrives(maps, true); }
                    else RemapDrives(maps, false);
                    break;
                case "login":
                    kp.WasOk = false;
                    kp.NeedsLogin = true; kp.State = "yellow";
                    kp.Detail = ((CredExists(reach.Ip) || CredExists(kp.Host)) ? "the saved login was rejected" : "needs login") + " (" + unc + ") - click Sign in; not retried until then (so the account can't lock)";
                    kp.NextProbe = DateTime.MaxValue;
                    KLog(kp.Name + ": needs login via " + kp.Route);
                    Say("File access needs a login", kp.Name + ": Windows asks for a login. Click here to sign in.", kp);
                    break;
                case "missing":
                    kp.WasOk = false;
                    kp.NeedsLogin = false; kp.State = "red"; kp.Detail = "share " + unc + " not found on " + kp.Name;
                    break;
                case "stale":
                    kp.WasOk = false;
                    // NextProbe is left as it was, so an unforced cycle can try again.
                    kp.NeedsLogin = false; kp.State = "yellow"; kp.Detail = "another login is already open to " + kp.Name + " - cleared, retrying next minute";
                    break;
                default:
                    kp.WasOk = false;
                    kp.NeedsLogin = false; kp.State = "red"; kp.Detail = "could not open " + unc + ": " + r;
                    break;
            }
        }

        /// <summary>
        /// Does nothing when there are no mappings. Errors are logged, not raised, so the peer's
        /// state stays as already set.
        /// </summary>
        static void RemapDrives(List<Dictionary<string, object>> maps, bool verbose)
        {
            try { if (maps.Count > 0) _app.MapDrives(maps, verbose); } catch (Exception ex) { KLog("remap error: " + ex.Message); }
        }

        /// <summary>
        /// Probes port 445 on every address in parallel, each with a 1.5 s connect limit, and waits
        /// at most 4.5 s in all. The first address in list order that answered wins, not the
        /// fastest one, so BuildAddrs' order picks the route.
        /// </summary>
        static KAddr FirstReachable(KPeer kp)
        {
            var tasks = kp.Addrs.Select(a => Task.Run(() => TcpOpen(a.Ip, 445, 1500))).ToArray();
            // WaitAll can throw when a task faults. That is ignored, and each task's result is
            // checked on its own.
            try { Task.WaitAll(tasks, 4500); } catch { }
            for (int i = 0; i < tasks.Length; i++) if (tasks[i].IsCompleted && !tasks[i].IsFaulted && tasks[i].Result) return kp.Addrs[i];
            return null;
        }

        /// <summary>
        /// The connect is given up after ms milliseconds. Any failure, including a name that does
        /// not resolve, returns false.
        /// </summary>
        static bool TcpOpen(string host, int port, int ms)
        {
            try { using (var c = new TcpClient()) return c.ConnectAsync(host, port).Wait(ms) && c.Connected; } catch { return false; }
        }

        // ok | login | stale | missing | timeout | other:...
        public static string ProbeShare(string unc)
        {
            // Reading one entry is enough to open the connection and check access. An empty share
            // still gives "ok", because MoveNext just returns false.
            var t = Task.Run(delegate
            {
                try { using (var e = Directory.EnumerateFileSystemEntries(unc).GetEnumerator()) e.MoveNext(); return "ok"; }
                catch (UnauthorizedAccessException) { return "login"; }
                catch (IOException ex) { string k = ClassifyWin32(ex.HResult & 0xFFFF); return k == "other" ? "other:" + ex.Message : k; }
                catch (Exception ex) { return "other:" + ex.Message; }
            });
            // The listing runs on a pool thread so the caller waits at most 8 s. After a timeout
            // that task carries on in the background.
            return t.Wait(8000) ? t.Result : "timeout";
        }

        /// <summary>
        /// Runs at most once per 5 minutes per peer unless forced. For each target it deletes, with
        /// net use, the connection to the server, to its IPC$ and to the share, so the next probe
        /// or saved login starts with no open session. Results are ignored.
        /// </summary>
        static void ClearConnections(KPeer kp, bool force)
        {
            if (!force && (DateTime.Now - kp.LastClear).TotalMinutes < 5) return;
            kp.LastClear = DateTime.Now;
            foreach (var a in kp.AllTargets())
            {
                Net(@"use \\" + a + @" /delete /y");
                Net(@"use \\" + a + @"\IPC$ /delete /y");
                Net(@"use \\" + a + @"\" + kp.Share + " /delete /y");
            }
            KLog(kp.Name + ": cleared old connections");
        }

        /// <summary>
        /// Returns net.exe's exit code, or -1 on a timeout or when it cannot be started.
        /// </summary>
        static int Net(string args)
        {
            try
            {
                using (var pr = Process.Start(new ProcessStartInfo("net.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true }))
                {
                    // Input is closed so net.exe cannot wait for a prompt, and both outputs are read
                    // while waiting so a full pipe cannot block it and the 15 s limit holds.
                    pr.StandardInput.Close(); pr.StandardOutput.ReadToEndAsync(); pr.StandardError.ReadToEndAsync();
                    if (!pr.WaitForExit(15000)) { try { pr.Kill(); } catch { } return -1; }
                    return pr.ExitCode;
                }
            }
            catch { return -1; }
        }

        // ----------------------------------------------------- Credential Manager ---

        static readonly object LogLk = new object();

        /// <summary>
        /// Managed copy of the Win32 CREDENTIAL layout. The field order and types must match it for
        /// CredWrite and CredRead to marshal correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDENTIAL
        {
            public uint Flags, Type; public string TargetName, Comment; public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize; public IntPtr CredentialBlob; public uint Persist, AttributeCount; public IntPtr Attributes; public string TargetAlias, UserName;
        }
        const uint CRED_TYPE_DOMAIN_PASSWORD = 2, CRED_PERSIST_LOCAL_MACHINE = 2;
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CredWrite(ref CREDENTIAL c, uint flags);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CredDelete(string target, uint type, uint flags);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CredRead(string target, uint type, uint flags, out IntPtr cred);
        [DllImport("advapi32.dll")] static extern void CredFree(IntPtr buf);
        /// <summary>
        /// Win32 error from this thread's last failed CredSave, or 0 after a success. SaveLogin
        /// reads it right after each call for its log text.
        /// </summary>
        [ThreadStatic] static int _credErr;

        /// <summary>
        /// True when a domain-password entry exists for the target. An empty target is false, and
        /// the buffer CredRead returns is freed at once.
        /// </summary>
        static bool CredExists(string target) { if (string.IsNullOrEmpty(target)) return false; IntPtr p; if (!CredRead(target, CRED_TYPE_DOMAIN_PASSWORD, 0, out p)) return false; CredFree(p); return true; }

        /// <summary>
        /// Stores the password as UTF-16 bytes with local-machine persistence. The blob is at least
        /// one byte, so the allocation exists even for an empty buffer. In finally, the byte array
        /// is zeroed and copied over the unmanaged blob before the blob is freed.
        /// </summary>
        static bool CredSave(string target, string user, string pass)
        {
            byte[] b = System.Text.Encoding.Unicode.GetBytes(pass);
            IntPtr blob = Marshal.AllocHGlobal(Math.Max(1, b.Length));
            try
            {
                Marshal.Copy(b, 0, blob, b.Length);
                var c = new CREDENTIAL { Type = CRED_TYPE_DOMAIN_PASSWORD, TargetName = target, UserName = user, Persist = CRED_PERSIST_LOCAL_MACHINE, CredentialBlob = blob, CredentialBlobSize = (uint)b.Length };
                bool ok = CredWrite(ref c, 0);
                _credErr = ok ? 0 : Marshal.GetLastWin32Error();
                return ok;
            }
            finally { for (int i = 0; i < b.Length; i++) b[i] = 0; Marshal.Copy(b, 0, blob, b.Length); Marshal.FreeHGlobal(blob); }
        }

        // Returns true/false + message. Removes the saved login again if the share rejects it - so a wrong password
        // is not kept, and never gets retried until the person asks again.
        public static Tuple<bool, string> SaveLogin(KPeer kp, string user, string pass)
        {
            // Logs the user name, but for the password only whether one was typed.
            KLog(kp.Name + ": sign-in started for user " + (user ?? "").Trim() + (string.IsNullOrEmpty(pass) ? " (no password typed)" : ""));
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(pass)) { KLog(kp.Name + ": sign-in stopped - user name or password empty"); return Tuple.Create(false, "Type the user name and the password."); }
            var targets = kp.AllTargets().ToList();
            int saved = 0;
            var failed = new List<string>();
            // One entry is saved per target from AllTargets. Partial failures are logged, and the
            // sign-in goes on if at least one save worked.
            foreach (var a in targets) { if (CredSave(a, user.Trim(), pass)) saved++; else failed.Add(a + " (error " + _credErr + ")"); }
            if (failed.Count > 0) KLog(kp.Name + ": Windows would not save the login for " + string.Join(", ", failed));
            if (saved == 0) return Tuple.Create(false, targets.Count == 0 ? "No address known for " + kp.Name + " yet - nothing was saved." : "Windows would not save the login (see valdelio-keeper.log).");
            KLog(kp.Name + ": login saved for " + saved + " address(es)");
            // Forced clear, so the test below uses the new login instead of a session that is
            // still open.
            ClearConnections(kp, true);
            var reach = FirstReachable(kp);
            // If the PC is down, the login is kept and the peer is probed on the next cycle.
            if (reach == null) { KLog(kp.Name + ": sign-in saved, PC not reachable to test"); kp.NextProbe = DateTime.MinValue; return Tuple.Create(true, "Saved. " + kp.Name + " can't be reached right now - it will be used as soon as it is back."); }
            string r = ProbeShare(@"\\" + reach.Ip + @"\" + kp.Share);
            KLog(kp.Name + ": sign-in test via " + reach.Ip + " said " + r);
            if (r == "login")
            {
                // Only a "login" result removes the entries again, and the peer is probed after
                // one minute. Any other result, such as a timeout, keeps them.
                foreach (var a in targets) CredDelete(a, CRED_TYPE_DOMAIN_PASSWORD, 0);
                kp.NextProbe = DateTime.Now.AddMinutes(1);
                KLog(kp.Name + ": login rejected by " + kp.Name + " - removed again");
                return Tuple.Create(false, kp.Name + " rejected that user name or password - removed again. Check the name before the \\ is " + (kp.Host ?? kp.Name) + ".");
            }
            kp.NextProbe = DateTime.MinValue;
            // Forces a cycle so the state, menu and drives pick up the new login.
            RunAsync(true);
            return Tuple.Create(true, r == "ok" ? "Signed in. File access to " + kp.Name + " works." : "Saved and kept. (Test said: " + r + ")");
        }

        // --------------------------------------------------- keep Claude running ---

        public static volatile List<KPeer> Peers = new List<KPeer>();
        /// <summary>
        /// Status text that Report sends, set only in ClaudeKeep.
        /// </summary>
        public static string ClaudeState = "grey";
        public static string ClaudeDetail = "not checked yet";
        public static string ClaudeRelaunched = "";
        /// <summary>
        /// Set when the class is first used. ShouldRelaunch waits 3 minutes from this time.
        /// </summary>
        static readonly DateTime TrayStart = DateTime.Now;
        static string LastExe = "";
        /// <summary>
        /// Persisted, so the 10-minute cooldown holds across restarts of the tray app.
        /// </summary>
        static DateTime LastLaunch = DateTime.MinValue;
        /// <summary>
        /// Number of checks in a row with no app process. It goes back to 0 whenever one is seen.
        /// </summary>
        static int _claudeMiss;

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder sb, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr h, int cmd);

        /// <summary>
        /// Full image path of a process, or null when OpenProcess or the query fails. The handle is
        /// closed in every case.
        /// </summary>
        static string ExePath(int pid)
        {
            var h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try { var sb = new StringBuilder(1024); int size = sb.Capacity; return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null; }
            finally { CloseHandle(h); }
        }

        // The Claude *app* is what runs the Desktop Commander agent - every claude.exe under both Claude
        // installations, never a terminal 'claude' CLI.
        public static bool IsClaudeAppPath(string path)
        {
            // Matches paths under a WindowsApps package folder starting with Claude_, under an
            // AnthropicClaude folder, or ending in \Claude\Claude.exe, ignoring case. A null or
            // empty path is false.
            return !string.IsNullOrEmpty(path)
                && Regex.IsMatch(path, @"WindowsApps\\Claude_|\\AnthropicClaude\\|\\Claude\\Claude\.exe$", RegexOptions.IgnoreCase);
        }

        public static string FamilyFromExe(string exe)
        {
            // Takes the package name and the last part of the package folder. Example:
            // "...\WindowsApps\Pkg_v_arch__pub\app\x.exe" gives "Pkg_pub". A path that does not
            // match gives null.
            var m = Regex.Match(exe ?? "", @"WindowsApps\\([^\\_]+)_[^\\_]+_[^\\_]+_[^\\_]*_([^\\_]+)\\", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value + "_" + m.Groups[2].Value : null;
        }

        /// <summary>
        /// True when any node.exe command line contains desktop-commander/dist/index.js with either
        /// kind of slash. A WMI error counts as not running.
        /// </summary>
        public static bool DcRunning()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name='node.exe'"))
                    foreach (var o in s.Get())
                    {
                        var cl = o["CommandLine"] as string;
                        if (cl != null && Regex.IsMatch(cl, @"desktop-commander[\\/]+dist[\\/]+index\.js")) return true;
                    }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Example: 2 misses, not paused, 5 minutes since start and 12 minutes since the last
        /// launch gives true. 1 miss, or only 8 minutes since the last launch, gives false.
        /// </summary>
        public static bool ShouldRelaunch(int misses, bool paused, TimeSpan sinceTrayStart, TimeSpan sinceLastLaunch)
        {
            return misses >= 2 && !paused && sinceTrayStart >= TimeSpan.FromMinutes(3) && sinceLastLaunch >= TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Counts only the claude processes whose path matches IsClaudeAppPath. When the app is
        /// seen, its path is recorded for later relaunches, and the agent check decides green or
        /// yellow. Otherwise the miss count rises. LastLaunch is saved before launching, so the
        /// cooldown holds even if the launch stalls.
        /// </summary>
        static void ClaudeKeep()
        {
            int running = 0; string found = null;
            foreach (var pr in Process.GetProcessesByName("claude"))
            {
                try { var path = ExePath(pr.Id); if (IsClaudeAppPath(path)) { running++; found = path; } }
                catch { }
                finally { pr.Dispose(); }
            }
            bool dc = DcRunning();
            if (running > 0)
            {
                _claudeMiss = 0;
                if (found != LastExe) { LastExe = found; SaveSettings(); }    // always know where the good copy lives
            }
            else _claudeMiss++;

            if (running > 0)
            {
                ClaudeState = dc ? "green" : "yellow";
                ClaudeDetail = dc ? "Claude app and the Desktop Commander agent are running" : "Desktop Commander agent is NOT running (the Claude app is) - restart the Claude app or its Desktop Commander extension";
                return;
            }

            var gap = DateTime.Now - LastLaunch;
            if (ShouldRelaunch(_claudeMiss, Paused, DateTime.Now - TrayStart, gap))
            {
                LastLaunch = DateTime.Now; SaveSettings();
                var how = LaunchClaude();
                if (how != null)
                {
                    ClaudeRelaunched = DateTime.Now.ToString("HH:mm");
                    ClaudeState = "yellow";
                    ClaudeDetail = "Claude app was not running - relaunched minimized at " + ClaudeRelaunched + " (" + how + ")";
                    KLog("relaunched Claude via " + how);
                }
                else
                {
                    ClaudeState = "red"; ClaudeDetail = "Claude app is not running and could not be relaunched (no way to start it found)";
                    KLog("Claude relaunch failed");
                }
                return;
            }
            ClaudeState = "yellow";
            // Names the first ShouldRelaunch condition that is holding the relaunch back: too few
            // misses, pause, the 3-minute start grace, then the 10-minute cooldown.
            ClaudeDetail = "Claude app is NOT running" + (_claudeMiss < 2 ? " (seen once - checking again)"
                                  : !Paused ? ((DateTime.Now - TrayStart).TotalMinutes < 3 ? " - waiting, this PC just started" : " - relaunched " + (int)gap.TotalMinutes + " min ago, waiting out the 10 min cooldown")
                                  : " - auto-relaunch is paused");
        }

        /// <summary>
        /// Builds the launch methods in order: the package via the shell AppsFolder when LastExe is
        /// a WindowsApps path, each Claude*.lnk in the Start menus, then the installed exe paths.
        /// Each one is tried in turn and given 30 s. The first one after which an app process
        /// appears is returned as its description; otherwise the result is null. Methods that throw
        /// are logged and skipped.
        /// </summary>
        static string LaunchClaude()
        {
            var methods = new List<Tuple<string, Func<bool>>>();
            var fam = FamilyFromExe(LastExe);
            if (fam != null) methods.Add(Tuple.Create<string, Func<bool>>("Store app " + fam, delegate
            {
                // The shell target is family!AppId, which explorer.exe uses to start the package.
                Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + fam + "!" + AppIdFromManifest(LastExe)) { UseShellExecute = false });
                return true;
            }));
            foreach (var lnk in StartMenuLinks())
            {
                string l = lnk; methods.Add(Tuple.Create<string, Func<bool>>("Start menu " + Path.GetFileName(l), delegate
                {
                    Process.Start(new ProcessStartInfo(l) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized });
                    return true;
                }));
            }
            foreach (var exe in OldExePaths())
            {
                string x = exe; methods.Add(Tuple.Create<string, Func<bool>>(x, delegate
                {
                    Process.Start(new ProcessStartInfo(x) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized });
                    return true;
                }));
            }
            foreach (var m in methods)
            {
                try { m.Item2(); }
                catch (Exception ex) { KLog("launch " + m.Item1 + " failed: " + ex.Message); continue; }
                if (WaitForClaude(30)) return m.Item1;
            }
            return null;
        }

        // The Store app's AppId is read from the package manifest next to the exe.
        static string AppIdFromManifest(string exe)
        {
            try
            {
                // The package root is the folder right under WindowsApps. The first Application Id
                // in its manifest is used. "Claude" is the fallback when the path does not match
                // or the manifest cannot be read.
                var root = Regex.Match(exe, @"^(.*\\WindowsApps\\[^\\]+)\\", RegexOptions.IgnoreCase);
                if (root.Success)
                {
                    var xml = File.ReadAllText(Path.Combine(root.Groups[1].Value, "AppxManifest.xml"));
                    var m = Regex.Match(xml, @"<Application\s[^>]*Id=""([^""]+)""");
                    if (m.Success) return m.Groups[1].Value;
                }
            }
            catch { }
            return "Claude";
        }

        static IEnumerable<string> StartMenuLinks()
        {
            // The all-users Start menu is searched first, then the current user's, each
            // recursively. A folder that cannot be read adds nothing and the search goes on.
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            {
                string[] found = new string[0];
                try { if (Directory.Exists(root)) found = Directory.GetFiles(root, "Claude*.lnk", SearchOption.AllDirectories); }
                catch { }
                foreach (var f in found) yield return f;
            }
        }

        static IEnumerable<string> OldExePaths()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The two default per-user install paths come first, ahead of any registry entries.
            var cand = new List<string> { Path.Combine(local, @"AnthropicClaude\claude.exe"), Path.Combine(local, @"Programs\Claude\Claude.exe") };
            // installer-registered locations from the Uninstall keys (per-user, then machine-wide) - dedup by path at the end.
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                try
                {
                    using (var k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // When a root has no Uninstall key, the loop moves on to the next root.
                        if (k == null) continue;
                        foreach (var name in k.GetSubKeyNames())
                            using (var sub = k.OpenSubKey(name))
                            {
                                var dn = sub?.GetValue("DisplayName") as string;
                                if (dn == null || !dn.Equals("Claude", StringComparison.OrdinalIgnoreCase)) continue;
                                var loc = sub.GetValue("InstallLocation") as string;
                                if (!string.IsNullOrEmpty(loc)) { cand.Add(Path.Combine(loc, "claude.exe")); cand.Add(Path.Combine(loc, "Claude.exe")); }
                            }
                    }
                }
                catch { }
            // Only files that exist are returned. Ignoring case, Distinct merges the
            // claude.exe/Claude.exe pair when both name the same file.
            return cand.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks once a second until the deadline. It returns true at once when an app process has
        /// a main window, which it shows without activating. If a process appeared but no window
        /// did, it still returns true at the deadline.
        /// </summary>
        static bool WaitForClaude(int seconds)
        {
            bool app = false;
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                foreach (var pr in Process.GetProcessesByName("claude"))
                {
                    try
                    {
                        if (!IsClaudeAppPath(ExePath(pr.Id))) continue;
                        app = true; pr.Refresh();
                        if (pr.MainWindowHandle != IntPtr.Zero) { ShowWindowAsync(pr.MainWindowHandle, 7); return true; }    // show, do not activate
                    }
                    catch { }
                    finally { pr.Dispose(); }
                }
                System.Threading.Thread.Sleep(1000);
            }
            return app;
        }

        // ---------------------------------------------------------- tray menu ---

        public static void AddMenu(ToolStripItemCollection items)
        {
            // Adds one sign-in item per peer that needs a login, from a snapshot of Peers. pp is a
            // per-item copy for the click handler.
            foreach (var p in Peers.Where(x => x.NeedsLogin).ToList())
            {
                KPeer pp = p;
                items.Add("File access: sign in to " + p.Name + " (needs login)...", null, delegate { SignIn(pp); });
            }
            items.Add("Connection Keeper (file access, Claude)...", null, delegate { ShowPanel(); });
            // Checking the item pauses relaunching and saves the setting at once through
            // SetPaused.
            var pauseItem = new ToolStripMenuItem("Keeper: don't relaunch the Claude app (paused)") { Checked = Paused, CheckOnClick = true };
            pauseItem.CheckedChanged += delegate { SetPaused(pauseItem.Checked); };
            items.Add(pauseItem);
        }

        /// <summary>
        /// Reuses the panel unless there is none or it was closed, restores it from minimised and
        /// brings it forward. It then forces a cycle, which refreshes the panel again when it ends.
        /// </summary>
        public static void ShowPanel()
        {
            if (_panel == null || _panel.IsDisposed) _panel = new KeeperPanel();
            _panel.Show(); if (_panel.WindowState == FormWindowState.Minimized) _panel.WindowState = FormWindowState.Normal;
            _panel.Activate(); _panel.RefreshView();
            RunAsync(true);
        }

        /// <summary>
        /// Waits on the modal sign-in dialog, then forces a cycle whatever the dialog's result.
        /// </summary>
        public static void SignIn(KPeer p)
        {
            using (var dlg = new KeeperLogin(p)) dlg.ShowDialog();
            RunAsync(true);
        }
    }
}
