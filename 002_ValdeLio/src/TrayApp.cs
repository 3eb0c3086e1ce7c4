/*
 * Runs the tray side of ValdeLio: a Windows Forms timer polls the local service's /api/status
 * every 3 seconds on a pool thread, and the continuation on the UI thread stores the answer in
 * Status, repaints the icon and tooltip, raises balloons for new alerts and remaps network drives.
 * The context menu is rebuilt from the latest Status each time it opens, and its actions (repair,
 * away mode, pairing, joining a system, updates) send POSTs to the service off the UI thread and
 * report back through balloons. Status, _state and _needLogin are shared between the poll, the
 * menu and the drive mapper; _needLogin is concurrent because MapDrives fills it from pool
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ValdeLio
{
    // =============================================================
    // Tray
    // =============================================================
    public class TrayApp : ApplicationContext
    {
        /// <summary>
        /// The single tray icon; balloons from every part of this class go through it, so a balloon
        /// click always refers to the most recent one.
        /// </summary>
        private readonly NotifyIcon _ni;
        private readonly System.Windows.Forms.Timer _t;
        private readonly ContextMenuStrip _menu;
        /// <summary>
        /// Last decoded /api/status answer, or null when the last poll failed; the menu, dashboard
        /// and RepairAll all read this same field.
        /// </summary>
        public Dictionary<string, object> Status;
        public string StatusError;
        private Dashboard _dash;
        /// <summary>
        /// Keeps at most one status request in flight: it is set on the UI thread before the
        /// request and cleared in the UI continuation.
        /// </summary>
        private volatile bool _polling;
        /// <summary>
        /// Name of the icon currently painted; null makes the next poll repaint even if the state
        /// word is unchanged.
        /// </summary>
        private string _state = "grey";
        /// <summary>
        /// Highest alert id already handled; -1 means no poll has succeeded yet, so the first one
        /// only seeds it.
        /// </summary>
        private long _lastAlert = -1;
        /// <summary>
        /// Starts at MinValue so the first successful poll maps drives at once instead of after 30
        /// seconds.
        /// </summary>
        private DateTime _lastMap = DateTime.MinValue;
        /// <summary>
        /// Drive letter to "unc|user" for mappings that failed with a login-type error; each entry
        /// becomes a "Save share login" menu item.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _needLogin = new ConcurrentDictionary<string, string>();
        private bool _toldChoose;
        private UpdateForm _upd;

        /// <summary>
        /// Builds the menu and icon, starts polling, then starts the helper subsystems and the
        /// one-off update check; openDash shows the dashboard immediately.
        /// </summary>
        public TrayApp(bool openDash)
        {
            _menu = new ContextMenuStrip();
            _menu.Renderer = new NeonRenderer();
            _menu.Font = Th.MonoSafe(9f);
            _menu.ShowImageMargin = false;
            // The menu is rebuilt on every opening so it always reflects the latest Status.
            _menu.Opening += delegate { BuildMenu(); };
            _ni = new NotifyIcon();
            _ni.Icon = Th.TrayIcon("grey");
            _ni.Text = "ValdeLio - starting";
            _ni.Visible = true;
            _ni.ContextMenuStrip = _menu;
            _ni.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowDash();
            };
            // Keeper.Mine marks the last balloon as Keeper's; that flag is cleared and Keeper's
            // panel opened, otherwise the click opens the dashboard.
            _ni.BalloonTipClicked += delegate
            {
                if (Keeper.Mine) { Keeper.Mine = false; Keeper.ShowPanel(); return; }
                ShowDash();
            };
            _t = new System.Windows.Forms.Timer();
            // A status request can take up to 4 seconds, longer than this interval; Poll skips
            // ticks while one is still running.
            _t.Interval = 3000;
            _t.Tick += delegate { Poll(); };
            _t.Start();
            // Polls once right away so status is not blank until the first tick.
            Poll();
            Adb.StartWatchdog();
            PhoneMouse.Start();
            Roam.Start();
            InputAgent.Start();
            UsbAdbHelper.Start();
            AppInstaller.Start();
            Keeper.Start(this);
            DogPackRelay.Start();
            PolicePopup.Start();
            StartupUpdateCheck();     // once, 3s after launch - only when auto-update is on

            if (openDash) ShowDash();
        }

        // One silent check at startup. Prompts only if auto-update is currently ticked;
        // otherwise it stays out of the way (the manual check is always there).
        private void StartupUpdateCheck()
        {
            // One-shot timer: on its first tick it stops and disposes itself, so the check runs
            // exactly once on the UI thread, and the auto-update setting is read at that moment,
            // not at launch.
            var t = new System.Windows.Forms.Timer();
            t.Interval = 3000;
            t.Tick += delegate
            {
                t.Stop(); t.Dispose();
                if (!TrayUpd.AutoOn) return;
                // false marks this as an automatic check, which surfaces only when there is an
                // update to prompt for.
                CheckForUpdates(false);
            };
            t.Start();
        }

        // Apply an update via the service's /api/update.
        // Dev feed: never touch the service.
        private void InstallUpdate(string latest)
        {
            // On the dev feed only a balloon is shown and nothing is posted.
            if (TrayUpd.DevFeed())
            {
                _ni.ShowBalloonTip(6000, "ValdeLio (dev)",
                    "Dev feed: would ask the service to install "
                    + latest + ". Nothing was installed.",
                    ToolTipIcon.Info);
                return;
            }
            _ni.ShowBalloonTip(6000, "ValdeLio",
                "Installing ValdeLio " + latest + " in the background. The link drops for about 20 seconds.",
                ToolTipIcon.Info);
            // The install request may take up to 180000 ms, so it runs on a pool thread and the
            // result comes back on the UI context.
            Task.Run(() => ApiC.Post("/api/update", J.N("device", "self"), 180000))
                .ContinueWith(t =>
                {
                    // A faulted task yields r = null, and the note then falls back to the
                    // exception's base message.
                    var r = t.Exception == null ? t.Result : null;
                    // The note prefers msg, then error, then the ok flag: {ok:false, output:"x"}
                    // with neither msg nor error gives "update failed: x".
                    string note = r != null
                        ? (J.S(r, "msg") ?? J.S(r, "error")
                           ?? (J.B(r, "ok", false) ? "update started" : "update failed: " + J.S(r, "output")))
                        : t.Exception.GetBaseException().Message;
                    _ni.ShowBalloonTip(8000, "ValdeLio update", note,
                        r != null && J.B(r, "ok", false) ? ToolTipIcon.Info : ToolTipIcon.Warning);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        // Update check. The fetch is a web request that can hang for seconds, so it
        // runs off the UI thread and the answer comes back on it.
        public void CheckForUpdates(bool manual)
        {
            // A failed fetch becomes a null result; Decide turns result, manual flag and skipped
            // version into a keyword, and only "prompt" opens the update window.
            Task.Run(() => TrayUpd.Check()).ContinueWith(t =>
            {
                var res = t.Exception == null ? t.Result : null;
                string what = TrayUpd.Decide(res, manual, TrayUpd.Skip);
                if (what == "prompt") { ShowUpdate(res); return; }
                if (manual) // auto checks stay quiet unless there is something to say
                    _ni.ShowBalloonTip(6000, "ValdeLio", TrayUpd.Words(what, res),
                        what == "offline" ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ShowUpdate(Dictionary<string, object> v)
        {
            // At most one update window: if one is open it is brought forward instead of opening
            // another.
            if (_upd != null && !_upd.IsDisposed) { _upd.Activate(); return; }
            string latest = J.S(v, "latest");
            _upd = new UpdateForm(v);
            // latest is captured when the form is created, so Install and Skip act on the version
            // the form shows.
            _upd.Install += delegate { InstallUpdate(latest); };
            _upd.Skipped += delegate { TrayUpd.Set("skipVersion", latest); };
            _upd.Show();
        }
        private void Poll()
        {
            // The restart signal is checked on every tick, even when a request is still in flight.
            if (ApiC.TakeSignal()) ShowDash(); // another instance was started: show this window
            if (_polling) return;
            _polling = true;
            // Exceptions are turned into an error message here, so reading t.Result in the
            // continuation never throws.
            Task.Run(() =>
            {
                Dictionary<string, object> st = null;
                string err = null;
                try { st = ApiC.Get("/api/status", 4000); }
                catch (Exception e) { err = e.GetBaseException().Message; }
                return Tuple.Create(st, err);
            }).ContinueWith(t =>
            {
                // Runs on the UI thread; clearing the flag first lets the next tick poll again
                // even if something below fails.
                _polling = false;
                Status = t.Result.Item1;
                StatusError = t.Result.Item2;
                // No answer means red; otherwise the server's state word, with grey when it has
                // none.
                string newState = Status == null ? "red" : J.S(Status, "state", "grey");
                // Repainted when the node's role arrives, since the server has not
                // always answered at startup.
                if (Status != null)
                {
                    // Any role other than "hub" counts as a spoke, including a missing role
                    // (defaulted to "").
                    bool spoke = J.S(J.D(Status, "node"), "role", "") != "hub";
                    if (spoke != Th.Spoke)
                    {
                        Th.Spoke = spoke;
                        // Clearing _state makes the check below repaint the tray icon in the new
                        // spoke/hub look.
                        _state = null; // forces the next icon swap
                        if (_dash != null && !_dash.IsDisposed)
                            try { _dash.Icon = Th.TrayIcon("green"); } catch { }
                    }
                }
                if (newState != _state)
                {
                    _state = newState;
                    // The old icon is disposed only after the new one is assigned, so the tray
                    // never shows a disposed icon.
                    var old = _ni.Icon;
                    _ni.Icon = Th.TrayIcon(newState);
                    if (old != null) old.Dispose();
                }
                // Example tooltip: state green with one peer "Office" at 2 of 3 paths gives
                // "ValdeLio GREEN - Office 2/3 paths".
                string txt = Status == null ? ("ValdeLio service not responding (" + StatusError + ")")
                    : ("ValdeLio " + newState.ToUpper() + " - " +
                       string.Join(", ", J.A(Status, "peers").OfType<Dictionary<string, object>>()
                           .Select(p => J.S(p, "name") + " " + J.L(p, "up") + "/" + J.L(p, "expected") + " paths")));
                // Longer text is cut to 60 characters plus "...", 63 in all, which fits
                // NotifyIcon's tooltip limit; the try guards the setter.
                try { _ni.Text = txt.Length > 63 ? txt.Substring(0, 60) + "..." : txt; } catch { }
                // Let the phone watchdog see the latest status.
                try { Adb.NoteStatus(Status); } catch { }
                // A machine that has never been linked gets told once how to link it.
                try
                {
                    // Shown at most once per run: only for an unpaired node whose pairing status
                    // is "need-code", and _toldChoose is never reset.
                    if (!_toldChoose && Status != null
                        && J.S(J.D(Status, "node"), "role") == "unpaired")
                    {
                        // The indexer throws when "pairing" is absent; the surrounding catch
                        // swallows that and no balloon is shown.
                        var ps = Status["pairing"] as Dictionary<string, object>;
                        if ((ps != null ? J.S(ps, "status") : null) == "need-code")
                        {
                            _toldChoose = true;
                            _ni.ShowBalloonTip(15000, "ValdeLio is not linked yet",
                                "Right-click the ValdeLio icon: \"Join my ValdeLio system\" (type your main computer's code) " +
                                "or \"Make this PC my MAIN computer\".", ToolTipIcon.Info);
                        }
                    }
                }
                catch { }
                try
                {
                    if (Status != null)
                    {
                        Toasts();
                        // Drives are remapped at most every 30 seconds, on a pool thread with a
                        // list copied here on the UI thread.
                        if ((DateTime.Now - _lastMap).TotalSeconds > 30)
                        {
                            _lastMap = DateTime.Now;
                            var maps = J.A(Status, "mappings").OfType<Dictionary<string, object>>().ToList();
                            Task.Run(() => MapDrives(maps, false));
                        }
                    }
                }
                catch { }
                // A failed dashboard refresh is logged, not thrown, so it cannot stop later polls.
                try { if (_dash != null) _dash.UpdateFrom(Status, StatusError); } catch (Exception e) { try { Adb.Log("dashboard refresh failed: " + e); } catch { } }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void Say(string title, string text, ToolTipIcon icon)
        {
            // A 10-second balloon for callers outside this class.
            _ni.ShowBalloonTip(10000, title, text, icon);
        }

        private void Toasts()
        {
            var alerts = J.A(Status, "alerts").OfType<Dictionary<string, object>>().ToList();
            // First successful poll: _lastAlert is seeded with the highest id so the backlog is
            // not replayed, but non-info alerts under 3 minutes old still get a toast.
            if (_lastAlert < 0)
            {
                // Example: ids 4, 7 and 9 seed 9; an empty list seeds 0, so every later alert with
                // a positive id is shown.
                _lastAlert = alerts.Count == 0 ? 0 : alerts.Max(a => J.L(a, "id"));
                foreach (var a in alerts.Where(a => { DateTime ts; return DateTime.TryParse(J.S(a, "ts"), out ts) && (DateTime.Now - ts).TotalMinutes < 3 && J.S(a, "level") != "info"; }))
                    Toast(a);
                return;
            }
            // Later polls toast only ids above _lastAlert, oldest first, advancing it after each
            // so none is shown twice.
            foreach (var a in alerts.Where(a => J.L(a, "id") > _lastAlert).OrderBy(a => J.L(a, "id")))
            {
                Toast(a);
                _lastAlert = J.L(a, "id");
            }
        }

        // The balloon click goes to whatever balloon was shown last, so a plain
        // toast clears Keeper's claim on it.
        private void Toast(Dictionary<string, object> a)
        {
            Keeper.Mine = false;
            // "bad" shows an error icon, "warn" a warning, any other level info.
            string lvl = J.S(a, "level");
            _ni.ShowBalloonTip(10000, "ValdeLio: " + J.S(a, "title"), J.S(a, "text") ?? "",
                lvl == "bad" ? ToolTipIcon.Error : (lvl == "warn" ? ToolTipIcon.Warning : ToolTipIcon.Info));
        }

        /// <summary>
        /// Called on pool threads from Poll, RepairAll and the menu; verbose is true only for the
        /// manual remap, which may also move a reachable drive pointing elsewhere.
        /// </summary>
        public void MapDrives(List<Dictionary<string, object>> maps, bool verbose)
        {
            foreach (var mp in maps)
            {
                string letter = J.S(mp, "letter"), ip = J.S(mp, "ip"), share = J.S(mp, "share");
                // Entries without a letter or share are skipped; those without an ip are skipped
                // just below.
                if (letter == null || share == null) continue;
                // Inspect what is there now BEFORE touching anything, so a drive that
                // is already right is not torn down and mapped again.
                string current = CurrentMapping(letter);
                // Reachability is probed only when Windows already has a mapping for the letter.
                bool reachable = current != null && Reachable(letter + "\\");
                if (ip == null) continue; // host's own local drive - nothing to map
                string unc = @"\\" + ip + @"\" + share;
                // The match ignores case, so a current "\\HOST\Media" satisfies a wanted
                // "\\HOST\media" and the drive is left alone.
                if (reachable && string.Equals(current, unc, StringComparison.OrdinalIgnoreCase))
                {
                    _needLogin.TryRemove(letter, out _);
                    continue; // already exactly as wanted - leave it alone
                }
                if (reachable && !verbose) continue; // mapped, just pointed elsewhere - only a manual remap moves it
                // The old mapping is deleted first so the new persistent one can take the letter.
                Cmd("net.exe", "use " + letter + " /delete /y");
                var r = Cmd("net.exe", "use " + letter + " " + unc + " /persistent:yes");
                if (r.Item1 == 0) { _needLogin.TryRemove(letter, out _); continue; }
                // A failure whose output contains one of these markers or "password" is recorded
                // for a saved login; a missing user ends up as an empty part after "|".
                if (r.Item2 != null && (r.Item2.Contains("1326") || r.Item2.Contains(" 86")
                    || r.Item2.Contains("password") || r.Item2.Contains("1219") || r.Item2.Contains(" 5 ")))
                    _needLogin[letter] = unc + "|" + J.S(mp, "user");
            }
        }

        // Windows' own record of where this drive letter points, stored per user.
        private static string CurrentMapping(string letter)
        {
            try
            {
                // Mapped drives sit under HKCU\Network by letter without the colon, so "Z:" reads
                // Network\Z; any failure counts as no mapping.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Network\" + letter.TrimEnd(':')))
                    return k == null ? null : k.GetValue("RemotePath") as string;
            }
            catch { return null; }
        }

        // Probe off-thread with a timeout: a sleeping path made Directory.Exists
        // block for seconds.
        private static bool Reachable(string path)
        {
            var t = Task.Run(() => { try { return Directory.Exists(path); } catch { return false; } });
            // After 4 seconds without an answer the path counts as unreachable, and the probe task
            // is left to finish on its own.
            return t.Wait(4000) && t.Result;
        }

        /// <summary>
        /// Returns the exit code with stdout and stderr joined; if the process cannot be started,
        /// -1 with the exception message.
        /// </summary>
        private static Tuple<int, string> Cmd(string exe, string a)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(exe, a) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true }))
                {
                    // Without a parent console these tools can block forever (net use
                    // prompts on the dead handle), so stdin is closed right away.
                    p.StandardInput.Close();
                    // Both pipes are read while waiting, so a child that fills its output buffer
                    // cannot block and the 20 s limit holds.
                    var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
                    // Waits at most 20 seconds; reading ExitCode of a process that is still
                    // running throws, which lands in the catch as -1.
                    p.WaitForExit(20000);
                    return Tuple.Create(p.ExitCode, so.Result + se.Result);
                }
            }
            catch (Exception e) { return Tuple.Create(-1, e.Message); }
        }

        // Values pasted into a cmd.exe line must not carry shell metacharacters.
        private static bool CmdSafe(string s)
        {
            // Null counts as safe because SaveLogin handles a null user by asking for the account
            // instead.
            return s == null || s.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' }) < 0;
        }

        public void SaveLogin(string letter)
        {
            // Does nothing unless this letter failed with a login-type error in MapDrives.
            string info; if (!_needLogin.TryGetValue(letter, out info)) return;
            // The host is the first segment of the UNC path: "\\HOST\Media" gives "HOST".
            string[] sp = info.Split('|'); string unc = sp[0]; string host = unc.TrimStart('\\').Split('\\')[0];
            // The empty user left by a mapping without one is treated as no user.
            string user = sp.Length > 1 && sp[1] != "" ? sp[1] : null;
            if (!CmdSafe(letter) || !CmdSafe(unc) || !CmdSafe(user)) return;
            // cmdkey /pass asks for the password in the console; with no known user, set /p asks
            // for the account and call expands %U% only when that command runs. The share is then
            // remapped, and pause keeps the window open to read the result.
            string script = "echo ValdeLio: save the login for " + unc + " (stored in Windows Credential Manager, not in ValdeLio) & "
                + (user != null ? ("cmdkey /add:" + host + " /user:" + user + " /pass")
                                : ("set /p U=Account for " + host + " (e.g. TVPC\\link): & call cmdkey /add:" + host + " /user:%U% /pass"))
                + " & net use " + letter + " /delete /y >nul 2>&1 & net use " + letter + " " + unc + " /persistent:yes & pause";
            // Shell execute opens a visible console so the user can type into the prompts.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c " + script) { UseShellExecute = true });
        }

        public static string RustDeskExe(Dictionary<string, object> st)
        {
            // Tries the path the service reports, then a per-user install, then Program Files;
            // returns the first that exists, or null.
            return new List<string> {
                st != null ? J.S(st, "rustdesk") : null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\RustDesk-Client\rustdesk.exe"),
                @"C:\Program Files\RustDesk\rustdesk.exe"
            }.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
        }

        public void OpenScreen(Dictionary<string, object> peer)
        {
            // Direct-IP screen connection.
            string ip = J.S(peer, "bestIp"); string nm = J.S(peer, "name");
            // Without a direct IP nothing is launched; the message adds a note when the peer's
            // best path is the relay.
            if (ip == null)
            {
                LinkMsg.Show(nm + " has no direct path right now (cable/LAN/Tailscale)." +
                    (J.S(peer, "best") == "relay" ? "\nIt is reachable through the internet relay, but RustDesk direct-IP needs a direct path (Phase 3: own RustDesk server on the VPS)." : ""), "ValdeLio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string rd = RustDeskExe(Status);
            if (rd == null) { LinkMsg.Show("RustDesk not found on this PC.", "ValdeLio"); return; }
            // Starts the remote-screen client connecting straight to the peer's best IP.
            Process.Start(new ProcessStartInfo(rd, "--connect " + ip) { UseShellExecute = false });
        }

        public void RepairAll()
        {
            // Repairs this PC first, then each peer with a known best path, one after another,
            // each allowed up to 180 seconds.
            Task.Run(() =>
            {
                var lines = new List<string>();
                var own = ApiC.Post("/api/repair", J.N("device", "self"), 180000);
                lines.Add("This PC: " + Fixed(own));
                foreach (var p in ((Status == null ? null : J.A(Status, "peers")) ?? new object[0]).OfType<Dictionary<string, object>>().Where(p => J.S(p, "best") != null))
                {
                    var r = ApiC.Post("/api/repair", J.N("device", J.S(p, "id")), 180000);
                    lines.Add(J.S(p, "name") + ": " + Fixed(r));
                }
                var maps = ((Status == null ? null : J.A(Status, "mappings")) ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
                // Remaps drives without moving ones that already point elsewhere, then the
                // collected lines become the balloon text.
                MapDrives(maps, false);
                return string.Join("\n", lines);
            }).ContinueWith(t => _ni.ShowBalloonTip(8000, "ValdeLio repair done",
                t.Exception == null ? t.Result : t.Exception.GetBaseException().Message, ToolTipIcon.Info),
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        public static string Fixed(Dictionary<string, object> r)
        {
            // Example: {fixed:["a"], checks:[{name:"b",state:"down"}]} gives "fixed: a | still:
            // b=down"; an error field wins over both.
            if (r == null) return "no answer";
            if (J.S(r, "error") != null) return "ERROR " + J.S(r, "error");
            var fixedList = J.A(r, "fixed").Select(x => x.ToString()).ToList();
            var bad = J.A(r, "checks").OfType<Dictionary<string, object>>().Where(c => J.S(c, "state") != "ok")
                .Select(c => J.S(c, "name") + "=" + J.S(c, "state")).ToList();
            return (fixedList.Count > 0 ? "fixed: " + string.Join("; ", fixedList) : "nothing needed fixing")
                   + (bad.Count > 0 ? " | still: " + string.Join(", ", bad) : "");
        }

        private void BuildMenu()
        {
            // The menu is rebuilt from scratch on every opening, using Status as it stands now.
            _menu.Items.Clear();
            var node = Status == null ? null : J.D(Status, "node");
            // Header reads "ValdeLio · name (role) · state", with "?" for a missing name or role.
            var head = new ToolStripMenuItem("ValdeLio  ·  " + ((node != null ? J.S(node, "name") : null) ?? "?") + "  (" + ((node != null ? J.S(node, "role") : null) ?? "?") + ")  ·  " + Th.StateWord(_state));
            head.Enabled = true;
            head.Tag = "head";
            head.Click += delegate { ShowDash(); };
            _menu.Items.Add(head);
            if (Status != null)
                _menu.Items.Add(new ToolStripMenuItem(Trunc(J.S(Status, "summary"), 90)) { Enabled = false });
            else
                _menu.Items.Add(new ToolStripMenuItem("service not responding") { Enabled = false });

            var peersM = ((Status == null ? null : J.A(Status, "peers")) ?? new object[0]).OfType<Dictionary<string, object>>();
            foreach (var p in peersM)
            {
                var item = new ToolStripMenuItem(J.S(p, "name") + "  " + J.L(p, "up") + "/" + J.L(p, "expected") + "   " + J.S(p, "pathLine")) { Enabled = true };
                var paths = J.D(p, "paths");
                // Paths are listed in this fixed order, whatever order the status lists them in.
                foreach (var kind in new[] { "cable", "lan", "ts", "hotspot", "bt", "relay" })
                {
                    var d = J.D(paths, kind);
                    if (d == null) continue;
                    // A path is shown only if it is expected, working, or has any IPs.
                    if (!(J.B(d, "expected", false) || J.B(d, "ok", false) || J.A(d, "ips").Length > 0)) continue;
                    // A working path shows a check mark and round-trip time, a standby one a
                    // circle, any other a cross with its error cut to 60 characters; a relay
                    // without an IP reads "via VPS".
                    item.DropDownItems.Add(new ToolStripMenuItem((J.B(d, "ok", false) ? "✓ " : (J.B(d, "standby", false) ? "○ " : "✗ ")) + J.S(d, "label") + "  " + (J.S(d, "ip") ?? (kind == "relay" ? "via VPS" : "-"))
                        + (J.B(d, "ok", false) ? ("  " + J.L(d, "rtt") + " ms") : (J.B(d, "standby", false) ? "  standby" : ("  " + Trunc(J.S(d, "err"), 60)))))
                    { Enabled = false });
                }
                _menu.Items.Add(item);
            }
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Open dashboard", null, delegate { ShowDash(); });
            _menu.Items.Add("Repair now (this PC + linked devices)", null, delegate { RepairAll(); });
            // The away switch appears only on a hub.
            if ((node != null ? J.S(node, "role") : null) == "hub")
            {
                // Away mode for POLICE, from the hub.
                bool awayNow = Status != null && J.B(Status, "policeAway", false);
                // The current away state is captured when the menu is built, and a click asks for
                // the opposite, then polls to refresh.
                var away = new ToolStripMenuItem(awayNow ? "AWAY is on - click when you're back" : "Away - let programs run, no POLICE pop-ups") { Checked = awayNow };
                away.Click += delegate
                {
                    Task.Run(() =>
                    {
                        // Errors become an error dictionary so the continuation can always read
                        // t.Result.
                        try { return ApiC.Post("/api/police/act", J.N("act", "away", "on", !awayNow, "from", "the tray menu"), 20000); }
                        catch (Exception ex) { return J.N("error", ex.Message); }
                    }).ContinueWith(t =>
                    {
                        var r = t.Result;
                        _ni.ShowBalloonTip(8000, "ValdeLio POLICE", Trunc(J.S(r, "msg") ?? J.S(r, "error") ?? "done", 250), ToolTipIcon.Info);
                        Poll();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                };
                _menu.Items.Add(away);
            }
            // Screen of a connected machine.
            var peersNow = ((Status == null ? null : J.A(Status, "peers")) ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
            if (peersNow.Count > 0)
            {
                var scr = new ToolStripMenuItem("Open screen");
                // Each item gets its own copy of the peer, so a click opens that peer's screen.
                foreach (var sp in peersNow) { var pp = sp; scr.DropDownItems.Add(J.S(sp, "name") + "  (" + (J.S(sp, "best") ?? "down") + ")", null, delegate { OpenScreen(pp); }); }
                _menu.Items.Add(scr);
            }
            // Phones that asked to pair here - approve by code, without opening a page.
            foreach (var pr in (Status?["pairing"] as object[] ?? new object[0]).OfType<Dictionary<string, object>>().Where(p => J.S(p, "status") == "pending").ToList())
            {
                // Here "pairing" is an array of requests and each pending one gets an approve
                // item; when it is an object instead, the line further down shows this machine's
                // own pairing state.
                var mine = pr;
                _menu.Items.Add("Approve pairing: " + J.S(pr, "name") + "  code " + J.S(pr, "code"), null, delegate
                {
                    // Approves only after the user confirms that the other device shows the same
                    // code.
                    if (LinkMsg.Show("Approve '" + J.S(mine, "name") + "'?\n\nOnly if that device shows code " + J.S(mine, "code"),
                        "ValdeLio pairing", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        // Off the UI thread, as the away switch above; a failure shows as a notice.
                        Task.Run(() =>
                        {
                            try { return ApiC.Post("/api/pair/approve", J.N("iid", J.S(mine, "iid")), 180000); }
                            catch (Exception ex) { return J.N("error", ex.Message); }
                        }).ContinueWith(t =>
                        {
                            // Only failures are announced; success shows up on the next poll.
                            if (J.S(t.Result, "error") != null) _ni.ShowBalloonTip(8000, "ValdeLio pairing", Trunc(J.S(t.Result, "error"), 250), ToolTipIcon.Warning);
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                });
            }
            // Shows the code to approve on the main computer when there is one, otherwise whether
            // this machine still needs a code or is still searching.
            var pair = Status?["pairing"] as Dictionary<string, object>;
            if (pair != null)
                _menu.Items.Add(new ToolStripMenuItem(J.S(pair, "code") != null
                    ? ("Pairing code: " + J.S(pair, "code") + " - approve on " + (J.S(pair, "hubName") ?? "your main computer"))
                    : (J.S(pair, "status") == "need-code" ? "Not linked yet - choose below" : "Looking for your main computer...")) { Enabled = false });
            if ((node != null ? J.S(node, "role") : null) == "unpaired")
            {
                _menu.Items.Add("Join my ValdeLio system (type the code)...", null, delegate { JoinSystem(); });
                _menu.Items.Add("Make this PC my MAIN computer...", null, delegate { MakeMain(); });
            }
            // One item per drive letter whose mapping needs a saved login.
            foreach (var kv in _needLogin.ToList())
            {
                string l = kv.Key; var info = kv.Value.Split('|');
                _menu.Items.Add("Save share login for " + l + " (" + info[0] + ")", null, delegate { SaveLogin(l); });
            }
            Keeper.AddMenu(_menu.Items);
            // The manual remap passes verbose true, so drives mapped elsewhere are moved too.
            _menu.Items.Add("Remap drives now", null, delegate { var maps = ((Status == null ? null : J.A(Status, "mappings")) ?? new object[0]).OfType<Dictionary<string, object>>().ToList(); Task.Run(() => MapDrives(maps, true)); });
            _menu.Items.Add("View log", null, delegate { ShowDash(); if (_dash != null) _dash.ShowTab("log"); });
            _menu.Items.Add("Check for updates", null, delegate { CheckForUpdates(true); });
            var auto = new ToolStripMenuItem("Check for updates automatically");
            auto.Checked = TrayUpd.AutoOn;
            auto.CheckOnClick = true;
            // Ticking the item saves autoUpdate at once; the startup check reads it on its next
            // launch.
            auto.CheckedChanged += delegate { TrayUpd.Set("autoUpdate", auto.Checked); };
            _menu.Items.Add(auto);
            _menu.Items.Add(new ToolStripSeparator());
            // Hides the icon and ends the tray's message loop.
            _menu.Items.Add("Hide tray icon (service keeps running)", null, delegate { _ni.Visible = false; ExitThread(); });
        }

        // Machine never linked: join another hub's system by typing its code, or
        // promote this PC to be its own hub that others join.
        private void JoinSystem()
        {
            // Blank or whitespace input cancels; otherwise the code is sent as typed and the
            // reply's msg, or else its error, is shown with an icon chosen by ok.
            string code = Prompt.Ask("Join my ValdeLio system",
                "Type the system code of YOUR main computer.\r\nIt is shown there in ValdeLio: DEVICES > ADD DEVICE (8 letters/numbers, e.g. ABCD-2345).", "");
            if (string.IsNullOrWhiteSpace(code)) return;
            try
            {
                var r = ApiC.Post("/api/system", J.N("action", "join", "code", code), 180000);
                LinkMsg.Show(J.S(r, "msg") ?? J.S(r, "error"), "ValdeLio", MessageBoxButtons.OK, J.B(r, "ok", false) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex) { LinkMsg.Show(ex.GetBaseException().Message, "ValdeLio"); }
        }

        private void MakeMain()
        {
            if (LinkMsg.Show("Make this PC the MAIN computer of a new ValdeLio system?\n\nIt gets its own system code. Your other PCs and phones join it by typing that code.\nDo this only on the computer that should control the others.",
                "ValdeLio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                var r = ApiC.Post("/api/system", J.N("action", "main"), 180000);
                // On success the new system code is copied to the clipboard; a clipboard failure
                // is ignored.
                if (J.B(r, "ok", false) && J.S(r, "code") != null)
                    try { Clipboard.SetText(J.S(r, "code")); } catch { }
                LinkMsg.Show((J.S(r, "msg") ?? J.S(r, "error")) + (J.B(r, "ok", false) ? "\n\n(The code is copied - paste it where you need it.)" : ""),
                    "ValdeLio", MessageBoxButtons.OK, J.B(r, "ok", false) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex) { LinkMsg.Show(ex.GetBaseException().Message, "ValdeLio"); }
        }

        /// <summary>
        /// Null gives "", and longer text is cut to n characters plus "...".
        /// </summary>
        private static string Trunc(string s, int n) { return s == null ? "" : (s.Length <= n ? s : s.Substring(0, n) + "..."); }
        private void ShowDash()
        {
            // A closed dashboard is recreated and filled at once from the last status instead of
            // waiting for the next poll.
            if (_dash == null || _dash.IsDisposed) { _dash = new Dashboard(this); _dash.UpdateFrom(Status, StatusError); }
            _dash.Show();
            if (_dash.WindowState == FormWindowState.Minimized) _dash.WindowState = FormWindowState.Normal;
            _dash.Activate();
        }

        protected override void ExitThreadCore()
        {
            // The icon is hidden before disposing so it does not stay behind in the tray.
            _ni.Visible = false;
            _ni.Dispose();
            base.ExitThreadCore();
        }
    }
}
