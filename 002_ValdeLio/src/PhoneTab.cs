/*
 * Builds the phone tab: every action runs an adb command through the Adb helper and shows its
 * outcome in a status line at the bottom. Sub-pages for apps, settings, files and the adb log are
 * built once in the constructor, but each loads its data only when first shown while a device is
 * connected. The `_loaded` set records which pages have loaded and is cleared when the device
 * changes. A two-second timer and the Adb.Changed event both run Tick, which refreshes the device
 * lists, status text and log view. Slow work goes through Bg, which runs it on a worker thread and
 * hands the result back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValdeLio
{
    // "Phone" tab: connection status, keys, screenshots and reboot, plus apps, settings (Wi-Fi, hotspot,
    // brightness, volume, timeout, rotation, Do Not Disturb), a file manager in /sdcard and the adb log.
    public class PhoneTab : Panel
    {
        public PhoneTab()
        {
            // Sizes go through Th.Px so fixed pixel values scale with the display setting used by
            // the rest of the UI.
            Dock = DockStyle.Fill;
            BackColor = Th.Bg;
            _status.Font = Th.MonoSafe(9f);
            _status.Height = Th.Px(30);
            _note.Font = Th.MonoSafe(8.5f);
            _note.Height = Th.Px(28);

            // Top row of one-shot phone actions; each either calls Key with an Android key code or
            // runs an Adb call through Bg, so the window never blocks while adb works.
            var top = Bar(
                B("OPEN SCREEN", Th.Cyan, () => Bg(Adb.OpenScreen, (string r) => Note(r ??
                    "Screen opened (window \"" + Adb.WindowTitleFor(Adb.Current) + "\")."))),
                B("SCREENSHOT", Th.Cyan, Screenshot),
                B("WAKE", Th.Green, () => Key(224, "wake")),
                B("LOCK", Th.Amber, () => Key(223, "lock")),
                B("HOME", Th.Cyan, () => Key(3, "home")),
                B("BACK", Th.Cyan, () => Key(4, "back")),
                B("RECONNECT ADB", Th.Green, () => Bg(() => Adb.Check(true), (string r) => Note(r))),
                B("REBOOT PHONE", Th.Red, RebootPhone));

            // Each sub-page gets a button in this strip and a hidden panel in _host; both
            // dictionaries use the same lowercase key, which is what ShowSub, Lazy and Tick look
            // up.
            var tabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Th.Px(38), BackColor = Th.Bg, Padding = new Padding(0, 2, 0, 0) };
            foreach (string t in new[] { "apps", "settings", "files", "adb log" })
            {
                var b = new NeonButton(t.ToUpperInvariant(), Th.Magenta);
                // Each click handler gets its own copy of the page key.
                string tt = t;
                b.Click += (s, e) => ShowSub(tt);
                tabs.Controls.Add(b);
                _subBtn[t] = b;
                var p = new Panel { Dock = DockStyle.Fill, BackColor = Th.Bg, Visible = false };
                _sub[t] = p;
                _host.Controls.Add(p);
            }
            BuildApps();
            BuildSettings();
            BuildFiles();
            BuildLog();
            // The mouse hand-off controls are built last because BuildMouse adds `_mdev`, which
            // Tick fills at the same time as `_dev`.
            var mouse = BuildMouse();

            // Switching device clears all per-device state: loaded flags, app and file lists, and
            // the folder (back to /sdcard/). Only the visible page reloads right away; the others
            // load when next shown.
            _dev.SelectionChangeCommitted += (s, e) =>
            {
                var sel = _dev.SelectedItem as ADev;
                if (sel == null) return;
                Adb.Select(sel);
                _loaded.Clear();
                _apps.Items.Clear();
                _files.Items.Clear();
                _dir = "/sdcard/";
                Note("Now working on " + sel.Label + ".");
                if (Visible && _cur != null) Lazy(_cur);
            };
            var bar = Bar(new Label { Text = "Device:", AutoSize = true, ForeColor = Th.Muted, Padding = new Padding(0, 7, 4, 0) }, _dev);

            // WinForms docks controls in reverse of the order they were added, so `bar` (added
            // last) sits at the very top, followed by status, top row, mouse rows and tabs, with
            // `_note` at the bottom and `_host` filling what is left.
            Controls.Add(_host);
            Controls.Add(_note);
            Controls.Add(tabs);
            Controls.Add(mouse);
            Controls.Add(top);
            Controls.Add(_status);
            Controls.Add(bar);
            // Tick runs once right away so the status line is filled before the first two-second
            // interval passes.
            _t.Tick += (s, e) => Tick();
            _t.Start();
            Tick();
            // BeginInvoke moves the refresh onto the UI thread, and only once a window handle
            // exists; any failure, such as the form closing, is swallowed.
            Adb.Changed += () => { try { if (IsHandleCreated) BeginInvoke(new Action(Tick)); } catch { } };
            ShowSub("apps");
        }

        /// <summary>
        /// Pages that are chosen while the tab is hidden only load when the tab becomes visible, so
        /// coming back to the tab picks up that pending load.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && _cur != null) Lazy(_cur);
        }

        /// <summary>
        /// Shows the panel and highlights the button for key t and hides the rest; an unknown key
        /// hides every panel.
        /// </summary>
        public void ShowSub(string t)
        {
            _cur = t;
            foreach (var kv in _sub) kv.Value.Visible = kv.Key == t;
            foreach (var kv in _subBtn) kv.Value.Selected(kv.Key == t);
            // Loading is skipped while the tab is hidden; OnVisibleChanged and Tick pick it up
            // later.
            if (Visible) Lazy(t);
        }

        /// <summary>
        /// Loads a page's data on first use. The adb log is local text and is redrawn on every
        /// call; the other pages reach the phone and load only once per device.
        /// </summary>
        void Lazy(string t)
        {
            if (t == "adb log")
            {
                // Marked loaded, so Tick redraws the log only when it has grown and leaves it alone otherwise.
                _loaded.Add(t);
                _logBox.Text = Adb.LogText();
                _logBox.SelectionStart = _logBox.TextLength;
                _logBox.ScrollToCaret();
                return;
            }
            // With no connected device, nothing is marked loaded, so Tick retries once Adb.Serial
            // appears.
            if (_loaded.Contains(t) || Adb.Serial == null) return;
            // The page is marked loaded before its background load finishes, so repeated Ticks do
            // not start a second load while the first is still running.
            _loaded.Add(t);
            if (t == "apps") LoadApps();
            else if (t == "settings") LoadSettings();
            else if (t == "files") LoadDir(_dir);
        }

        /// <summary>
        /// Runs on the UI thread every two seconds and on each Adb.Changed, so it only compares and
        /// redraws local state; it never starts adb work except through Lazy.
        /// </summary>
        void Tick()
        {
            if (IsDisposed) return;
            var devs = Adb.Devices;
            // A signature of serial=label pairs, for example "abc=Phone|xyz=Tablet", tells whether
            // the device list actually changed.
            string sig = string.Join("|", devs.Select(d => d.Serial + "=" + d.Label));
            // The lists are not rebuilt while either dropdown is open, since clearing Items would
            // close the open list under the user; the signature is not updated, so the rebuild
            // happens on a later Tick.
            if (sig != _devSig && !_dev.DroppedDown && !_mdev.DroppedDown)
            {
                _devSig = sig;
                foreach (var box in new[] { _dev, _mdev })
                {
                    box.BeginUpdate();
                    box.Items.Clear();
                    foreach (var d in devs) box.Items.Add(d);
                    box.EndUpdate();
                }
                var cur = Adb.Current;
                var md = Adb.MouseDev;
                // The selection is restored by serial; FindIndex gives -1 when the current device
                // has dropped out, which leaves the box empty.
                _dev.SelectedIndex = cur == null ? -1 : devs.FindIndex(d => d.Serial == cur.Serial);
                _mdev.SelectedIndex = md == null ? -1 : devs.FindIndex(d => d.Serial == md.Serial);
            }
            // The device picker stays locked while any Bg task is running, so a device switch
            // cannot happen halfway through an operation.
            _dev.Enabled = _busy == 0;
            _mstat.Text = PhoneMouse.Status;
            // Green when the mouse status starts with "ready" or the pointer is on the phone, red
            // when it starts with "error", muted otherwise.
            _mstat.ForeColor = PhoneMouse.Status.StartsWith("ready") || PhoneMouse.OnPhone ? Th.Green : PhoneMouse.Status.StartsWith("error") ? Th.Red : Th.Muted;
            bool on = Adb.Serial != null;
            // Amber marks a USB link that exists but is not yet authorized, to tell it apart from
            // no link at all (red).
            _status.ForeColor = on ? Th.Green : Adb.UsbState == "unauthorized" ? Th.Amber : Th.Red;
            _status.Text = (Adb.PhoneName ?? "Phone") + (Adb.Current?.Model != null ? " (" + Adb.Current.Model + ")" : "") +
                "   adb: " + (on ? "connected via " + Adb.Via : "not connected") +
                "   |   Wi-Fi adb " + (Adb.Wireless ?? "?") + " = " + (Adb.WifiState ?? "down") +
                "   USB = " + (Adb.UsbState == "unauthorized" ? "not allowed yet (tap Allow on the phone)" : Adb.UsbState ?? "not plugged") +
                (Adb.LastCheck > DateTime.MinValue ? "   |   checked " + Adb.LastCheck.ToString("HH:mm:ss") : "");
            // The log is copied again only when its length changes, so the caret and scroll
            // position are not reset every two seconds while the text stays the same.
            if (_cur == "adb log" && _sub["adb log"].Visible)
            {
                string l = Adb.LogText();
                if (l.Length != _logBox.TextLength)
                {
                    _logBox.Text = l;
                    _logBox.SelectionStart = _logBox.TextLength;
                    _logBox.ScrollToCaret();
                }
            }
            // Loads the current page once a connection appears if it was skipped earlier because
            // no device was present.
            if (on && Visible && _cur != null && !_loaded.Contains(_cur)) Lazy(_cur);
        }

        /// <summary>
        /// Builds a wrapping row docked to the top that grows to fit its controls; most toolbars in
        /// this tab use it.
        /// </summary>
        static FlowLayoutPanel Bar(params Control[] cs)
        {
            var f = new FlowLayoutPanel { Dock = DockStyle.Top, BackColor = Th.Bg, WrapContents = true, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 4, 0, 0) };
            f.Controls.AddRange(cs);
            return f;
        }

        /// <summary>
        /// Makes a coloured NeonButton that runs `a` on click.
        /// </summary>
        static NeonButton B(string t, Color c, Action a)
        {
            var b = new NeonButton(t, c);
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// A one-pixel border colour shows around `inner` through the padding of the wrapping
        /// panel.
        /// </summary>
        static Control Frame(Control inner) { return new Panel { Dock = DockStyle.Fill, BackColor = Th.Border, Padding = new Padding(1), Controls = { inner } }; }

        /// <summary>
        /// Line breaks are flattened so multi-line adb output fits the one-line status label; null
        /// becomes an empty note.
        /// </summary>
        void Note(string m) { if (!IsDisposed) _note.Text = (m ?? "").Replace("\r", " ").Replace("\n", "  "); }
        /// <summary>
        /// Information dialog owned by the tab's form.
        /// </summary>
        void Msg(string m) { LinkMsg.Show(FindForm(), m, "ValdeLio - phone", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        /// <summary>
        /// Yes/No warning dialog; only Yes counts as consent.
        /// </summary>
        bool Ask(string m) { return LinkMsg.Show(FindForm(), m, "ValdeLio - phone", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes; }

        // Run a phone task without freezing the window (every adb call can take seconds).
        void Bg<T>(Func<T> work, Action<T> ui)
        {
            // Bg must be called on the UI thread: FromCurrentSynchronizationContext captures that
            // thread so the continuation below can touch controls.
            Cursor = Cursors.WaitCursor;
            _busy++;
            _dev.Enabled = false;
            // `work` runs on the thread pool and must not touch controls; `ui` runs afterwards on
            // the UI thread.
            Task.Run(work).ContinueWith(t =>
            {
                Cursor = Cursors.Default;
                // The busy count is restored before the IsDisposed check, and Math.Max keeps it
                // from going below zero.
                _busy = Math.Max(0, _busy - 1);
                _dev.Enabled = _busy == 0;
                if (IsDisposed) return;
                // A failure in `work` is logged and shown as a note and `ui` is not called, so
                // callers only handle successful results.
                if (t.Exception != null) { Adb.Log("phone tab: " + t.Exception.GetBaseException()); Note("Error: " + t.Exception.GetBaseException().Message); return; }
                // Failures inside the UI callback get the same handling, so one bad parse does not
                // escape the timer or click that started it.
                try { ui(t.Result); } catch (Exception ex) { Adb.Log("phone tab: " + ex); Note("Error: " + ex.Message); }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Turns an adb result into a note: okText when the command succeeded and its output has
        /// none of the listed failure markers, otherwise "Failed: " and the result text.
        /// </summary>
        static string Res(Adb.Result r, string okText)
        {
            // Multiline makes ^Error match at the start of any output line, not only the first.
            return r.Ok && !Regex.IsMatch(r.Out, "Exception|^Error|aborted|Failure|No such file|Permission denied|Unknown package", RegexOptions.Multiline)
                ? okText : "Failed: " + r;
        }

        /// <summary>
        /// Sends an Android key event; the labels used in this tab pair 224 with wake, 223 with
        /// lock, 3 with home and 4 with back.
        /// </summary>
        void Key(int code, string what)
        {
            Bg(() => Adb.Sh("input keyevent " + code, 10000), r => Note(Res(r, "Sent " + what + ".")));
        }

        /// <summary>
        /// Asks first, and adds a stronger warning when USB is present but unauthorized, because
        /// after the reboot the text says only USB can turn wireless adb back on.
        /// </summary>
        void RebootPhone()
        {
            if (!Ask("Reboot the phone now?\n\nAfter a reboot Android 10 turns wireless adb off. ValdeLio turns it back on by itself while the phone is plugged into the main computer by USB (USB debugging must be allowed on the phone)." +
                     (Adb.UsbState == "unauthorized" ? "\n\nRIGHT NOW USB is NOT authorized - tap Allow on the phone first, or the PC loses control of the phone until you do." : "")))
                return;
            // The reboot result is not checked; the note always says the phone is rebooting.
            Bg(() => Adb.Cmd("reboot", 20000), r => Note("Phone is rebooting. The watchdog reconnects adb when it is back (about 1 minute)."));
        }

        /// <summary>
        /// Captures the phone screen as PNG over exec-out, saves it under Pictures\Phone and opens
        /// it.
        /// </summary>
        void Screenshot()
        {
            Bg(() =>
            {
                byte[] png = Adb.ExecOutBytes("screencap -p", 30000);
                // Anything shorter than 8 bytes, or not starting with the first two bytes of the
                // PNG signature, counts as no image; the message then tells a missing connection
                // apart from an empty capture.
                if (png == null || png.Length < 8 || png[0] != 137 || png[1] != 80) return "Failed: " + (Adb.Serial == null ? Adb.NotConnected() : "no image from the phone");
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Phone");
                Directory.CreateDirectory(dir);
                // The file name uses the local time to the second, for example
                // phone-20240101-120000.png; two captures in the same second would share a name.
                string p = Path.Combine(dir, "phone-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                File.WriteAllBytes(p, png);
                // Opening the image is best-effort; the saved path is reported either way.
                try { Process.Start(p); } catch { }
                return "Screenshot saved: " + p;
            }, r => Note(r));
        }

        // One device takes the mouse hand-off: the phone monitor, or past an edge of the main computer.
        Control BuildMouse()
        {
            // Builds two rows: mode, target device, actions and speed on the first; options and
            // live status on the second.
            var lab = new Label { Text = "Mouse onto phone:", AutoSize = true, ForeColor = Th.Muted, Padding = new Padding(0, 7, 4, 0) };
            var edge = Combo("off", "phone monitor (Display settings)", "past the main computer's LEFT edge (MWB wrap!)",
                "past the main computer's RIGHT edge (MWB/TVPC!)", "past the main computer's TOP edge", "past the main computer's BOTTOM edge");
            edge.Width = Th.Px(320);
            // The saved edge is mapped back to an index; an unknown value gives -1, which Math.Max
            // turns into 0 ("off").
            edge.SelectedIndex = Math.Max(0, Array.IndexOf(EdgeKeys, PhoneMouse.Edge));
            // Combo index i maps to EdgeKeys[i], so the combo items and EdgeKeys must stay in the
            // same order.
            edge.SelectedIndexChanged += (s, e) =>
            {
                PhoneMouse.Edge = EdgeKeys[edge.SelectedIndex];
                Adb.SaveState();
                // The status is set before ApplyMode so the label shows "connecting..." at once;
                // Tick then shows whatever PhoneMouse reports.
                PhoneMouse.Status = PhoneMouse.Edge == "off" ? "off" : "connecting...";
                PhoneMouse.ApplyMode();
            };
            var speedLab = new Label { Text = "edge speed", AutoSize = true, ForeColor = Th.Muted, Padding = new Padding(6, 7, 2, 0) };
            var spd = Combo("1", "2", "3", "4", "5", "6");
            spd.Width = Th.Px(50);
            // Speed 1..6 maps to index 0..5, with out-of-range saved values clamped, for example 9
            // becomes index 5.
            spd.SelectedIndex = Math.Max(0, Math.Min(5, PhoneMouse.Speed - 1));
            spd.SelectedIndexChanged += (s, e) => { PhoneMouse.Speed = spd.SelectedIndex + 1; Adb.SaveState(); };
            // Jump does nothing except show a hint while the mode is "off".
            var jump = B("Jump (Ctrl+Alt+M)", Th.Magenta, () => { if (PhoneMouse.Edge == "off") { Note("Pick a mode first."); return; } PhoneMouse.Jump(); });
            // Helper for option checkboxes: each change calls the setter and saves state right
            // away.
            Func<string, bool, Action<bool>, CheckBox> chk = (t, v, set) =>
            {
                var c = new CheckBox { Text = t, Checked = v, AutoSize = true, ForeColor = Th.Text, Padding = new Padding(6, 4, 0, 0) };
                c.CheckedChanged += (s, e) => { set(c.Checked); Adb.SaveState(); };
                return c;
            };
            // Starts this program again elevated with --vdd-install; Process.Start throws if the
            // user declines the elevation prompt, which lands in the catch and is shown as a note.
            var install = B("INSTALL PHONE MONITOR", Th.Green, () =>
            {
                try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--vdd-install") { UseShellExecute = true, Verb = "runas" }); Note("Windows asks for permission (UAC), then for the driver (publisher SignPath Foundation / Virtual Display Driver) - say Yes/Install."); }
                catch (Exception ex) { Note("Not installed: " + ex.Message); }
            });
            var dset = B("DISPLAY SETTINGS", Th.Cyan, () => { try { Process.Start("ms-settings:display"); } catch { } });
            _mdev.Width = Th.Px(200);
            // Picking a mouse device only affects the hand-off target; the device this tab works
            // on stays as chosen in `_dev`.
            _mdev.SelectionChangeCommitted += (s, e) =>
            {
                var sel = _mdev.SelectedItem as ADev;
                if (sel == null) return;
                Adb.SelectMouse(sel);
                PhoneMouse.Status = "connecting to " + sel.Name + "...";
                PhoneMouse.ApplyMode();
            };
            var tolab = new Label { Text = "to", AutoSize = true, ForeColor = Th.Muted, Padding = new Padding(0, 7, 2, 0) };
            // Row order here is left to right as shown.
            var row1 = Bar(lab, edge, tolab, _mdev, jump, install, dset, speedLab, spd);
            var row2 = Bar(chk("rotate the phone monitor with the phone", PhoneMouse.AutoRotate, v => PhoneMouse.AutoRotate = v),
                chk("keep windows off the phone monitor", PhoneMouse.KeepWindowsOff, v => PhoneMouse.KeepWindowsOff = v),
                chk("show the phone's picture on it (mirror)", PhoneMouse.Mirror, v => PhoneMouse.Mirror = v),
                _mstat);
            // With docking in reverse of add order, row1 ends up above row2.
            return new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Th.Bg, Controls = { row2, row1 } };
        }

        // ---------------- apps ----------------

        void BuildApps()
        {
            _apps.Columns.Add("Package", 380);
            _apps.Columns.Add("Version", 150);
            _apps.Columns.Add("Type", 80);
            _apps.Columns.Add("State", 90);
            _apps.Columns.Add("Note", 300);
            // Column widths are given at 100% scale and converted with Th.Px afterwards.
            foreach (ColumnHeader c in _apps.Columns) c.Width = Th.Px(c.Width);
            // Package names are cyan, "disabled" in the State column is amber, and any non-empty
            // Note is magenta; null keeps the default colour.
            _apps.CellColor = (it, col) => col == 0 ? Th.Cyan : col == 3 && it.SubItems[3].Text == "disabled" ? Th.Amber : col == 4 && it.SubItems[4].Text.Length > 0 ? Th.Magenta : null;
            _apps.AllowDrop = true;
            _apps.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Only .apk files in a drop are installed; other files are ignored, and a drop with no
            // .apk only shows a hint.
            _apps.DragDrop += (s, e) =>
            {
                var apks = ((string[])e.Data.GetData(DataFormats.FileDrop)).Where(f => f.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (apks.Length > 0) Install(apks);
                else Note("Drop .apk files here to install them.");
            };
            _apps.DoubleClick += (s, e) => AppAct("open");
            _filter.BackColor = Th.Field;
            _filter.ForeColor = Th.Text;
            _filter.Width = Th.Px(180);
            // Filtering works on the rows already loaded and does not reach the phone.
            _filter.TextChanged += (s, e) => FillApps();
            _sys.ForeColor = Th.Muted;
            // Showing system apps needs a second package query, so toggling reloads from the
            // phone.
            _sys.CheckedChanged += (s, e) => LoadApps();
            var lab = new Label { Text = "filter:", AutoSize = true, ForeColor = Th.Muted, Padding = new Padding(4, 6, 0, 0) };
            var bar = Bar(
                B("REFRESH", Th.Cyan, LoadApps),
                B("INSTALL APK...", Th.Green, PickApk),
                B("OPEN", Th.Cyan, () => AppAct("open")),
                B("FORCE STOP", Th.Amber, () => AppAct("stop")),
                B("DISABLE", Th.Amber, () => AppAct("disable")),
                B("ENABLE", Th.Green, () => AppAct("enable")),
                B("UNINSTALL", Th.Red, () => AppAct("uninstall")),
                lab, _filter, _sys);
            _sub["apps"].Controls.Add(Frame(_apps));
            _sub["apps"].Controls.Add(bar);
        }

        /// <summary>
        /// Builds the app table from separate package queries plus a version dump, all in one
        /// background task.
        /// </summary>
        void LoadApps()
        {
            // The checkbox is read on the UI thread before the work starts, since the worker must
            // not touch controls.
            bool sys = _sys.Checked;
            Bg(() =>
            {
                var u = Adb.Sh("pm list packages -3", 30000);
                // Only a failed user-app query aborts the load; the disabled and version queries
                // may fail and just leave their columns empty.
                if (!u.Ok) throw new Exception(u.ToString());
                // With system apps off, `s` stays null and the `list` helper below treats it as an
                // empty list.
                Adb.Result s = sys ? Adb.Sh("pm list packages -s", 30000) : null;
                var dis = Adb.Sh("pm list packages -d", 30000);
                // The grep keeps only the "Package [name]" header lines and the versionName lines,
                // so each versionName belongs to the last header seen before it.
                var vs = Adb.Sh("dumpsys package packages | grep -E '^  Package \\[|versionName='", 60000);
                var ver = new Dictionary<string, string>();
                string cur = null;
                foreach (string l in vs.Out.Split('\n'))
                {
                    Match mm = Regex.Match(l, @"^\s+Package \[([^\]]+)\]");
                    if (mm.Success) { cur = mm.Groups[1].Value; continue; }
                    mm = Regex.Match(l, @"versionName=(.*)$");
                    // Only the first versionName per package is kept, which ignores any later
                    // entries for the same package.
                    if (mm.Success && cur != null && !ver.ContainsKey(cur)) ver[cur] = mm.Groups[1].Value.Trim();
                }
                // Keeps lines such as "package:com.example.app" and strips the 8-character prefix
                // to get the bare name.
                Func<Adb.Result, IEnumerable<string>> list = r => r == null ? new string[0] : r.Out.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("package:")).Select(x => x.Substring(8));
                var disabled = new HashSet<string>(list(dis));
                // Each row is [package, version, user/system, enabled/disabled, note]; FillApps,
                // AppAct and the colour rule read these fixed positions.
                return list(u).Select(p => new[] { p, "user" })
                    .Concat(list(s).Select(p => new[] { p, "system" }))
                    .Select(x => new[] { x[0], ver.ContainsKey(x[0]) ? ver[x[0]] : "", x[1],
                        disabled.Contains(x[0]) ? "disabled" : "enabled",
                        Adb.Protected.Contains(x[0]) ? "protected (not changed from here)" : "" })
                    .OrderBy(x => x[2] == "system").ThenBy(x => x[0]).ToList();
            }, rows =>
            {
                _appRows = rows;
                FillApps();
                Note(rows.Count(r => r[2] == "user") + " user apps" + (sys ? ", " + rows.Count(r => r[2] == "system") + " system apps" : "") + ". Drop .apk files on the list to install.");
            });
        }

        /// <summary>
        /// Rebuilds the visible list from `_appRows` using a case-insensitive substring filter on
        /// the package name.
        /// </summary>
        void FillApps()
        {
            string f = _filter.Text.Trim();
            // The selection is remembered by package name and set again on the rebuilt item, so
            // filtering does not lose the chosen app.
            string sel = _apps.SelectedItems.Count > 0 ? _apps.SelectedItems[0].Text : null;
            _apps.BeginUpdate();
            _apps.Items.Clear();
            foreach (var r in _appRows.Where(r => f.Length == 0 || r[0].IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var it = new ListViewItem(r) { Tag = r[0] };
                if (r[0] == sel) it.Selected = true;
                _apps.Items.Add(it);
            }
            _apps.EndUpdate();
        }

        void PickApk()
        {
            using (var d = new OpenFileDialog { Filter = "Android apps (*.apk)|*.apk", Multiselect = true, Title = "Install on the phone" })
                if (d.ShowDialog(FindForm()) == DialogResult.OK) Install(d.FileNames);
        }

        /// <summary>
        /// Installs the APKs one after another in a single background task, then reloads the app
        /// list.
        /// </summary>
        void Install(string[] files)
        {
            Note("Installing " + files.Length + " app(s)...");
            Bg(() => string.Join("  |  ", files.Select(f =>
            {
                // -r allows replacing an installed app; each install may take up to ten minutes.
                string r = Adb.Cmd("install -r " + Adb.Q(f), 600000).ToString();
                // Success is judged by "Success" in the output; on failure only the last output
                // line is shown, for example "a.apk: FAILED <last line>".
                return Path.GetFileName(f) + ": " + (r.Contains("Success") ? "installed" : "FAILED " + r.Split('\n').Last().Trim());
            })), res => { Note(res); LoadApps(); });
        }

        /// <summary>
        /// Runs the chosen action on the selected app; `what` is one of open, stop, enable, disable
        /// or uninstall.
        /// </summary>
        void AppAct(string what)
        {
            var it = _apps.SelectedItems.Count > 0 ? _apps.SelectedItems[0] : null;
            if (it == null) { Note("Select an app first."); return; }
            string pkg = (string)it.Tag;
            bool sys = it.SubItems[2].Text == "system";
            // Protected packages can still be opened or enabled, but every action that would stop
            // or remove them is refused here.
            if (what != "open" && what != "enable" && Adb.Protected.Contains(pkg))
            {
                Msg(pkg + " is protected: ValdeLio never uninstalls, disables or force-stops it (Cedar Home / Face / ValdeLio itself).");
                return;
            }
            string cmd, done;
            switch (what)
            {
                // Launches the app by sending one launcher event to that package.
                case "open": cmd = "monkey -p " + pkg + " -c android.intent.category.LAUNCHER 1"; done = "Opened " + pkg + "."; break;
                case "stop": cmd = "am force-stop " + pkg; done = "Force-stopped " + pkg + "."; break;
                case "enable": cmd = "pm enable " + pkg; done = "Enabled " + pkg + "."; break;
                case "disable":
                    if (!Ask("Disable " + pkg + "?" + (sys ? "\n\nThis is a SYSTEM app. Disabling the wrong one can break the phone (you can ENABLE it again here)." : "")))
                        return;
                    // The system-app warning is added only for system packages; the command
                    // disables the app for user 0.
                    cmd = "pm disable-user --user 0 " + pkg; done = "Disabled " + pkg + "."; break;
                case "uninstall":
                    // Uninstall is refused for system apps and needs confirmation otherwise; it
                    // runs its own Bg with a Success check and returns before the shared command
                    // below.
                    if (sys) { Msg(pkg + " is a system app - it can't be uninstalled. Use DISABLE instead."); return; }
                    if (!Ask("Uninstall " + pkg + " from the phone?\n\nIts data is deleted too.")) return;
                    Bg(() => Adb.Cmd("uninstall " + pkg, 120000), r => { Note(r.Out.Contains("Success") ? "Uninstalled " + pkg + "." : "Failed: " + r); LoadApps(); });
                    return;
                default: return;
            }
            // Only enable and disable change the State column, so only they reload the list.
            Bg(() => Adb.Sh(cmd, 60000), r => { Note(Res(r, done)); if (what == "enable" || what == "disable") LoadApps(); });
        }

        // ---------------- settings ----------------

        static readonly string[] EdgeKeys = { "off", "display", "left", "right", "top", "bottom" };

        /// <summary>
        /// Slider from 0 to max with no ticks; the brightness slider uses 255 and the volume
        /// sliders start at 15.
        /// </summary>
        static TrackBar Track(int max) { return new TrackBar { Minimum = 0, Maximum = max, Width = Th.Px(300), TickStyle = TickStyle.None, BackColor = Th.Bg, AutoSize = false, Height = Th.Px(28) }; }

        /// <summary>
        /// Read-only dropdown list in the theme's colours.
        /// </summary>
        static ComboBox Combo(params string[] items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Th.Field, ForeColor = Th.Text, Width = Th.Px(240) };
            c.Items.AddRange(items);
            return c;
        }
        /// <summary>
        /// Protocol words for the Do Not Disturb modes, in the same order as the items of `_dnd`;
        /// the index of one is the index of the other.
        /// </summary>
        static readonly string[] DndModes = { "off", "priority", "alarms", "none" };

        /// <summary>
        /// Lays out one row per setting: name, current value read from the phone, and the controls
        /// that change it.
        /// </summary>
        void BuildSettings()
        {
            var tl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoScroll = true, BackColor = Th.Bg, Padding = new Padding(4, 8, 0, 0) };
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Th.Px(190)));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Th.Px(300)));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Each row adds exactly three cells, so the three-column table fills label, value and
            // controls across one line; the value label is stored in _val under `key` for
            // LoadSettings.
            Action<string, string, Control[]> row = (key, name, cs) =>
            {
                var l = new Label { Text = name, AutoSize = true, ForeColor = Th.Cyan, Padding = new Padding(0, 7, 0, 0) };
                var v = new Label { Text = "-", AutoSize = true, ForeColor = Th.Text, Padding = new Padding(0, 7, 0, 0), Font = Th.MonoSafe(9f) };
                _val[key] = v;
                var h = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Th.Bg, Margin = new Padding(0) };
                h.Controls.AddRange(cs);
                tl.Controls.Add(l);
                tl.Controls.Add(v);
                tl.Controls.Add(h);
            };
            row.Invoke("wifi", "Wi-Fi", new Control[] { B("ON", Th.Green, () => Wifi(true)), B("OFF", Th.Red, () => Wifi(false)) });
            row.Invoke("ap", "Mobile hotspot", new Control[] { B("ON", Th.Green, () => Hotspot(true)), B("OFF", Th.Red, () => Hotspot(false)), B("OPEN PAGE", Th.Cyan, () => Set("am start -n 'com.android.settings/.Settings$WifiApSettingsActivity'", "Hotspot page opened on the phone (OPEN SCREEN to see it).")) });
            // Brightness is sent on mouse or key release, so one drag sends one command instead of
            // one per step.
            _bri.MouseUp += (s, e) => SetBri();
            _bri.KeyUp += (s, e) => SetBri();
            // _filling keeps the checkbox from sending a command when LoadSettings sets it from
            // the phone.
            _briAuto.CheckedChanged += (s, e) => { if (!_filling) Set("settings put system screen_brightness_mode " + (_briAuto.Checked ? 1 : 0), "Auto brightness " + (_briAuto.Checked ? "on." : "off.")); };
            row.Invoke("bri", "Brightness", new Control[] { _bri, _briAuto });
            // Each pair is an audio stream number and the label shown for it; the same numbers
            // appear in the ReadAll loop.
            foreach (var stream in new[] { Tuple.Create(3, "Media volume"), Tuple.Create(2, "Ring volume"), Tuple.Create(5, "Notification volume"), Tuple.Create(4, "Alarm volume") })
            {
                var tb = Track(15);
                int streamId = stream.Item1;
                string nm = stream.Item2;
                // `_vol` is keyed by stream number, which also forms the value key, for example
                // "vol3".
                _vol[streamId] = tb;
                MouseEventHandler set = (s, e) => SetVol(streamId, nm);
                tb.MouseUp += set;
                tb.KeyUp += (s, e) => SetVol(streamId, nm);
                row.Invoke("vol" + streamId, nm, new Control[] { tb });
            }
            // The combo index picks the matching value in TmoMs, so the two lists must stay the
            // same length and order.
            _tmo.SelectedIndexChanged += (s, e) => { if (!_filling && _tmo.SelectedIndex >= 0) Set("settings put system screen_off_timeout " + TmoMs[_tmo.SelectedIndex], "Screen timeout: " + _tmo.Text + "."); };
            row.Invoke("tmo", "Screen timeout", new Control[] { _tmo });
            _rot.SelectedIndexChanged += (s, e) =>
            {
                if (_filling || _rot.SelectedIndex < 0) return;
                int i = _rot.SelectedIndex;
                // Index 0 turns auto-rotate on; indexes 1 to 4 turn it off and set user_rotation
                // to index - 1, for example "landscape" (2) sends user_rotation 1.
                string cmd = i == 0 ? "settings put system accelerometer_rotation 1"
                    : "settings put system accelerometer_rotation 0; settings put system user_rotation " + (i == 1 ? 0 : i == 2 ? 1 : i == 3 ? 2 : 3);
                Set(cmd, "Rotation: " + _rot.Text + ".");
            };
            row.Invoke("rot", "Rotation", new Control[] { _rot });
            // DND changes go through the companion app (Dnd), not through a settings write.
            _dnd.SelectedIndexChanged += (s, e) =>
            {
                if (_filling || _dnd.SelectedIndex < 0) return;
                string mode = DndModes[_dnd.SelectedIndex], lab = _dnd.Text;
                // Settings are reloaded afterwards in every case, so the combo shows the mode the
                // phone actually reports.
                Bg(() => Dnd(mode), r => { Note(r.StartsWith("ok") ? "Do Not Disturb: " + lab + "." : "Failed: " + r); LoadSettings(); });
            };
            row.Invoke("dnd", "Do Not Disturb", new Control[] { _dnd });
            row.Invoke("stay", "Stay awake on charger", new Control[] { B("ON", Th.Green, () => Set("settings put global stay_on_while_plugged_in 7", "Stays awake while charging.")), B("OFF", Th.Amber, () => Set("settings put global stay_on_while_plugged_in 0", "Sleeps normally while charging.")) });
            // These rows have no controls; they only show values read by LoadSettings.
            row.Invoke("bat", "Battery", new Control[0]);
            row.Invoke("dev", "Phone", new Control[0]);
            row.Invoke("disk", "Storage", new Control[0]);
            row.Invoke("ip", "Wi-Fi address", new Control[0]);
            // Small right margin between each slider and the control after it.
            foreach (var c in new[] { _bri }.Concat(_vol.Values)) c.Margin = new Padding(0, 2, 8, 0);
            _sub["settings"].Controls.Add(tl);
            _sub["settings"].Controls.Add(Bar(B("REFRESH", Th.Cyan, LoadSettings)));
        }

        /// <summary>
        /// Reads every setting with one shell command, parses key=value lines, then fills the value
        /// labels and controls with change handlers muted.
        /// </summary>
        void LoadSettings()
        {
            Bg(() =>
            {
                var r = Adb.Sh(ReadAll, 60000);
                // A failed command still counts if it printed a fair amount of output, because
                // ReadAll is many commands and one failing part should not hide the rest.
                if (!r.Ok && r.Out.Length < 20) throw new Exception(r.ToString());
                var d = new Dictionary<string, string>();
                // Everything before the first '=' is the key, the rest is the value, so values
                // that themselves contain '=' stay whole.
                foreach (string l in r.Out.Split('\n'))
                {
                    int i = l.IndexOf('=');
                    if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                }
                // DND is asked of the companion app on the worker thread; its reply is stored
                // under "dnd" next to the shell values.
                d["dnd"] = Dnd("get");
                return d;
            }, d =>
            {
                // _filling stays true until the finally block, so setting SelectedIndex, Value or
                // Checked below does not send the values back to the phone.
                _filling = true;
                try
                {
                    // Missing keys read as an empty string, so a part of ReadAll that fails only
                    // leaves its row blank.
                    Func<string, string> g = k => d.ContainsKey(k) ? d[k] : "";
                    _val["wifi"].Text = g("wifi") == "1" ? "on" : g("wifi") == "0" ? "off" : g("wifi");
                    string ap = Regex.Match(g("ap"), @"\d+").Value;
                    // The first number on the WifiApState line is mapped with the same codes noted
                    // at ApState; anything else shows "?".
                    _val["ap"].Text = ap == "13" ? "ON" : ap == "11" ? "off" : ap == "12" ? "turning on" : ap == "10" ? "turning off" : ap == "14" ? "FAILED" : "?";
                    int b;
                    // Brightness outside 0..255 is clamped to fit the slider's range; non-numeric
                    // output leaves the slider as it was.
                    if (int.TryParse(g("bri"), out b)) _bri.Value = Math.Max(0, Math.Min(255, b));
                    _briAuto.Checked = g("bmode") == "1";
                    _val["bri"].Text = g("bri") + " / 255" + (g("bmode") == "1" ? "  (auto)" : "");
                    foreach (int stream in _vol.Keys)
                    {
                        // Parses output such as "volume is 7 in range [0..15]": the slider maximum
                        // becomes 15, the value 7 and the label "7 / 15".
                        var m = Regex.Match(g("vol" + stream), @"volume is (\d+) in range \[(\d+)\.\.(\d+)\]");
                        if (m.Success)
                        {
                            var tb = _vol[stream];
                            tb.Maximum = int.Parse(m.Groups[3].Value);
                            // The value is capped at the new maximum so setting it cannot throw.
                            tb.Value = Math.Min(tb.Maximum, int.Parse(m.Groups[1].Value));
                            _val["vol" + stream].Text = m.Groups[1].Value + " / " + m.Groups[3].Value;
                        }
                        else _val["vol" + stream].Text = g("vol" + stream);
                    }
                    long ms;
                    if (long.TryParse(g("tmo"), out ms))
                    {
                        // A timeout not in TmoMs gives -1, which clears the combo; the label still
                        // shows it, for example 45000 becomes "45 s".
                        int idx = Array.FindIndex(TmoMs, x => x == ms);
                        _tmo.SelectedIndex = idx;
                        // int.MaxValue or more shows "never"; under a minute shows seconds,
                        // otherwise whole minutes (90000 becomes "1 min").
                        _val["tmo"].Text = ms >= int.MaxValue ? "never" : ms < 60000 ? (ms / 1000) + " s" : (ms / 60000) + " min";
                    }
                    // Reverse of the rotation mapping: auto-rotate on gives 0, user_rotation 1 to
                    // 3 give indexes 2 to 4, and anything else, including 0, is portrait (1).
                    int rot = g("arot") == "1" ? 0 : g("urot") == "1" ? 2 : g("urot") == "2" ? 3 : g("urot") == "3" ? 4 : 1;
                    _rot.SelectedIndex = rot;
                    _val["rot"].Text = _rot.Text;
                    string dnd = g("dnd");
                    // A companion reply of "ok " plus a DndModes key picks that mode directly.
                    int di = Array.IndexOf(DndModes, dnd.StartsWith("ok ") ? dnd.Substring(3) : "");
                    // Otherwise falls back to zen_mode: 0 maps to off, 1 to priority, 3 to alarms
                    // and 2 to none; any other value leaves -1 and shows "?".
                    if (di < 0) { string z = g("zen"); di = z == "0" ? 0 : z == "1" ? 1 : z == "3" ? 2 : z == "2" ? 3 : -1; }
                    _dnd.SelectedIndex = di;
                    _val["dnd"].Text = di >= 0 ? _dnd.Text : "?";
                    _val["stay"].Text = g("stay") == "0" ? "off" : "on (" + g("stay") + ")";
                    string bat = g("bat");
                    // Pulls single fields out of the flattened battery line, for example "level:
                    // 87" gives "87"; a missing field gives "".
                    Func<string, string> bv = k => Regex.Match(bat, k + @": (\S+)").Groups[1].Value;
                    int temperature;
                    // Temperature is in tenths of a degree: 312 shows as "31.2 C"; a missing value
                    // parses as 0.
                    int.TryParse(bv("temperature"), out temperature);
                    _val["bat"].Text = bv("level") + "%  " + (bv("status") == "2" ? "charging" : bv("status") == "5" ? "full" : bv("status") == "3" ? "discharging" : "status " + bv("status"))
                        + "  " + (temperature / 10.0).ToString("0.0") + " C" + (bv("AC powered") == "true" ? "  AC" : bv("USB powered") == "true" ? "  USB" : "");
                    _val["dev"].Text = g("model") + "  Android " + g("rel") + "  " + g("awake").Replace("mWakefulness=", "screen ");
                    // The last df line splits into device, size, used, free, use% and mount, so
                    // "... 52G 20G 32G 39% /data" shows "32G free of 52G (39% used)"; shorter
                    // output is shown raw.
                    string[] df = g("df").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    _val["disk"].Text = df.Length >= 5 ? df[3] + " free of " + df[1] + " (" + df[4] + " used)" : g("df");
                    _val["ip"].Text = g("ip").Replace("inet ", "");
                    Note("Settings read " + DateTime.Now.ToString("HH:mm:ss") + ".");
                }
                finally { _filling = false; }
            });
        }

        /// <summary>
        /// Runs one shell command, shows the Res note, then rereads all settings so the value
        /// column matches the phone.
        /// </summary>
        void Set(string cmd, string ok)
        {
            Bg(() => Adb.Sh(cmd, 30000), r => { Note(Res(r, ok)); LoadSettings(); });
        }

        /// <summary>
        /// Setting a brightness value also switches auto brightness off in the same command.
        /// </summary>
        void SetBri()
        {
            if (_filling) return;
            int v = _bri.Value;
            Set("settings put system screen_brightness_mode 0; settings put system screen_brightness " + v, "Brightness " + v + " / 255.");
        }

        /// <summary>
        /// `stream` is the Android stream number behind the slider in `_vol`.
        /// </summary>
        void SetVol(int stream, string name)
        {
            if (_filling) return;
            int v = _vol[stream].Value;
            Set("media volume --stream " + stream + " --set " + v, name + " " + v + ".");
        }

        // Do Not Disturb goes through the companion app on the phone; without DND access it is
        // granted over adb and the request is sent once more.
        static string Dnd(string mode)
        {
            // Sends the mode to the companion app's broadcast receiver and returns the text
            // between the quotes of data="..." in the broadcast result; without that, it returns
            // "error" plus the last output line.
            Func<string> run = () =>
            {
                Adb.Result res = Adb.Sh("am broadcast -n com.norlafen.valdelio/.CtlReceiver -a com.norlafen.valdelio.CTL --es cmd dnd --es mode " + mode, 20000);
                Match m = Regex.Match(res.Out, "data=\"([^\"]*)\"");
                return m.Success ? m.Groups[1].Value : "error " + res.ToString().Split('\n').Last();
            };
            string r = run();
            // Without DND access the companion app is granted it over adb and the same request
            // runs once more; a second refusal is returned as is.
            if (r.Contains("no DND access"))
            {
                Adb.Sh("cmd notification allow_dnd com.norlafen.valdelio", 15000);
                r = run();
            }
            // An error whose output also contains result=0 is replaced by a message that the
            // companion app version is needed.
            if (r.StartsWith("error") && r.Contains("result=0"))
                r = "error ValdeLio for Android 1.0.3+ is needed on the phone";
            return r;
        }

        /// <summary>
        /// Turning Wi-Fi off asks first unless adb runs over USB, since cutting Wi-Fi would cut a
        /// wireless adb link.
        /// </summary>
        void Wifi(bool on)
        {
            // The extra warning appears when USB adb is not in the "device" state, since nothing
            // could then turn Wi-Fi back on remotely.
            if (!on && Adb.Via != "USB" && !Ask("Turn the phone's Wi-Fi OFF?\n\nMCG controls the phone over Wi-Fi right now - turning Wi-Fi off CUTS that link. Only USB (authorized) can turn it back on." +
                    (Adb.UsbState != "device" ? "\n\nUSB is not available right now, so you would have to turn Wi-Fi back on by hand on the phone." : "")))
                return;
            Set("svc wifi " + (on ? "enable" : "disable"), "Wi-Fi " + (on ? "on." : "off."));
        }

        /// <summary>
        /// Only turning the hotspot on asks first; both directions drive the Settings screen on a
        /// worker thread through HotspotWork.
        /// </summary>
        void Hotspot(bool on)
        {
            if (on && !Ask("Turn the phone's Mobile Hotspot ON?\n\nNote: the phone has no SIM; Samsung may refuse, or turn the phone's own Wi-Fi off (that would cut the Wi-Fi adb link)." +
                    (Adb.UsbState != "device" ? " USB adb is not available as a backup right now." : "")))
                return;
            Bg(() => HotspotWork(on), r => { Note(r); LoadSettings(); });
        }

        // Wi-Fi AP state: 13=on 11=off 12=turning on 10=turning off 14=failed
        static string ApState()
        {
            // Returns the first number on the WifiApState line, or "" if there is none.
            return Regex.Match(Adb.Sh("dumpsys wifi | grep -m1 WifiApState", 15000).Out, @"\d+").Value;
        }

        /// <summary>
        /// Returns one attribute map per &lt;node&gt; element of the phone's current UI dump.
        /// </summary>
        static List<Dictionary<string, string>> UiNodes()
        {
            // The dump goes to a file, is printed, then deleted, all in one shell call; dump
            // messages are thrown away so only the XML reaches the parser.
            string xml = Adb.Sh("uiautomator dump /sdcard/ml-ui.xml >/dev/null 2>&1; cat /sdcard/ml-ui.xml; rm -f /sdcard/ml-ui.xml", 40000).Out;
            var list = new List<Dictionary<string, string>>();
            foreach (Match m in Regex.Matches(xml, @"<node [^>]*>"))
            {
                var n = new Dictionary<string, string>();
                // Attributes are read as name="value" pairs; if a name appears twice, the first
                // value is kept.
                foreach (Match a in Regex.Matches(m.Value, "([\\w:-]+)=\"([^\"]*)\""))
                    if (!n.ContainsKey(a.Groups[1].Value)) n[a.Groups[1].Value] = a.Groups[2].Value;
                list.Add(n);
            }
            return list;
        }

        // Drive the Settings app to turn hotspot ON/OFF: the switch is found by resource id in the live
        // UI dump, and the AP state decides whether it worked.
        static string HotspotWork(bool on)
        {
            // Runs on a worker thread, so the sleeps and polling below do not freeze the window.
            if (Adb.Serial == null) return Adb.NotConnected();
            string want = on ? "13" : "11";
            // Returns early when the AP is already in the wanted state, so the Settings page is
            // never opened for nothing.
            if (ApState() == want) return "Hotspot is already " + (on ? "on." : "off.");
            // a locked phone shows its lock screen instead of the Settings page
            if (Adb.Sh("dumpsys window | grep -m1 -o 'isStatusBarKeyguard=[a-z]*'", 15000).Out.Contains("=true"))
                return "The phone is locked - unlock it (OPEN SCREEN), then try again.";
            // Wakes the screen and opens the hotspot page in one command; the fixed wait after it
            // gives the page time to draw before the UI dump.
            Adb.Sh("input keyevent 224; am start -n 'com.android.settings/.Settings$WifiApSettingsActivity'", 15000);
            Thread.Sleep(2500);
            var nodes = UiNodes();
            Func<Dictionary<string, string>, string, string> a = (n, k) => n.ContainsKey(k) ? n[k] : "";
            // Prefers the switch whose description starts with "Mobile Hotspot" and falls back to
            // the first switch widget on the page.
            var sw = nodes.FirstOrDefault(n => a(n, "resource-id") == "com.android.settings:id/switch_widget" && a(n, "content-desc").StartsWith("Mobile Hotspot"))
                     ?? nodes.FirstOrDefault(n => a(n, "resource-id") == "com.android.settings:id/switch_widget");
            if (sw == null) return "Could not find the hotspot switch on the phone's screen - use OPEN PAGE + OPEN SCREEN.";
            // bounds has the form "[left,top][right,bottom]"; its centre is tapped.
            Match m = Regex.Match(a(sw, "bounds"), @"\[(\d+),(\d+)\]\[(\d+),(\d+)\]");
            if (!m.Success) return "Hotspot switch has no position.";
            // For example bounds [900,300][1000,380] give a tap at 950,340.
            int x = (int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value)) / 2;
            int y = (int.Parse(m.Groups[2].Value) + int.Parse(m.Groups[4].Value)) / 2;
            // The switch is tapped only when its checked state differs from the wanted state, so a
            // slow AP change is not undone by a second tap.
            if ((a(sw, "checked") == "true") != on) Adb.Sh("input tap " + x + " " + y, 15000);
            // Polls the AP state once a second for up to eight seconds.
            for (int i = 0; i < 8 && ApState() != want; i++) Thread.Sleep(1000);
            string st = ApState();
            // On success, Back closes the Settings page again.
            if (st == want) { Adb.Sh("input keyevent 4", 10000); return "Hotspot " + (on ? "ON." : "off."); }
            // phone said no (no SIM, Wi-Fi off, permission...) - read its message so the note shows why
            var why = UiNodes().Where(n => a(n, "resource-id") == "android:id/message" || a(n, "resource-id") == "android:id/alertTitle" || a(n, "resource-id").EndsWith(":id/message"))
                .Select(n => a(n, "text")).Where(t => t.Length > 0).ToList();
            // The failure text includes the raw state number and any dialog text found on screen.
            return "Hotspot did not turn " + (on ? "on" : "off") + " (state " + st + ")." +
                (why.Count > 0 ? " The phone says: " + string.Join(" / ", why) + " - OPEN SCREEN to answer it." : " OPEN SCREEN to look.");
        }

        // ---------------- files ----------------

        static string PcFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Phone"); } }

        /// <summary>
        /// Builds the file manager: the current folder in a list, a path box with common folders,
        /// and buttons that act on `_dir` and the selection.
        /// </summary>
        void BuildFiles()
        {
            _files.MultiSelect = true;
            _files.Columns.Add("Name", 420);
            _files.Columns.Add("Size", 110);
            _files.Columns.Add("Modified", 160);
            _files.Columns.Add("Type", 80);
            foreach (ColumnHeader c in _files.Columns) c.Width = Th.Px(c.Width);
            // Anything that is not a plain file (folders and links) is shown in cyan.
            _files.CellColor = (it, col) => col == 0 && it.SubItems[3].Text != "file" ? Th.Cyan : null;
            _files.DoubleClick += (s, e) =>
            {
                var it = _files.SelectedItems.Count > 0 ? _files.SelectedItems[0] : null;
                // Both folders and links are opened by appending the name to `_dir`.
                if (it != null && it.SubItems[3].Text != "file") LoadDir(_dir + (string)it.Tag + "/");
            };
            // Backspace goes up a level and Delete deletes the selection, same as the buttons.
            _files.KeyDown += (s, e) => { if (e.KeyCode == Keys.Back) Up(); else if (e.KeyCode == Keys.Delete) Delete(); };
            _files.AllowDrop = true;
            _files.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Dropped files and folders are pushed into the current phone folder.
            _files.DragDrop += (s, e) => Upload((string[])e.Data.GetData(DataFormats.FileDrop));
            _path.BackColor = Th.Field;
            _path.ForeColor = Th.Text;
            _path.Width = Th.Px(320);
            _path.Items.AddRange(new object[] { "/sdcard/", "/sdcard/Download/", "/sdcard/DCIM/Camera/", "/sdcard/Pictures/", "/sdcard/Documents/", "/sdcard/Movies/", "/sdcard/Music/" });
            _path.SelectionChangeCommitted += (s, e) => LoadDir((string)_path.SelectedItem);
            // Enter loads the typed path; SuppressKeyPress stops the key from reaching the combo
            // box as well.
            _path.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadDir(_path.Text); } };
            var bar = Bar(_path, B("GO", Th.Cyan, () => LoadDir(_path.Text)),
                B("UP", Th.Cyan, Up), B("REFRESH", Th.Cyan, () => LoadDir(_dir)),
                B("DOWNLOAD", Th.Green, Download),
                B("UPLOAD...", Th.Green, PickUpload),
                B("NEW FOLDER", Th.Cyan, NewFolder), B("DELETE", Th.Red, Delete),
                B("OPEN PC FOLDER", Th.Amber, () => { Directory.CreateDirectory(PcFolder); Process.Start("explorer.exe", PcFolder); }));
            _sub["files"].Controls.Add(Frame(_files));
            _sub["files"].Controls.Add(bar);
        }

        /// <summary>
        /// Normalises a user path: backslashes become slashes, empty becomes /sdcard/, relative
        /// paths go under /sdcard/, and a trailing slash is added; for example "DCIM\Camera"
        /// becomes "/sdcard/DCIM/Camera/".
        /// </summary>
        static string Norm(string d)
        {
            d = (d ?? "").Trim().Replace('\\', '/');
            if (d.Length == 0) d = "/sdcard/";
            if (!d.StartsWith("/")) d = "/sdcard/" + d;
            return d.EndsWith("/") ? d : d + "/";
        }

        /// <summary>
        /// "/sdcard/DCIM/" becomes "/sdcard/"; "/sdcard/" becomes "/" because the only slash left
        /// is at index 0.
        /// </summary>
        void Up()
        {
            string d = _dir.TrimEnd('/');
            int i = d.LastIndexOf('/');
            LoadDir(i <= 0 ? "/" : d.Substring(0, i + 1));
        }

        /// <summary>
        /// Lists a phone folder; `_dir` and the path box change only after a listing succeeds.
        /// </summary>
        void LoadDir(string dir)
        {
            dir = Norm(dir);
            Bg(() =>
            {
                // -A includes hidden entries but not . and ..; SQ quotes the path for the phone
                // shell.
                var r = Adb.Sh("ls -lA " + Adb.SQ(dir), 30000);
                var list = new List<string[]>();
                foreach (string raw in r.Out.Split('\n'))
                {
                    string l = raw.TrimEnd('\r');
                    // toybox: perms links user group size modified "YYYY-MM-DD HH:MM" name
                    Match m = Regex.Match(l, @"^([-dlcbsp][-rwxsStT]{9}\S*)\s+\d+\s+\S+\s+\S+\s+(\d+)\s+(\d{4}-\d\d-\d\d \d\d:\d\d)\s+(.+)$");
                    if (!m.Success) continue;
                    string type = m.Groups[1].Value[0] == 'd' ? "folder" : m.Groups[1].Value[0] == 'l' ? "link" : "file";
                    string name = m.Groups[4].Value;
                    // A link line ends in "name -> target"; only the name is kept so it can be
                    // joined onto `_dir`.
                    if (type == "link") { int i = name.IndexOf(" -> "); if (i > 0) name = name.Substring(0, i); }
                    long size = long.Parse(m.Groups[2].Value);
                    list.Add(new[] { name, type == "file" ? FmtSize(size) : "", m.Groups[3].Value, type });
                }
                // An empty listing counts as an error only if the command failed, so an empty
                // folder still opens; on error the old folder stays current.
                if (list.Count == 0 && !r.Ok) throw new Exception(r.ToString());
                // Folders and links come first, then files, each sorted by name ignoring case.
                return list.OrderBy(x => x[3] == "file").ThenBy(x => x[0], StringComparer.OrdinalIgnoreCase).ToList();
            }, rows =>
            {
                _dir = dir;
                _path.Text = dir;
                _files.BeginUpdate();
                _files.Items.Clear();
                foreach (var x in rows) _files.Items.Add(new ListViewItem(x) { Tag = x[0] });
                _files.EndUpdate();
                Note(dir + "  -  " + rows.Count(x => x[3] != "file") + " folders, " + rows.Count(x => x[3] == "file") + " files. Drag files from Explorer onto the list to upload. Downloads go to " + PcFolder);
            });
        }

        /// <summary>
        /// Formats a size in binary units: 1536 gives "1.5 KB" and 5242880 gives "5.0 MB".
        /// </summary>
        static string FmtSize(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0.0") + " KB";
            if (b < 1024 * 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }

        /// <summary>
        /// Returns the names (Tags) of the selected entries, relative to `_dir`.
        /// </summary>
        List<string> Selected()
        {
            return _files.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();
        }

        /// <summary>
        /// Pulls each selected entry into Downloads\Phone, one after another, then opens Explorer
        /// on the first one.
        /// </summary>
        void Download()
        {
            var sel = Selected();
            if (sel.Count == 0) { Note("Select files or folders to download."); return; }
            // `_dir` is copied before the async work, so browsing elsewhere during the transfer
            // does not change the source path.
            string dir = _dir;
            Note("Downloading " + sel.Count + " item(s) to " + PcFolder + "...");
            Bg(() =>
            {
                Directory.CreateDirectory(PcFolder);
                var res = new List<string>();
                foreach (string n in sel)
                {
                    // Q quotes for the local adb command line; each pull may take up to an hour,
                    // which allows for large folders.
                    Adb.Result r = Adb.Cmd("pull " + Adb.Q(dir + n) + " " + Adb.Q(PcFolder), 3600000);
                    res.Add(n + ": " + (r.Ok ? "ok" : "FAILED " + r.ToString().Split('\n').Last()));
                }
                return res;
            }, res =>
            {
                Note("Downloaded to " + PcFolder + ":  " + string.Join("  |  ", res));
                // Explorer is opened with the first pulled item selected; if that fails, nothing
                // else happens.
                try { Process.Start("explorer.exe", "/select,\"" + Path.Combine(PcFolder, sel[0]) + "\""); } catch { }
            });
        }

        /// <summary>
        /// Uploads the files chosen in the dialog to the current phone folder.
        /// </summary>
        void PickUpload()
        {
            using (var d = new OpenFileDialog { Multiselect = true, Title = "Upload to the phone: " + _dir })
                if (d.ShowDialog(FindForm()) == DialogResult.OK) Upload(d.FileNames);
        }

        /// <summary>
        /// Pushes each path into the folder that was current when the upload started, then lists
        /// that folder again.
        /// </summary>
        void Upload(string[] paths)
        {
            if (paths == null || paths.Length == 0) return;
            string dir = _dir;
            Note("Uploading " + paths.Length + " item(s) to " + dir + "...");
            Bg(() => paths.Select(p =>
            {
                Adb.Result r = Adb.Cmd("push " + Adb.Q(p) + " " + Adb.Q(dir), 3600000);
                return Path.GetFileName(p) + ": " + (r.Ok ? "ok" : "FAILED " + r.ToString().Split('\n').Last());
            }).ToList(), res => { Note("Uploaded to " + dir + ":  " + string.Join("  |  ", res)); LoadDir(dir); });
        }

        /// <summary>
        /// Creates a folder named by the user inside `_dir`; mkdir -p also creates any missing
        /// parents in the entered name.
        /// </summary>
        void NewFolder()
        {
            string name = Prompt.Ask("New folder", "New folder in " + _dir + ":", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            string dir = _dir;
            Bg(() => Adb.Sh("mkdir -p " + Adb.SQ(dir + name.Trim()), 15000), r => { Note(Res(r, "Created " + dir + name.Trim())); LoadDir(dir); });
        }

        /// <summary>
        /// Deletes the selected entries with rm -rf after a confirmation listing up to 15 of them.
        /// </summary>
        void Delete()
        {
            var sel = Selected();
            if (sel.Count == 0) { Note("Select what to delete."); return; }
            // Deleting is only allowed when the current folder starts with /sdcard/ or /storage/.
            if (!_dir.StartsWith("/sdcard/") && !_dir.StartsWith("/storage/")) { Msg("Deleting is only allowed inside /sdcard/."); return; }
            // With 20 items selected, the dialog lists 15 paths and then "... and 5 more".
            if (!Ask("DELETE from the phone (no recycle bin):\n\n" + string.Join("\n", sel.Take(15).Select(s => _dir + s)) + (sel.Count > 15 ? "\n... and " + (sel.Count - 15) + " more" : "")))
                return;
            string dir = _dir;
            // All removals run as one shell command joined by "; ", so a failed item does not stop
            // the rest; Res judges the combined output.
            Bg(() => Adb.Sh(string.Join("; ", sel.Select(s => "rm -rf " + Adb.SQ(dir + s))), 120000), r => { Note(Res(r, "Deleted " + sel.Count + " item(s).")); LoadDir(dir); });
        }

        // ---------------- adb log ----------------

        void BuildLog()
        {
            _logBox.Dock = DockStyle.Fill;
            _logBox.Font = Th.MonoSafe(8.5f);
            _sub["adb log"].Controls.Add(Frame(_logBox));
            // CHECK NOW and RE-ARM both redraw the log afterwards through Lazy, which always
            // reloads that page.
            _sub["adb log"].Controls.Add(Bar(
                B("CHECK NOW", Th.Green, () => Bg(() => Adb.Check(true), r => { Note(r); Lazy("adb log"); })),
                B("RE-ARM WIRELESS (USB)", Th.Amber, () =>
                    Bg(() => Adb.WifiState == "device" ? "Wireless adb already works - nothing to re-arm (re-arming would drop it for a few seconds)."
                        : Adb.UsbState == "device" ? Adb.Run("-s " + Adb.Q(Adb.UsbSerial) + " tcpip 5555", 15000) + " - " + Adb.Check(true)
                        : Adb.NotConnected(), r => { Note(r); Lazy("adb log"); })),
                B("DEVICES", Th.Cyan, () => Bg(() => Adb.Run("devices -l", 10000).ToString(), r => Msg(r)))));
        }

        /// <summary>
        /// Holds the four sub-page panels; ShowSub shows only one at a time.
        /// </summary>
        readonly Panel _host = new Panel { Dock = DockStyle.Fill, BackColor = Th.Bg };
        readonly Label _status = new Label { Dock = DockStyle.Top, Padding = new Padding(4, 6, 0, 0) };
        /// <summary>
        /// One-line status note at the bottom of the tab, written through Note.
        /// </summary>
        readonly Label _note = new Label { Dock = DockStyle.Bottom, Padding = new Padding(4, 6, 0, 0), ForeColor = Th.Amber };
        readonly Dictionary<string, Panel> _sub = new Dictionary<string, Panel>();
        readonly Dictionary<string, NeonButton> _subBtn = new Dictionary<string, NeonButton>();
        /// <summary>
        /// WinForms timer, so Tick always runs on the UI thread.
        /// </summary>
        readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Keys of pages already loaded for the current device; cleared when the device changes.
        /// </summary>
        readonly HashSet<string> _loaded = new HashSet<string>();
        string _cur;
        /// <summary>
        /// Number of Bg tasks in flight; the device picker stays disabled while it is above zero.
        /// </summary>
        int _busy;
        // _dev picks the device this tab works on, _mdev the device the mouse hand-off goes to.
        readonly ComboBox _dev = Combo();
        readonly ComboBox _mdev = Combo();
        readonly Label _mstat = new Label { AutoSize = true, Padding = new Padding(6, 7, 0, 0), ForeColor = Th.Muted };
        /// <summary>
        /// Last device-list signature shown in the dropdowns; null until the first Tick.
        /// </summary>
        string _devSig;

        // ---- apps ----
        readonly NeonList _apps = new NeonList();
        readonly TextBox _filter = new TextBox();
        readonly CheckBox _sys = new CheckBox { Text = "system apps", AutoSize = true };
        /// <summary>
        /// Full unfiltered app rows from the last load, each in the five-column layout built by
        /// LoadApps.
        /// </summary>
        List<string[]> _appRows = new List<string[]>();

        // ---- settings ----
        readonly Dictionary<string, Label> _val = new Dictionary<string, Label>();
        /// <summary>
        /// Brightness slider, 0 to 255.
        /// </summary>
        readonly TrackBar _bri = Track(255);
        readonly CheckBox _briAuto = new CheckBox { Text = "auto", AutoSize = true, ForeColor = Th.Text };
        /// <summary>
        /// Volume sliders keyed by stream number; maxima are replaced with the phone's ranges on
        /// each settings read.
        /// </summary>
        readonly Dictionary<int, TrackBar> _vol = new Dictionary<int, TrackBar>();
        readonly ComboBox _tmo = Combo("15 seconds", "30 seconds", "1 minute", "2 minutes", "5 minutes", "10 minutes", "30 minutes", "never");
        readonly ComboBox _rot = Combo("auto-rotate", "portrait", "landscape", "portrait (upside down)", "landscape (reversed)");
        readonly ComboBox _dnd = Combo("off", "priority only", "alarms only", "total silence");
        /// <summary>
        /// Millisecond values for the `_tmo` items, index for index; int.MaxValue stands for
        /// "never".
        /// </summary>
        static readonly int[] TmoMs = { 15000, 30000, 60000, 120000, 300000, 600000, 1800000, int.MaxValue };
        /// <summary>
        /// True while LoadSettings writes to controls, so their change handlers do not send
        /// commands back to the phone.
        /// </summary>
        bool _filling;
        /// <summary>
        /// One shell line that prints key=value lines; LoadSettings looks up these exact keys, so
        /// renaming one here means renaming it there.
        /// </summary>
        const string ReadAll = "echo wifi=$(settings get global wifi_on); echo bri=$(settings get system screen_brightness); " +
            "echo bmode=$(settings get system screen_brightness_mode); echo tmo=$(settings get system screen_off_timeout); " +
            "echo arot=$(settings get system accelerometer_rotation); echo urot=$(settings get system user_rotation); echo stay=$(settings get global stay_on_while_plugged_in); " +
            "echo ap=$(dumpsys wifi | grep -m1 WifiApState); " +
            "for s in 3 2 5 4; do echo vol$s=$(media volume --stream $s --get | tail -1); done; " +
            "echo zen=$(settings get global zen_mode); " +
            "echo bat=$(dumpsys battery | grep -E '^  (level|status|temperature|AC powered|USB powered):' | tr '\\n' ' '); " +
            "echo rel=$(getprop ro.build.version.release); echo model=$(getprop ro.product.model); echo ip=$(ip -4 addr show wlan0 | grep -o 'inet [0-9.]*'); " +
            "echo df=$(df -h /data | tail -1); echo awake=$(dumpsys power | grep -m1 -o 'mWakefulness=[A-Za-z]*')";

        // ---- files ----
        readonly NeonList _files = new NeonList();
        /// <summary>
        /// Editable combo: both picking a preset and typing a path load a folder.
        /// </summary>
        readonly ComboBox _path = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat };
        /// <summary>
        /// Current phone folder, always kept with a trailing slash so names can be appended
        /// directly.
        /// </summary>
        string _dir = "/sdcard/";

        // ---- log ----
        readonly RichTextBox _logBox = Web.Box(false);
    }
}
