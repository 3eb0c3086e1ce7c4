/*
 * Polls the service's /api/watch endpoint every ten seconds while the panel is visible, and also
 * as soon as it becomes visible. It fills three lists from the reply: machines, the programs of
 * the selected machine, and the crew lines followed by the action log and storage lines. The last
 * reply is cached in _w, so FillProcs and SelMachine read that snapshot without fetching again.
 * Each button reads the current selection and the dictionaries stored in the rows' Tag, builds a
 * request body and hands it to Act. Act asks for confirmation, posts the body, shows the result
 * and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace ValdeLio
{
    // THE WATCH BOARD IN THE TRAY APP: machines (CPU/RAM/GPU/disks/uptime/duplicate warnings), their programs (RAM, CPU, VRAM, running time,
    // full command), and the crew lines. STOP PROCESS / STOP DUPLICATES / CREW ACTION are confirmed first and then posted to the
    // service's /api/watch/action.
    public class WatchTab : Panel
    {
        /// <summary>
        /// Holds the last fetched snapshot, which is null before the first reply. Every completed
        /// fetch replaces it, including null or error replies.
        /// </summary>
        Dictionary<string, object> _w;
        /// <summary>
        /// Stops a second fetch from starting while one is still running, whether it was started by
        /// the timer, by VisibleChanged or by Act.
        /// </summary>
        volatile bool _busy;
        /// <summary>
        /// Each row's Tag is the machine id string, so the selection can be found again after the
        /// rows are rebuilt.
        /// </summary>
        readonly NeonList _m = new NeonList();
        /// <summary>
        /// Each row's Tag is the process dictionary from the snapshot.
        /// </summary>
        readonly NeonList _p = new NeonList();
        /// <summary>
        /// Only crew rows carry a Tag, which is the crew dictionary; action log and storage rows
        /// have none, so CrewAction ignores them.
        /// </summary>
        readonly NeonList _c = new NeonList();
        readonly Label _head = new Label { Dock = DockStyle.Top, Height = Th.Px(26), ForeColor = Th.Muted, Padding = new Padding(0, Th.Px(4), 0, 0) };
        /// <summary>
        /// This WinForms timer ticks on the UI thread, so Load can read the list selections
        /// directly.
        /// </summary>
        readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer { Interval = 10000 };

        public WatchTab()
        {
            Dock = DockStyle.Fill;
            BackColor = Th.Bg;
            _head.Font = Th.MonoSafe(8.5f, FontStyle.Regular);
            _m.Columns.Add("Machine", 110); _m.Columns.Add("State", 70); _m.Columns.Add("CPU", 55);
            _m.Columns.Add("RAM", 120); _m.Columns.Add("GPU / VRAM", 150); _m.Columns.Add("Disks free", 260); _m.Columns.Add("Up", 70); _m.Columns.Add("Duplicates", 260);
            _p.Columns.Add("Program", 300); _p.Columns.Add("RAM", 80); _p.Columns.Add("CPU", 55); _p.Columns.Add("VRAM", 70); _p.Columns.Add("Running", 80); _p.Columns.Add("PID", 60); _p.Columns.Add("Command", 520);
            _c.Columns.Add("Crew", 210); _c.Columns.Add("State", 70); _c.Columns.Add("Detail", 560); _c.Columns.Add("Since", 140);
            // The widths above are nominal values; here they are rescaled through Th.Px once all
            // columns exist.
            foreach (var l in new NeonList[] { _m, _p, _c }) foreach (ColumnHeader h in l.Columns) h.Width = Th.Px(h.Width);
            // Column 1 is coloured by its state text. The Duplicates column turns red when it is
            // not empty, and the name column is cyan; any other column returns null.
            _m.CellColor = delegate(ListViewItem it, int col) { return col == 1 ? Th.StateColor(it.SubItems[1].Text) : (col == 7 && it.SubItems[7].Text.Length > 0 ? Th.Red : (col == 0 ? Th.Cyan : null)); };
            _c.CellColor = delegate(ListViewItem it, int col) { return col == 1 ? Th.StateColor(it.SubItems[1].Text) : null; };
            _p.Small = delegate(ListViewItem it, int col) { var pr = it.Tag as Dictionary<string, object>; return col == 0 && pr != null ? J.S(pr, "exe") : null; };
            // Changing the machine rebuilds the program list from the cached snapshot without a
            // new request.
            _m.SelectedIndexChanged += delegate { FillProcs(); };
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Th.Border, SplitterDistance = Th.Px(120) };
            var inner = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Th.Border };
            split.Panel1.Controls.Add(_m); split.Panel2.Controls.Add(inner);
            inner.Panel1.Controls.Add(_p); inner.Panel2.Controls.Add(_c);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, BackColor = Th.Bg, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, Th.Px(4), 0, 0) };
            foreach (var act in new[] {
                Tuple.Create("STOP PROCESS", Th.Red, StopProcess),
                Tuple.Create("STOP DUPLICATES", Th.Red, StopDups),
                Tuple.Create("CREW ACTION", Th.Amber, CrewAction) })
            {
                var b = new NeonButton(act.Item1, act.Item2);
                var fn = act.Item3;
                b.Click += delegate { fn(); };
                bar.Controls.Add(b);
            }
            // Docking runs in reverse order of adding, so _head takes the top first, the button
            // bar sits under it, and the split fills what is left.
            Controls.Add(split); Controls.Add(bar); Controls.Add(_head);
            _t.Tick += delegate { if (Visible) Load(); };
            _t.Start();
            Disposed += delegate { _t.Dispose(); };
            VisibleChanged += delegate { if (Visible) Load(); };
        }

        void Load()
        {
            if (_busy) return;
            _busy = true;
            // The fetch runs off the UI thread with an 8 s timeout. Any exception becomes a null
            // result, so t.Result below never throws.
            Task.Run(delegate { try { return ApiC.Get("/api/watch", 8000); } catch { return null; } }).ContinueWith(delegate(Task<Dictionary<string, object>> t)
            {
                _busy = false;
                // The panel may have been disposed while the request was running.
                if (IsDisposed) return;
                _w = t.Result;
                if (_w == null || J.S(_w, "error") != null) { _head.Text = "watch data not available (" + ((_w == null ? null : J.S(_w, "error")) ?? "service not answering") + ")"; return; }
                _head.Text = "Watch  " + J.S(_w, "ts") + "   (hub " + J.S(_w, "hub") + ")   - the same board is in the ValdeLio app on the tablet/phone: Watch";
                // Remembers the selected machine id so the same machine is selected again after
                // the list is rebuilt.
                string sel = _m.SelectedItems.Count > 0 ? _m.SelectedItems[0].Tag as string : null;
                _m.BeginUpdate(); _m.Items.Clear();
                foreach (var mm in J.A(_w, "machines").OfType<Dictionary<string, object>>())
                {
                    var ram = J.D(mm, "ram");
                    var g = J.A(mm, "gpus").OfType<Dictionary<string, object>>().FirstOrDefault();
                    var dups = J.A(mm, "dups").OfType<Dictionary<string, object>>().ToList();
                    bool online = J.B(mm, "online");
                    // A disk counts as tight when less than a tenth of it is free; for example, 40
                    // of 500 GB gives 400 < 500, which is tight. Disks with total 0 are skipped.
                    bool diskTight = J.A(mm, "disks").OfType<Dictionary<string, object>>().Any(d => J.L(d, "total") > 0 && J.L(d, "free") * 10 < J.L(d, "total"));
                    // Offline or any duplicate gives red, which wins over a tight disk (yellow).
                    // These words are what StateColor colours in column 1.
                    string state = !online ? "red" : dups.Count > 0 ? "red" : diskTight ? "yellow" : "green";
                    // The Duplicates cell joins one entry per group as group, optional ":key",
                    // then "x" and the pid count; for example, three pids give "x3".
                    var it = new ListViewItem(new[] {
                        J.S(mm, "name"),
                        state,
                        mm.ContainsKey("cpu") ? Math.Round(Convert.ToDouble(mm["cpu"])).ToString() + "%" : "-",
                        ram == null ? "-" : Gb(J.L(ram, "used")) + " / " + Gb(J.L(ram, "total")),
                        g == null ? "-" : Math.Round(Convert.ToDouble(g["util"])).ToString() + "%  " + Gb(J.L(g, "memUsed")) + "/" + Gb(J.L(g, "memTotal")),
                        string.Join("  ", J.A(mm, "disks").OfType<Dictionary<string, object>>().Select(d => J.S(d, "mount") + " " + Gb(J.L(d, "free")))),
                        mm.ContainsKey("uptimeSec") ? Dur(J.L(mm, "uptimeSec")) : "-",
                        string.Join("; ", dups.Select(d => J.S(d, "group") + (string.IsNullOrEmpty(J.S(d, "key")) ? "" : ":" + J.S(d, "key")) + " x" + J.A(d, "pids").Length)) }) { Tag = J.S(mm, "id") };
                    if ((it.Tag as string) == sel) it.Selected = true;
                    _m.Items.Add(it);
                }
                // When nothing matched the previous selection, the first machine is selected so
                // the program list is never empty without reason.
                if (_m.SelectedItems.Count == 0 && _m.Items.Count > 0) _m.Items[0].Selected = true;
                _m.EndUpdate();
                // Runs after the machine rows are rebuilt so it sees the restored selection.
                FillProcs();
                _c.BeginUpdate(); _c.Items.Clear();
                // The "[action available]" marker appears exactly when acts is not empty, which is
                // the same test CrewAction uses.
                foreach (var cw in J.A(_w, "crew").OfType<Dictionary<string, object>>())
                    _c.Items.Add(new ListViewItem(new[] { J.S(cw, "group") + " / " + J.S(cw, "name"), J.S(cw, "state"), J.S(cw, "detail") + (J.A(cw, "acts").Length > 0 ? "   [action available]" : ""), (J.S(cw, "since") ?? "").Replace("T", " ") }) { Tag = cw });
                foreach (var ac in J.A(_w, "actions").OfType<Dictionary<string, object>>())
                    _c.Items.Add(new ListViewItem(new[] { "ACTION LOG / " + J.S(ac, "machine"), J.B(ac, "ok") ? "green" : "red", J.S(ac, "action") + " " + J.S(ac, "target") + " -> " + J.S(ac, "result") + "  (" + J.S(ac, "who") + ")", (J.S(ac, "ts") ?? "").Replace("T", " ") }));
                // The storage line is added only when the snapshot carries a vault object.
                var v = J.D(_w, "vault");
                if (v != null) _c.Items.Add(new ListViewItem(new[] { "VaultMag / storage", J.S(v, "state"), "service " + J.S(v, "service") + " v" + J.S(v, "version") + ", " + Gb(J.L(v, "bytes")) + " stored, drive " + Gb(J.L(v, "driveFree")) + " free" + (J.S(v, "locked") != null ? "  - " + J.S(v, "locked") : ""), (J.S(v, "checked") ?? "").Replace("T", " ") }));
                _c.EndUpdate();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void FillProcs()
        {
            // Does nothing until the first fetch has completed.
            if (_w == null) return;
            string id = _m.SelectedItems.Count > 0 ? _m.SelectedItems[0].Tag as string : null;
            var mch = J.A(_w, "machines").OfType<Dictionary<string, object>>().FirstOrDefault(x => J.S(x, "id") == id);
            _p.BeginUpdate(); _p.Items.Clear();
            // The title is preferred over the name. A missing cpu counts as 0%, zero VRAM leaves
            // the cell blank, and a missing or null ageSec leaves Running blank.
            if (mch != null) foreach (var p in J.A(mch, "procs").OfType<Dictionary<string, object>>())
                _p.Items.Add(new ListViewItem(new[] { J.S(p, "title") ?? J.S(p, "name"), Gb(J.L(p, "ws")), Math.Round(Convert.ToDouble((p.TryGetValue("cpu", out var cpu) ? cpu : null) ?? 0)).ToString() + "%", J.L(p, "vram") > 0 ? Gb(J.L(p, "vram")) : "", !p.ContainsKey("ageSec") || p["ageSec"] == null ? "" : Dur(J.L(p, "ageSec")), J.L(p, "pid").ToString(), J.S(p, "cmd") ?? "" }) { Tag = p });
            _p.EndUpdate();
        }

        /// <summary>
        /// Returns the selected machine's dictionary from the snapshot, or null when nothing is
        /// selected or no snapshot exists.
        /// </summary>
        Dictionary<string, object> SelMachine()
        {
            string id = _m.SelectedItems.Count > 0 ? _m.SelectedItems[0].Tag as string : null;
            return _w == null ? null : J.A(_w, "machines").OfType<Dictionary<string, object>>().FirstOrDefault(x => J.S(x, "id") == id);
        }

        void Act(string question, Dictionary<string, object> body)
        {
            // Any answer other than Yes ends here without sending anything.
            if (LinkMsg.Show(FindForm(), question, "ValdeLio WATCH - confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Changes the caller's dictionary; CrewAction passes a copy, so the snapshot is left
            // alone.
            body["confirm"] = true;
            Cursor = Cursors.WaitCursor;
            // Posts with a 90 s timeout. The continuation runs on the UI thread, which lets it
            // reset the cursor and show the dialog.
            Task.Run(delegate { return ApiC.Post("/api/watch/action", body, 90000); }).ContinueWith(delegate(Task<Dictionary<string, object>> t)
            {
                Cursor = Cursors.Default;
                // A faulted post becomes an error dictionary, so the dialog shows the base
                // exception message instead of throwing.
                var r = t.Exception == null ? t.Result : J.N("error", t.Exception.GetBaseException().Message);
                LinkMsg.Show(FindForm(), J.S(r, "msg") ?? J.S(r, "error") ?? "done", "ValdeLio WATCH", MessageBoxButtons.OK, J.B(r, "ok") ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Reloads so the board shows the effect; if a fetch is already running, Load
                // skips.
                Load();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void StopProcess()
        {
            var mch = SelMachine();
            var p = _p.SelectedItems.Count > 0 ? _p.SelectedItems[0].Tag as Dictionary<string, object> : null;
            if (mch == null || p == null) { LinkMsg.Show(FindForm(), "Pick a machine and a process first.", "ValdeLio WATCH"); return; }
            // Machines reporting os "android" are refused before any confirmation.
            if (J.S(mch, "os") == "android") { LinkMsg.Show(FindForm(), "Stopping things on phones/tablets is not offered.", "ValdeLio WATCH"); return; }
            // The body carries the process name and startMs along with the pid.
            Act("Stop " + J.S(p, "name") + " (pid " + J.L(p, "pid") + ", " + Gb(J.L(p, "ws")) + " RAM) on " + J.S(mch, "name") + "?\n\nIts child processes stop too. Unsaved work in it is lost.", J.N("machine", J.S(mch, "id"), "action", "stop-process", "pid", J.L(p, "pid"), "name", J.S(p, "name"), "startMs", J.L(p, "startMs")));
        }

        void StopDups()
        {
            var mch = SelMachine();
            // Only the first duplicate group of the machine is acted on; any others need another
            // press after the reload.
            var d = mch == null ? null : J.A(mch, "dups").OfType<Dictionary<string, object>>().FirstOrDefault();
            if (d == null) { LinkMsg.Show(FindForm(), "The selected machine has no duplicates.", "ValdeLio WATCH"); return; }
            // The count given is the pid count minus the one copy that is kept.
            Act("Stop the extra copies of " + J.S(d, "group") + (string.IsNullOrEmpty(J.S(d, "key")) ? "" : " :" + J.S(d, "key")) + " on " + J.S(mch, "name") + "?\n\nValdeLio keeps ONE (the one listening on the port, else the oldest) and stops the other " + (J.A(d, "pids").Length - 1) + ".", J.N("machine", J.S(mch, "id"), "action", "stop-duplicates", "group", J.S(d, "group"), "key", J.S(d, "key")));
        }

        void CrewAction()
        {
            var cw = _c.SelectedItems.Count > 0 ? _c.SelectedItems[0].Tag as Dictionary<string, object> : null;
            // Only the first entry of acts is used.
            var a = cw == null ? null : J.A(cw, "acts").OfType<Dictionary<string, object>>().FirstOrDefault();
            if (a == null) { LinkMsg.Show(FindForm(), "Pick a crew line marked [action available].", "ValdeLio WATCH"); return; }
            // Copies the action before removing label and whenNot, so the snapshot's dictionary
            // keeps them; the label becomes the question.
            var body = new Dictionary<string, object>(a); body.Remove("label"); body.Remove("whenNot");
            Act(J.S(a, "label") + "?\n\n(" + J.S(cw, "name") + ": " + J.S(cw, "detail") + ")", body);
        }

        /// <summary>
        /// Below 1 GiB the value is shown in whole MB, otherwise in GB with one decimal. For
        /// example, 536870912 gives "512 MB" and 1610612736 gives "1.5 GB".
        /// </summary>
        static string Gb(long b) { return b < 1024L * 1024 * 1024 ? Math.Round(b / (1024.0 * 1024)).ToString() + " MB" : Math.Round(b / (1024.0 * 1024 * 1024), 1).ToString() + " GB"; }
        /// <summary>
        /// Uses integer division throughout: 2700 s gives "45m", 5400 s gives "1h 30m", and 90000 s
        /// gives "1d 1h".
        /// </summary>
        static string Dur(long s) { return s < 24 * 3600 ? (s < 3600 ? (s / 60) + "m" : (s / 3600) + "h " + ((s % 3600) / 60) + "m") : (s / 86400) + "d " + ((s % 86400) / 3600) + "h"; }
    }
}
