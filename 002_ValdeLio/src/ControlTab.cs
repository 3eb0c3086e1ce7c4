/*
 * Shows the processes running on one chosen machine and lets the user act on them through the main
 * computer's HTTP API. A timer and visibility changes call LoadWatch, which refreshes the machine
 * list and its cards and settles the selected machine in _sel. LoadProcs then fetches that
 * machine's process reply into _procs, and Fill rebuilds the list from the cached _w and _procs
 * without any further network call. Each button or menu action first checks the selection with
 * Ready or AliveRow, then goes through Ask: an optional confirmation, the API call on a worker
 * thread, a result dialog on the UI thread and a process reload. Optimize adds two steps to this:
 * a dry run to show its plan, then a confirmed start whose progress PollOptimize follows through
 * the _optT timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValdeLio {
    // The Control page of the dashboard: every program running on the picked computer, coloured by how
    // much it matters (red essential / yellow important / green can go), with the actions to stop it,
    // keep it running, always stop it, change its colour or look it up, plus Optimize and auto-clean.
    // Tablets/phones are shown but nothing is stopped on them.
    public class ControlTab : Panel {
        // one colour card per computer
        readonly FlowLayoutPanel _cards = new FlowLayoutPanel { Dock = DockStyle.Top, BackColor = Th.Bg, AutoScroll = true, WrapContents = false, Padding = new Padding(0, Th.Px(4), 0, 0) };
        /// <summary>
        /// Each item's Tag holds the row dictionary from the server, either a process or a
        /// keep-running entry depending on _filter. The colour and hover callbacks and every action
        /// read the row back from there.
        /// </summary>
        readonly NeonList _l = new NeonList();
        readonly Label _head = new Label { Dock = DockStyle.Top, Height = Th.Px(26), ForeColor = Th.Muted, Padding = new Padding(0, Th.Px(4), 0, 0) };
        readonly Label _sum = new Label { Dock = DockStyle.Top, Height = Th.Px(24), ForeColor = Th.Text, Padding = new Padding(0, Th.Px(4), 0, 0) };
        readonly Label _hint = new Label { Dock = DockStyle.Bottom, Height = Th.Px(24), ForeColor = Th.Muted, Padding = new Padding(0, Th.Px(4), 0, 0) };
        readonly Timer _t = new Timer { Interval = 10000 };       // watch every 10 s, processes every 20
        /// <summary>
        /// Drives PollOptimize. That method stops this timer as soon as it ticks and starts it
        /// again only after a status reply says the run is unfinished, so only one status request
        /// is ever pending.
        /// </summary>
        readonly Timer _optT = new Timer { Interval = 2000 };
        /// <summary>
        /// Counts ticks of _t so that LoadProcs runs on even ticks only. The tick handler returns
        /// before incrementing while the panel is hidden, so hidden time does not advance it.
        /// </summary>
        int _tick;
        /// <summary>
        /// Set while a watch or process request is pending, so that timer ticks, visibility changes
        /// and actions do not start a second one. The continuation clears it on the UI thread.
        /// </summary>
        volatile bool _busyW, _busyP;
        /// <summary>
        /// Besides filtering rows, "alive" switches the columns, the action row and the right-click
        /// menu to the keep-running view.
        /// </summary>
        string _filter = "all";    // all | essential | important | optional | alive
        string _sort = "mem";      // mem | cpu
        /// <summary>
        /// Maps each filter value, including "alive", to its button, so Fill can highlight the one
        /// in use.
        /// </summary>
        readonly Dictionary<string, NeonButton> _filterBtn = new Dictionary<string, NeonButton>();
        /// <summary>
        /// _optBtn and _deepBtn are disabled together while an optimize run is being polled, and
        /// enabled again when it ends or fails.
        /// </summary>
        NeonButton _sortBtn, _cleanBtn, _optBtn, _deepBtn, _aliveBtn, _scopeBtn;
        FlowLayoutPanel _acts, _aliveActs;  // the rows of action buttons: one for the program lists, one for the keep-running list
        Dictionary<string, object> _w;     // last GET /api/watch (has "machines")
        Dictionary<string, object> _procs; // last POST /api/procs for the selected machine
        string _sel;                       // selected machine id
        string _optId;                     // running optimize id on the selected machine

        public ControlTab() {
            Dock = DockStyle.Fill;
            BackColor = Th.Bg;
            _head.Font = Th.MonoSafe(8.5f);
            _sum.Font = Th.MonoSafe(8.5f);
            _hint.Font = Th.MonoSafe(8f);
            _cards.Height = Th.Px(112);
            // Resize the colour cards whenever the panel is resized.
            _cards.Resize += (s, e) => FitCards();
            _l.Columns.Add("Colour", 100);
            _l.Columns.Add("Program", 270); _l.Columns.Add("What it is", 380); _l.Columns.Add("RAM", 80); _l.Columns.Add("CPU", 60);
            _l.Columns.Add("Why this colour", 360); _l.Columns.Add("Problem", 280);
            // The widths above are written at base size. Each one is passed once through Th.Px,
            // the same helper used for every other pixel size here, after all seven columns exist.
            foreach (ColumnHeader ch in _l.Columns) ch.Width = Th.Px(ch.Width);
            // Returns a colour for one cell, or null to keep the default. In the process views
            // column 0 takes the class colour and column 6 (Problem) turns amber only when it has
            // text. In the keep-running view only column 0 is coloured, by state.
            _l.CellColor = (it, col) => {
                // For the keep-running list the colour column shows the state of the kept app.
                if (_filter == "alive") {
                    if (col != 0) return null;
                    var row = it.Tag as Dictionary<string, object>;
                    return StateColor(row == null ? null : J.S(row, "state"));
                }
                if (col != 0) return col == 6 && it.SubItems[6].Text.Length > 0 ? Th.Amber : null;
                var md = it.Tag as Dictionary<string, object>;
                return ClsColor(md == null ? null : J.S(md, "cls"));
            };
            // Hovering the Program cell shows the program's file name.
            _l.Small = (it, col) => {
                if (col != 1) return null;
                var row = it.Tag as Dictionary<string, object>;
                return row == null ? null : J.S(row, "exe");
            };
            // Double-click opens the web lookup only in the process views; it does nothing in the
            // keep-running view.
            _l.DoubleClick += (s, e) => { if (_filter != "alive") Explain(); };
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, BackColor = Th.Bg, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, Th.Px(4), 0, 0) };
            // A filter button only sets _filter and refills from the cached _procs, so switching
            // filters makes no request.
            foreach (var f in new[] { "all", "essential", "important", "optional" }) {
                var b = new NeonButton(FilterName(f), Th.Magenta);
                string ff = f; b.Click += (s, e) => { _filter = ff; Fill(); };
                top.Controls.Add(b);
                _filterBtn[f] = b;
            }
            _sortBtn = new NeonButton("Sort: RAM", Th.Cyan);
            // Sorting happens locally in Fill. LoadProcs always asks the server for "mem" order,
            // so toggling here needs no reload.
            _sortBtn.Click += (s, e) => { _sort = _sort == "mem" ? "cpu" : "mem"; Fill(); };
            top.Controls.Add(_sortBtn);
            _optBtn = new NeonButton("Optimize", Th.Green).Primary();
            _optBtn.Click += (s, e) => Optimize(false);
            top.Controls.Add(_optBtn);
            _deepBtn = new NeonButton("Deep optimize", Th.Amber);
            _deepBtn.Click += (s, e) => Optimize(true);
            top.Controls.Add(_deepBtn);
            _cleanBtn = new NeonButton("Auto-clean: off", Th.Cyan);
            _cleanBtn.Click += (s, e) => ToggleClean();
            top.Controls.Add(_cleanBtn);
            _aliveBtn = new NeonButton("Keep-running list", Th.Green);
            _aliveBtn.Click += (s, e) => { _filter = "alive"; Fill(); };
            top.Controls.Add(_aliveBtn);
            // Registering the keep-running button under "alive" lets Fill highlight it the same
            // way as the filter buttons.
            _filterBtn["alive"] = _aliveBtn;

            // right-click on a process: everything there is to do with it
            var colour = new ContextMenuStrip {
                Renderer = new NeonRenderer(), BackColor = Th.Surface2, ForeColor = Th.Text,
                Font = Th.Ui(9f, FontStyle.Regular)
            };
            // Each item passes its class value to Mark. The last item sends "auto", which its
            // label describes as going back to ValdeLio's own colour.
            foreach (var p in new[] {
                Tuple.Create("Essential (red) - never stopped", "essential"),
                Tuple.Create("Important (yellow) - only Deep optimize stops it", "important"),
                Tuple.Create("Can go (green) - Optimize stops it", "optional"),
                Tuple.Create("Back to ValdeLio's own colour", "auto")
            }) {
                string cls = p.Item2;
                colour.Items.Add(p.Item1, null, (s, e) => Mark(cls));
            }
            var dash = new FlowLayoutPanel { Dock = DockStyle.Top, BackColor = Th.Bg, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            // Each tuple holds a label, a colour and the action its button runs.
            foreach (var u in new[] {
                Tuple.Create("Stop", Th.Red, Stop), Tuple.Create("Keep running", Th.Green, KeepRunning),
                Tuple.Create("Always stop", Th.Red, () => Rule("always-stop")),
                Tuple.Create("What is this? (web)", Th.Magenta, Explain)
            }) {
                var b = new NeonButton(u.Item1, u.Item2);
                // The action is copied into a local so that each click handler calls its own
                // action.
                Action act = u.Item3; b.Click += (s, e) => act();
                dash.Controls.Add(b);
            }
            // The colour choices sit behind one button that drops the colour menu just below it.
            var colBtn = new NeonButton("Change colour ▾", Th.Cyan);
            colBtn.Click += (s, e) => colour.Show(colBtn, 0, colBtn.Height);
            dash.Controls.Add(colBtn);
            // Right-click menu for the process views. It repeats the buttons and adds "Never stop
            // it", which sends the "keep" rule.
            var menu = new ContextMenuStrip {
                Renderer = new NeonRenderer(), BackColor = Th.Surface2, ForeColor = Th.Text,
                Font = Th.Ui(9f, FontStyle.Regular)
            };
            menu.Items.Add("Stop", null, (s, e) => Stop());
            menu.Items.Add("Keep running (start it again if it stops)", null, (s, e) => KeepRunning());
            menu.Items.Add("Never stop it (but don't restart it)", null, (s, e) => Rule("keep"));
            menu.Items.Add("Always stop", null, (s, e) => Rule("always-stop"));
            menu.Items.Add(new ToolStripSeparator());
            // The Mark items are built from the colour menu's own labels and mapped back to a
            // class by the label's first words. For example, "Can go (green) - Optimize stops it"
            // becomes "Mark Can go (green) - Optimize stops it" with class "optional", and a label
            // that starts with none of the three words maps to "auto".
            foreach (ToolStripItem it in colour.Items) {
                string label = ((ToolStripMenuItem)it).Text;
                string cls = label.StartsWith("Essential") ? "essential" : label.StartsWith("Important") ? "important" : label.StartsWith("Can go") ? "optional" : "auto";
                menu.Items.Add("Mark " + label, null, (s, e) => Mark(cls));
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("What is this? (web)", null, (s, e) => Explain());
            // Keep-running view: taking the app off the list, switching every PC / this PC, trying again.
            _aliveActs = new FlowLayoutPanel {
                Dock = DockStyle.Top, BackColor = Th.Bg, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false
            };
            var bAliveOff = new NeonButton("Take off the list", Th.Red);
            bAliveOff.Click += (s, e) => AliveOff();
            _aliveActs.Controls.Add(bAliveOff);
            _scopeBtn = new NeonButton("Keep on every PC", Th.Cyan);
            _scopeBtn.Click += (s, e) => AliveScope();
            _aliveActs.Controls.Add(_scopeBtn);
            var bAliveRetry = new NeonButton("Try again now", Th.Green);
            bAliveRetry.Click += (s, e) => AliveRetry();
            _aliveActs.Controls.Add(bAliveRetry);
            var amenu = new ContextMenuStrip {
                Renderer = new NeonRenderer(), BackColor = Th.Surface2, ForeColor = Th.Text,
                Font = Th.Ui(9f, FontStyle.Regular)
            };
            amenu.Items.Add("Take off the keep-running list", null, (s, e) => AliveOff());
            // the scope button's label follows the selected row
            _l.SelectedIndexChanged += (s, e) => {
                var r = Row();
                // A true "all" means the entry is kept on every PC, so the button offers narrowing
                // it to this PC; otherwise it offers widening it.
                if (_filter == "alive" && r != null) _scopeBtn.Text = J.B(r, "all") ? "Keep on this PC only" : "Keep on every PC";
            };
            amenu.Items.Add("Every PC / only this PC", null, (s, e) => AliveScope());
            amenu.Items.Add("Try again now", null, (s, e) => AliveRetry());
            // Selects the row under the pointer before showing the menu, because the menu actions
            // read Row(). A right-click on empty space shows no menu.
            _l.MouseUp += (s, e) => {
                if (e.Button != MouseButtons.Right) return;
                var h = _l.HitTest(e.Location);
                if (h.Item == null) return;
                h.Item.Selected = true;
                (_filter == "alive" ? amenu : menu).Show(_l, e.Location);
            };
            // The Border-coloured panel with a one-pixel padding draws a thin frame around the
            // list.
            var list = new Panel { Dock = DockStyle.Fill, BackColor = Th.Border, Padding = new Padding(1) };
            list.Controls.Add(_l);
            // Docking is laid out in reverse order of adding. The last top-docked control, _head,
            // ends up at the very top, followed by the cards, the filter row, the action rows and
            // the summary, and the Fill list takes what is left. Changing this order changes the
            // layout.
            Controls.Add(list);
            Controls.Add(_sum);
            Controls.Add(_aliveActs);
            Controls.Add(_acts = dash);
            Controls.Add(top);
            Controls.Add(_cards);
            Controls.Add(_head);
            Controls.Add(_hint);
            _hint.Text = "Red = essential (never stopped).  Yellow = important (only Deep optimize stops it).  Green = can go (Optimize stops it).  Keep running = started again if it stops.  Right-click = all actions.";
            // Nothing is fetched while the panel is hidden. Each visible tick reloads the watch
            // data, and every second tick also reloads the process list.
            _t.Tick += (s, e) => {
                if (!Visible) return;
                LoadWatch();
                if (++_tick % 2 == 0) LoadProcs();
            };
            _t.Start();
            _optT.Tick += (s, e) => PollOptimize();
            // Showing the panel fetches both at once instead of waiting up to 20 s for the next
            // process load. The busy flags drop any request already pending.
            VisibleChanged += (s, e) => { if (Visible) { LoadWatch(); LoadProcs(); } };
        }

        /// <summary>
        /// Any value other than the first three, "optional" included, is labelled "Can go".
        /// </summary>
        static string FilterName(string f) => f switch {
            "all" => "Everything", "essential" => "Essential", "important" => "Important", _ => "Can go"
        };
        /// <summary>
        /// An unknown or null class is shown as "?".
        /// </summary>
        static string ClsWord(string c) => c switch { "essential" => "Essential", "important" => "Important", "optional" => "Can go", _ => "?" };
        /// <summary>
        /// An unknown state is shown as the server sent it, and a null state as "?".
        /// </summary>
        static string StateWord(string s) => s switch {
            "running" or "running (old ValdeLio)" => "Running",
            "restarted" => "Restarted", "stopped" => "Stopped", "gave up" => "Gave up",
            "waiting" => "Waiting", "not seen" => "Not seen yet", "paused" => "Paused",
            "service" => "Windows service", "old ValdeLio" => "Needs update",
            "starting" => "Checking", _ => s ?? "?"
        };
        /// <summary>
        /// Both running states are green, the in-between states amber and "gave up" red; any other
        /// state is muted.
        /// </summary>
        static Color StateColor(string s) => s switch {
            "running" or "running (old ValdeLio)" => Th.Green,
            "restarted" or "stopped" or "waiting" => Th.Amber,
            "gave up" => Th.Red,
            _ => Th.Muted
        };
        static Color ClsColor(string c) => c switch { "essential" => Th.Red, "important" => Th.Amber, "optional" => Th.Green, _ => Th.Muted };

        void LoadWatch() {
            if (_busyW) return;
            _busyW = true;
            // Any exception is turned into an "error" dictionary, so the continuation handles one
            // shape of result whether the call failed or answered.
            Task.Run(() => { try { return ApiC.Get("/api/watch", 8000); } catch (Exception ex) { return J.N("error", ex.Message); } })
                .ContinueWith(t => {
                    _busyW = false;
                    if (IsDisposed) return;
                    var w = t.Result;
                    // On failure only the header changes. The previous _w and the cards stay as
                    // they were.
                    if (w == null || J.S(w, "error") != null) {
                        _head.Text = $"Control needs the main computer's data ({(w == null ? null : J.S(w, "error")) ?? "service not answering"})";
                        return;
                    }
                    _w = w;
                    var ms = J.A(w, "machines").OfType<Dictionary<string, object>>().ToList();
                    // Keeps the current selection while the machine still exists. Otherwise it
                    // picks the first non-Android machine, and failing that the first machine. For
                    // example, [tablet (android), pc1] selects pc1, and an empty list leaves _sel
                    // null.
                    if (_sel == null || !ms.Any(m => J.S(m, "id") == _sel)) {
                        var pc = ms.FirstOrDefault(m => J.S(m, "os") != "android");
                        var first = ms.FirstOrDefault();
                        _sel = (pc == null ? null : J.S(pc, "id")) ?? (first == null ? null : J.S(first, "id"));
                    }
                    // Cards are kept by machine id: cards whose machine has gone are removed and
                    // disposed, new ids get a card with a click handler, and each card is
                    // refreshed and marked if it is the selected one.
                    var have = _cards.Controls.OfType<MachineCard>().ToDictionary(c => c.Id);
                    foreach (var c in have.Values.Where(c => !ms.Any(m => J.S(m, "id") == c.Id)).ToList()) { _cards.Controls.Remove(c); c.Dispose(); }
                    foreach (var m in ms) {
                        string id = J.S(m, "id");
                        if (!have.TryGetValue(id, out var c)) { c = new MachineCard(id); c.Click += (s, e) => Pick(((MachineCard)s).Id); _cards.Controls.Add(c); }
                        c.Set(m, id == _sel);
                    }
                    _head.Text = $"Control  {(J.S(w, "ts") ?? "").Replace("T", " ")}   (main computer {J.S(w, "hub")})   - click a computer to see everything running on it";
                    FitCards();
                    // The first successful watch reply, or the first one after Pick clears _procs,
                    // loads the process list at once instead of waiting for the timer.
                    if (_procs == null) LoadProcs();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Sizes each card to its share of the panel width (never narrower than MachineCard.BaseW, at most
        // twice that) and fits the panel's height to the cards, plus the scrollbar when one shows.
        void FitCards() {
            var cards = _cards.Controls.OfType<MachineCard>().ToList();
            if (cards.Count > 0) {
                int margin = cards[0].Margin.Horizontal;
                // With 1001 px of client width, no padding, three cards and 6 px margins, avail is
                // 1000 and each card gets 1000/3 - 6 = 327 px, kept between BaseW and twice BaseW.
                int avail = _cards.ClientSize.Width - _cards.Padding.Horizontal - 1;
                int w = Math.Max(MachineCard.BaseW, Math.Min(MachineCard.BaseW * 2, avail / cards.Count - margin));
                foreach (var c in cards) if (c.Width != w) c.Width = w;
            }
            // WrapContents is off, so the cards form a single row and the bottom of the last
            // control marks where the row ends.
            var last = _cards.Controls.OfType<Control>().LastOrDefault();
            if (last == null) return;
            int need = last.Bottom + last.Margin.Bottom + (_cards.HorizontalScroll.Visible ? SystemInformation.HorizontalScrollBarHeight : 0);
            if (need > 0 && need != _cards.Height) _cards.Height = need;
        }

        /// <summary>
        /// Clearing _procs makes Fill show "Loading" for the new machine instead of the old
        /// machine's list.
        /// </summary>
        void Pick(string id) {
            if (id == _sel) return;
            _sel = id; _procs = null;
            Fill();
            foreach (var c in _cards.Controls.OfType<MachineCard>()) c.Selected = c.Id == id;
            // If an earlier request is still pending, this call is skipped. The list then arrives
            // with the next watch reply, because _procs is now null.
            LoadProcs();
        }

        /// <summary>
        /// Returns null when there is no watch data yet or when _sel is not among its machines.
        /// </summary>
        Dictionary<string, object> SelMachine() => (_w == null ? null : J.A(_w, "machines").OfType<Dictionary<string, object>>().FirstOrDefault(m => J.S(m, "id") == _sel));
        /// <summary>
        /// True only when the selected machine's os is exactly "android". It is false when no
        /// machine is selected.
        /// </summary>
        bool Android {
            get {
                var m = SelMachine();
                return (m == null ? null : J.S(m, "os")) == "android";
            }
        }

        // Fetches the whole process list for the selected PC.
        void LoadProcs() {
            if (_busyP || _sel == null) return;
            // Android machines are never asked for a process list. _procs is cleared so that Fill
            // shows the tablet note.
            if (Android) { _procs = null; Fill(); return; }
            _busyP = true;
            // The id is captured so that a reply arriving after the user has picked another
            // machine is dropped; _busyP is still cleared in that case.
            string id = _sel;
            // A failed call is stored as _procs with an "error" key, and Fill shows that error
            // instead of the list.
            Task.Run(() => { try { return ApiC.Post("/api/procs", J.N("machine", id, "sort", "mem"), 45000); } catch (Exception ex) { return J.N("error", ex.Message); } })
                .ContinueWith(t => {
                    _busyP = false;
                    if (IsDisposed || id != _sel) return;
                    _procs = t.Result;
                    Fill();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// True only when both the watch data and a process reply are cached. It stays false while
        /// an Android machine is selected, because _procs is kept null then.
        /// </summary>
        public bool Loaded => _w != null && _procs != null;

        /// <summary>
        /// Returns the Tag of the first selected item, or null when nothing is selected.
        /// </summary>
        Dictionary<string, object> Row() => _l.SelectedItems.Count > 0 ? _l.SelectedItems[0].Tag as Dictionary<string, object> : null;

        /// <summary>
        /// Rebuilds the list from the cached data only. The selected row is remembered first so
        /// that it can be selected again after Items.Clear.
        /// </summary>
        void Fill() {
            foreach (var kv in _filterBtn) kv.Value.Selected(kv.Key == _filter);
            _sortBtn.Text = _sort == "mem" ? "Sort: RAM" : "Sort: CPU";
            var sel = Row();
            // Process rows are found again by pid, with -1 when nothing was selected. Keep-running
            // rows are found again by key, because a kept program need not be running.
            long keepPid = sel == null ? -1 : J.L(sel, "pid");
            string keepKey = sel == null ? null : J.S(sel, "key");
            bool alive = _filter == "alive";
            _acts.Visible = !alive;
            _aliveActs.Visible = alive;
            var cols = alive ? AliveCols : ProcCols;
            // Both column sets have seven headings, so a header is renamed only where the text
            // differs.
            for (int i = 0; i < cols.Length; i++) if (_l.Columns[i].Text != cols[i]) _l.Columns[i].Text = cols[i];
            // BeginUpdate is matched by the EndUpdate on each of the two exits: the early return
            // of the keep-running view and the end of the method.
            _l.BeginUpdate();
            _l.Items.Clear();
            var machine = SelMachine();
            string name = (machine == null ? null : J.S(machine, "name")) ?? "this computer";
            if (Android) {
                _sum.Text = name + " is a tablet/phone: its top programs are in the Watch tab; stopping things there is not offered.";
            } else if (_procs == null) {
                _sum.Text = "Loading everything running on " + name + "... (a PC answers within 30 s)";
            } else if (J.S(_procs, "error") != null) {
                _sum.Text = J.S(_procs, "error") == "only the main computer has the full lists"
                    ? "Control runs on your main computer - open ValdeLio there (or the ValdeLio app on the tablet)."
                    : name + ": " + J.S(_procs, "error");
            } else {
                var groups = J.D(_procs, "groups");
                // Builds one group's summary, for example "Can go 12 (1.4 GB, 3% CPU)". Only the
                // optional group shows memory, and a group missing from the reply gives an empty
                // string.
                Func<string, string> grp = c => {
                    var g = groups == null ? null : J.D(groups, c);
                    if (g == null) return "";
                    return ClsWord(c) + " " + J.L(g, "count") + " (" + (c == "optional" ? Gb(J.L(g, "mem")) + ", " : "") + Math.Round(Convert.ToDouble(g["cpu"] ?? 0)) + "% CPU)";
                };
                _sum.Text = name + ": " + J.L(_procs, "count") + " running   |   " + grp("essential") + "   |   " + grp("important") + "   |   " + grp("optional");
                // The keep-running entries arrive inside the process reply, so the count on the
                // button is refreshed whenever the list loads, whatever the view.
                var kept = J.A(_procs, "alive").OfType<Dictionary<string, object>>().ToList();
                _aliveBtn.Text = "Keep-running list" + (kept.Count > 0 ? " (" + kept.Count + ")" : "");
                if (alive) {
                    int gaveUp = kept.Count(a => J.S(a, "state") == "gave up");
                    string body = kept.Count == 0
                        ? "nothing on the keep-running list yet - pick a program in Everything and press Keep running"
                        : kept.Count + " on the keep-running list   |   running " + kept.Count(a => (J.S(a, "state") ?? "").StartsWith("running")) + (gaveUp > 0 ? "   |   gave up " + gaveUp : "");
                    _sum.Text = name + ": " + body + (J.B(_procs, "aliveWorks") ? "" : "   |   this PC needs the newer ValdeLio before it restarts anything");
                    foreach (var a in kept.OrderBy(a => J.S(a, "title"))) {
                        long restarts = J.L(a, "restarts");
                        string last = J.S(a, "lastRestart");
                        // A kept program with no running instance shows "-" for RAM and CPU
                        // instead of zeros.
                        bool up = J.L(a, "count") > 0;
                        var it = new ListViewItem(new[] {
                            StateWord(J.S(a, "state")), J.S(a, "title") ?? J.S(a, "exe"), J.S(a, "detail") ?? "",
                            up ? Gb(J.L(a, "mem")) : "-", up ? Math.Round(Cpu(a), 1) + "%" : "-",
                            J.B(a, "all") ? "every PC" : "this PC",
                            restarts == 0 ? "" : restarts + "x" + (last != null && last.Length > 11 ? ", last " + last.Substring(11) : "")
                        }) { Tag = a };
                        if (J.S(a, "key") == keepKey) it.Selected = true;
                        _l.Items.Add(it);
                    }
                    _l.EndUpdate();
                    return;
                }
                // The rows are filtered by class unless the filter is "all".
                var rows = J.A(_procs, "procs").OfType<Dictionary<string, object>>().Where(p => _filter == "all" || J.S(p, "cls") == _filter);
                // CPU order breaks ties by memory, so many idle processes at 0% still come out
                // largest first.
                rows = _sort == "cpu"
                    ? rows.OrderByDescending(p => Cpu(p)).ThenByDescending(p => J.L(p, "mem"))
                    : rows.OrderByDescending(p => J.L(p, "mem"));
                foreach (var p in rows) {
                    var it = new ListViewItem(new[] {
                        ClsWord(J.S(p, "cls")), J.S(p, "title") ?? J.S(p, "name"), J.S(p, "what") ?? "",
                        Gb(J.L(p, "mem")), Math.Round(Cpu(p), 1) + "%", J.S(p, "why") ?? "", J.S(p, "problem") ?? ""
                    }) { Tag = p };
                    if (J.L(p, "pid") == keepPid) it.Selected = true;
                    _l.Items.Add(it);
                }
                // The auto-clean state comes from the process reply and is applied only in the
                // process views, because the keep-running view returns earlier.
                bool on = J.B(_procs, "autoClean");
                _cleanBtn.Text = on ? "Auto-clean: on" : "Auto-clean: off";
                _cleanBtn.Selected(on);
            }
            _l.EndUpdate();
        }

        /// <summary>
        /// A missing or null cpu value counts as 0.
        /// </summary>
        static double Cpu(Dictionary<string, object> p) => !p.ContainsKey("cpu") || p["cpu"] == null ? 0 : Convert.ToDouble(p["cpu"]);

        /// <summary>
        /// Checks in this order: a machine is picked, it is not Android, and a row is selected. The
        /// first failed check shows its message and returns false.
        /// </summary>
        bool Ready(out Dictionary<string, object> m, out Dictionary<string, object> p) {
            m = SelMachine();
            p = Row();
            if (m == null) { Say("Pick a computer first."); return false; }
            if (Android) { Say("Stopping things on tablets/phones is not offered."); return false; }
            if (p == null) { Say("Pick a program in the list first."); return false; }
            return true;
        }

        void Stop() {
            if (!Ready(out var m, out var p)) return;
            // Builds the stop request without sending it. It runs only after the user confirms in
            // Ask, or after the keep-running entry has been removed.
            Func<Dictionary<string, object>> stop = () => ApiC.Post("/api/watch/action", J.N("machine", J.S(m, "id"), "action", "stop-process", "pid", J.L(p, "pid"), "name", J.S(p, "name"), "startMs", J.L(p, "startMs"), "confirm", true), 90000);
            // Essential programs are refused outright unless they are on the keep-running list;
            // those go to the branch below.
            if (J.S(p, "cls") == "essential" && !J.B(p, "alive")) {
                Say((J.S(p, "title") ?? J.S(p, "name")) + " is Essential (" + J.S(p, "why") + "), so ValdeLio won't stop it.\n\nIf you're sure it can go, use Mark important first.");
                return;
            }
            if (J.B(p, "alive")) {
                // Removes the program from the keep-running list first and sends the stop only
                // when that succeeds. Otherwise the removal reply becomes the result that Ask
                // shows. Both calls run on Ask's worker thread.
                Ask((J.S(p, "title") ?? J.S(p, "name")) + " is on the keep-running list, so ValdeLio would start it again in 30 seconds.\n\nTake it off the list for " + J.S(m, "name") + " and stop it?", () => {
                    var r = ApiC.Post("/api/police/act", J.N("act", "keep-running-off", "machine", J.S(m, "id"), "key", J.S(p, "key"), "exe", J.S(p, "exe"), "title", J.S(p, "title"), "from", "dashboard"), 60000);
                    return J.B(r, "ok") ? stop() : r;
                });
                return;
            }
            // The confirmation for Important programs also quotes the reason the program was given
            // that colour.
            Ask("Stop " + J.S(p, "title") + " on " + J.S(m, "name") + "?\n\nIt uses " + Gb(J.L(p, "mem")) + " of RAM. Its child processes stop too, and unsaved work in it is lost."
                + (J.S(p, "cls") == "important" ? "\n\nIt's marked Important: " + J.S(p, "why") + "." : ""), stop);
        }

        void KeepRunning() {
            if (!Ready(out var m, out var p)) return;
            // Restarting needs both a key and a program path, so rows without either are refused
            // before the choice dialog.
            if (string.IsNullOrEmpty(J.S(p, "key")) || string.IsNullOrEmpty(J.S(p, "path"))) {
                Say("That line has no program file, so ValdeLio can't start it again.");
                return;
            }
            string title = J.S(p, "title") ?? J.S(p, "name");
            // Choose returns 0 for this PC, 1 for every PC and -1 when cancelled. pick == 1
            // becomes the "all" flag.
            int pick = Choose("Keep " + title + " running?\n\nIf it stops, ValdeLio starts it again after 30 seconds, the same way it was started. If it keeps stopping (3 tries), ValdeLio stops trying and tells you. Police, Optimize and auto-clean never stop it.",
                "Only on " + J.S(m, "name"), "On every PC");
            if (pick < 0) return;
            // The choice dialog already confirmed the action, so Ask gets no question, and
            // showResult makes it show the server's answer.
            Ask(null, () => ApiC.Post("/api/police/act", J.N("act", "keep-running", "all", pick == 1, "machine", J.S(m, "id"), "key", J.S(p, "key"), "exe", J.S(p, "exe"), "title", title, "from", "dashboard"), 60000), true);
        }

        /// <summary>
        /// Unlike Ready, this does not refuse Android machines; it only needs a machine and a
        /// selected row.
        /// </summary>
        bool AliveRow(out Dictionary<string, object> m, out Dictionary<string, object> a) {
            m = SelMachine();
            a = Row();
            if (m == null || a == null) { Say("Pick a program in the keep-running list first."); return false; }
            return true;
        }

        void AliveOff() {
            if (!AliveRow(out var m, out var a)) return;
            // Sends the entry's current "all" flag, so the removal uses the same scope the entry
            // was kept with.
            Ask("Take " + J.S(a, "title") + " off the keep-running list" + (J.B(a, "all") ? " (for every PC)" : " for " + J.S(m, "name")) + "?\n\nValdeLio won't start it again when it stops. It keeps running now, and Police / Optimize still leave it alone.",
                () => ApiC.Post("/api/police/act", J.N("act", "keep-running-off", "all", J.B(a, "all"), "machine", J.S(m, "id"), "key", J.S(a, "key"), "exe", J.S(a, "exe"), "title", J.S(a, "title"), "from", "dashboard"), 60000));
        }

        void AliveScope() {
            if (!AliveRow(out var m, out var a)) return;
            // Changes the scope by sending "keep-running" again with the "all" flag inverted from
            // the entry's current value.
            bool toAll = !J.B(a, "all");
            Ask(toAll ? "Keep " + J.S(a, "title") + " running on every PC?\n\nEach PC starts it again if it stops there (once it has run on that PC)."
                      : "Keep " + J.S(a, "title") + " running on " + J.S(m, "name") + " only?",
                () => ApiC.Post("/api/police/act", J.N("act", "keep-running", "all", toAll, "machine", J.S(m, "id"), "key", J.S(a, "key"), "exe", J.S(a, "exe"), "title", J.S(a, "title"), "from", "dashboard"), 60000));
        }

        void AliveRetry() {
            if (!AliveRow(out var m, out var a)) return;
            // Runs without a confirmation and always shows the server's reply.
            Ask(null, () => ApiC.Post("/api/police/act", J.N("act", "keep-running-retry", "machine", J.S(m, "id"), "key", J.S(a, "key"), "exe", J.S(a, "exe"), "title", J.S(a, "title"), "from", "dashboard"), 60000), true);
        }

        /// <summary>
        /// act is either "keep" (never stop) or "always-stop". Both need a key, and the request
        /// also carries the row's pid and startMs.
        /// </summary>
        void Rule(string act) {
            if (!Ready(out var m, out var p)) return;
            if (string.IsNullOrEmpty(J.S(p, "key"))) { Say("That line has no program file to make a rule for."); return; }
            string title = J.S(p, "title") ?? J.S(p, "name");
            string q = act == "keep"
                ? "Never stop " + title + "?\n\nValdeLio (Police, Optimize and auto-clean) will never stop it, on any PC. (It is not started again if it closes - that is Keep running.)"
                : "Always stop " + title + "?\n\nIt goes on the never-run list for every PC: stopped now, its startup entries disabled, and stopped on sight from then on (once Police is in enforce mode).";
            // When always-stop targets an Essential program, the question begins with its
            // Essential reason.
            if (act == "always-stop" && J.S(p, "cls") == "essential")
                q = title + " is marked Essential (" + J.S(p, "why") + ").\n\n" + q;
            Ask(q, () => ApiC.Post("/api/police/act", J.N("act", act, "machine", J.S(m, "id"), "key", J.S(p, "key"), "exe", J.S(p, "exe"), "title", title, "pid", J.L(p, "pid"), "startMs", J.L(p, "startMs"), "from", "dashboard"), 120000));
        }

        void Mark(string cls) {
            if (!Ready(out var m, out var p)) return;
            if (string.IsNullOrEmpty(J.S(p, "key"))) { Say("That line has no program file to mark."); return; }
            // Runs without a confirmation and sends no machine id. Because showResult is not set,
            // Ask shows a dialog only when the reply is not ok.
            Ask(null, () => ApiC.Post("/api/procs/tag", J.N("key", J.S(p, "key"), "cls", cls, "title", J.S(p, "title"), "exe", J.S(p, "exe")), 15000));
        }

        void Explain() {
            var m = SelMachine();
            var p = Row();
            // Uses its own checks instead of Ready and also needs an exe to look up.
            if (m == null || p == null || Android) { Say("Pick a program in the list first."); return; }
            if (string.IsNullOrEmpty(J.S(p, "exe"))) { Say("That line has no program file to look up."); return; }
            new ExplainForm(J.N("machine", J.S(m, "id"), "machineName", J.S(m, "name"), "key", J.S(p, "key"), "exe", J.S(p, "exe"), "title", J.S(p, "title"),
                "path", J.S(p, "path"), "company", J.S(p, "company"), "pid", 0L), false, 0).Show(FindForm());
        }

        void ToggleClean() {
            // Asks for the opposite of the state in the last process reply. With no reply yet it
            // offers to turn auto-clean on. The request carries the wanted state, not a toggle.
            bool on = !(_procs != null && J.B(_procs, "autoClean"));
            Ask(on ? "Turn auto-clean on?\n\nLeftovers marked Can go (green) are stopped by themselves after 10 minutes, on every PC. Your own programs and anything you opened are never auto-stopped."
                   : "Turn auto-clean off?\n\nLeftovers are only reported again.",
                () => ApiC.Post("/api/autoclean", J.N("on", on), 15000));
        }

        /// <summary>
        /// Optimizing takes two requests. A dry run returns the plan shown for confirmation; a
        /// confirmed run returns an id, which PollOptimize then follows. _optId allows only one run
        /// to be tracked at a time.
        /// </summary>
        void Optimize(bool deep) {
            var m = SelMachine();
            if (m == null) { Say("Pick a computer first."); return; }
            if (Android) { Say("Optimize works on the PCs only."); return; }
            if (_optId != null) { Say("Optimize is already running - wait for it to finish."); return; }
            string id = J.S(m, "id");
            string name = J.S(m, "name");
            string lv = deep ? "deep" : "normal";
            // The wait cursor covers the dry run and is reset first thing in its continuation.
            Cursor = Cursors.WaitCursor;
            Task.Run(() => { try { return ApiC.Post("/api/optimize", J.N("machine", id, "level", lv, "dry", true), 60000); } catch (Exception ex) { return J.N("error", ex.Message); } })
                .ContinueWith(t => {
                    Cursor = Cursors.Default;
                    var plan = t.Result;
                    if (J.S(plan, "error") != null) { Say(name + ": " + J.S(plan, "error")); return; }
                    var procs = J.A(plan, "procs").OfType<Dictionary<string, object>>().ToList();
                    if (procs.Count == 0) {
                        Say("Nothing to stop on " + name + " - everything left is " + (deep ? "essential." : "essential or important."));
                        return;
                    }
                    // At most 14 programs are listed. For example, 20 programs give 14 lines
                    // followed by "... and 6 more".
                    string lines = string.Join("\n", procs.Take(14).Select(x => "  " + J.S(x, "title") + "  -  " + Gb(J.L(x, "mem")) + "  (" + J.S(x, "why") + ")"))
                        + (procs.Count > 14 ? "\n  ... and " + (procs.Count - 14) + " more" : "");
                    string q = (deep ? "Deep optimize " : "Optimize ") + name + "?\n\nValdeLio stops these " + procs.Count + " programs one at a time, biggest first (about " + Gb(J.L(plan, "mem")) + " of RAM):\n\n"
                        + lines + "\n\nEssential (red) programs are never touched"
                        + (deep ? ". Deep also stops Important (yellow) ones - unsaved work in them is lost." : "; Important (yellow) ones stay.");
                    // Answering No ends here: only the dry run has been sent, and nothing is
                    // stopped.
                    if (LinkMsg.Show(FindForm(), q, "ValdeLio Control - confirm", MessageBoxButtons.YesNo, deep ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes) return;
                    Task.Run(() => { try { return ApiC.Post("/api/optimize", J.N("machine", id, "level", lv, "confirm", true), 60000); } catch (Exception ex) { return J.N("error", ex.Message); } })
                        .ContinueWith(t => {
                            var r = t.Result;
                            // A reply without an id means no run started. Its msg, or its error,
                            // is shown and no polling begins.
                            if (J.S(r, "id") == null) { Say(J.S(r, "msg") ?? J.S(r, "error") ?? "Optimize did not start."); return; }
                            _optId = J.S(r, "id");
                            _optBtn.Enabled = _deepBtn.Enabled = false;
                            _head.Text = J.S(r, "msg");
                            _optT.Start();
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void PollOptimize() {
            // Reads the id and stops the timer before the request, so a slow reply cannot overlap
            // the next tick.
            string id = _optId;
            _optT.Stop();
            if (id == null) return;
            Task.Run(() => { try { return ApiC.Post("/api/optimize/status", J.N("id", id), 10000); } catch (Exception ex) { return J.N("error", ex.Message); } })
                .ContinueWith(t => {
                    if (IsDisposed) return;
                    var a = t.Result;
                    // A failed status request ends tracking of the run and enables the buttons
                    // again.
                    if (J.S(a, "error") != null) {
                        _optId = null;
                        _optBtn.Enabled = _deepBtn.Enabled = true;
                        _head.Text = "Optimize: " + J.S(a, "error");
                        return;
                    }
                    // While the run is unfinished, the header shows progress, such as "Optimizing
                    // pc1: 3 of 10 - stopping x", and the timer starts again for the next check.
                    if (J.S(a, "state") != "done") {
                        _head.Text = "Optimizing " + J.S(a, "name") + ": " + J.L(a, "done") + " of " + J.L(a, "total")
                            + (J.S(a, "now") != null ? "  -  " + (J.S(a, "now") == "measuring" ? "measuring RAM again" : "stopping " + J.S(a, "now")) : "");
                        _optT.Start();
                        return;
                    }
                    _optId = null;
                    _optBtn.Enabled = _deepBtn.Enabled = true;
                    // A missing or null "freed" counts as 0, and the RAM line is then left out of
                    // both the header and the dialog.
                    long freed = a["freed"] == null ? 0 : Convert.ToInt64(a["freed"]);
                    string lines = string.Join("\n", J.A(a, "lines").Cast<object>().Select(x => "  " + x));
                    _head.Text = "Optimize " + J.S(a, "name") + " done: stopped " + J.L(a, "stopped") + " of " + J.L(a, "total") + (freed > 0 ? ", RAM in use down by " + Gb(freed) : "");
                    LinkMsg.Show(FindForm(), "Optimize " + J.S(a, "name") + " done.\n\nStopped " + J.L(a, "stopped") + " of " + J.L(a, "total")
                        + (J.L(a, "failed") > 0 ? " (" + J.L(a, "failed") + " skipped)" : "")
                        + (freed > 0 ? "\nRAM in use went down by " + Gb(freed) : "") + ".\n\n" + lines,
                        "ValdeLio Control", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Both lists reload after the result dialog closes, so the cards and rows
                    // reflect the stopped programs.
                    LoadWatch();
                    LoadProcs();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A plain message with an OK button, used for refusals and errors that need no answer.
        /// </summary>
        void Say(string s) => LinkMsg.Show(FindForm(), s, "ValdeLio Control");

        // Asks first (unless question is null), runs the call off the UI thread, then shows its answer
        // when asked, when showResult is set, or when it failed, and reloads the process list.
        void Ask(string question, Func<Dictionary<string, object>> call, bool showResult = false) {
            if (question != null && LinkMsg.Show(FindForm(), question, "ValdeLio Control - confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Cursor = Cursors.WaitCursor;
            // GetBaseException reaches the innermost exception, so the dialog shows the root error
            // message instead of a wrapper's.
            Task.Run(() => { try { return call(); } catch (Exception ex) { return J.N("error", ex.GetBaseException().Message); } })
                .ContinueWith(t => {
                    Cursor = Cursors.Default;
                    var r = t.Result;
                    // With a question or showResult the reply is always shown; Mark, which has
                    // neither, shows one only when the reply is not ok. A reply with neither msg
                    // nor error reads "done".
                    if (question != null || showResult || !J.B(r, "ok"))
                        LinkMsg.Show(FindForm(), J.S(r, "msg") ?? J.S(r, "error") ?? "done", "ValdeLio Control", MessageBoxButtons.OK, J.B(r, "ok") ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // Reloads even after a failure, so the list follows whatever the server now
                    // reports.
                    LoadProcs();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Two-choice dialog: 0 = first button, 1 = second, -1 = cancelled.
        int Choose(string question, string a, string b) {
            using (var f = new Form {
                Text = "ValdeLio Control", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent, BackColor = Th.Bg, ForeColor = Th.Text, ShowInTaskbar = false,
                Font = Th.Ui(9.5f, FontStyle.Regular)
            }) {
                // Stays -1 when the dialog is closed with Cancel or the window's close box.
                int res = -1;
                var text = new Label { Text = question, AutoSize = false, Width = Th.Px(460), Location = new Point(Th.Px(16), Th.Px(16)), ForeColor = Th.Text };
                // Measures the word-wrapped question at the label's fixed width and adds 8 px, so
                // long questions grow the label downwards.
                text.Height = TextRenderer.MeasureText(question, f.Font, new Size(text.Width, 2000), TextFormatFlags.WordBreak).Height + Th.Px(8);
                var btns = new FlowLayoutPanel { Location = new Point(Th.Px(16), text.Bottom + Th.Px(12)), AutoSize = true, BackColor = Th.Bg };
                var first = new NeonButton(a, Th.Green).Primary();
                first.Click += (s, e) => { res = 0; f.Close(); };
                var second = new NeonButton(b, Th.Cyan);
                second.Click += (s, e) => { res = 1; f.Close(); };
                var cancel = new NeonButton("Cancel", Th.Muted);
                cancel.Click += (s, e) => f.Close();
                btns.Controls.Add(first);
                btns.Controls.Add(second);
                btns.Controls.Add(cancel);
                f.Controls.Add(text);
                f.Controls.Add(btns);
                // The client area fits the label's width and the button row's preferred height,
                // with 16 px margins.
                f.ClientSize = new Size(text.Right + Th.Px(16), btns.Top + btns.PreferredSize.Height + Th.Px(16));
                // ShowDialog blocks until a button closes the form. The using block then disposes
                // it, and res holds the choice.
                f.ShowDialog(FindForm());
                return res;
            }
        }

        /// <summary>
        /// Below 1 GiB the value is rounded to whole MB; from 1 GiB it is shown in GB with one
        /// decimal. For example, 536870912 becomes "512 MB" and 1610612736 becomes "1.5 GB".
        /// </summary>
        public static string Gb(long b) => b < 1073741824L ? Math.Round(b / 1048576.0) + " MB" : Math.Round(b / 1073741824.0, 1) + " GB";

        /// <summary>
        /// The headings for the two views, seven each, in the same order as the sub-items that Fill
        /// builds for each row.
        /// </summary>
        static readonly string[] ProcCols = { "Colour", "Program", "What it is", "RAM", "CPU", "Why this colour", "Problem" };
        static readonly string[] AliveCols = { "State", "Program", "What is happening", "RAM", "CPU", "Kept on", "Restarts" };
    }
}
