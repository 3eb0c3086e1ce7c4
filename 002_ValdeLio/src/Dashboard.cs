using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValdeLio {

    // One log for both programs: logs/valdelio.log under the data folder.
    public static class Log {
        static readonly object _lk = new object();
        public static void W(string m) {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m;
            lock (_lk) { try { Directory.CreateDirectory(Paths.Logs); File.AppendAllText(Paths.LogFile, line + Environment.NewLine); } catch { } }
        }
    }

    // The tray's side of the service's local API: HTTP on 127.0.0.1 with the token from api.token.
    public static class ApiC {
        public const int DefaultPort = 47780;
        public static int Port {
            get { try { long p = J.L(J.Obj(File.ReadAllText(Paths.Config)), "ApiPort"); return p > 0 ? (int)p : DefaultPort; } catch { return DefaultPort; } }
        }
        static string SignalFile { get { return Path.Combine(Paths.Data, "tray-" + Environment.UserName + ".signal"); } }
        public static Dictionary<string, object> Get(string path, int ms) { return Call("GET", path, null, ms); }
        public static Dictionary<string, object> Post(string path, Dictionary<string, object> body, int ms) { return Call("POST", path, body, ms); }
        static Dictionary<string, object> Call(string method, string path, Dictionary<string, object> body, int ms) {
            var rq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            rq.Method = method; rq.Timeout = ms; rq.ReadWriteTimeout = ms; rq.Proxy = null;
            rq.Headers["X-ValdeLio-Token"] = File.ReadAllText(Paths.ApiToken).Trim();
            if (body != null) {
                byte[] b = Encoding.UTF8.GetBytes(J.Str(body));
                rq.ContentType = "application/json";
                using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            try { using (var r = (HttpWebResponse)rq.GetResponse()) using (var sr = new StreamReader(r.GetResponseStream())) return J.Obj(sr.ReadToEnd()); }
            catch (WebException e) when (e.Response != null) {
                using (var sr = new StreamReader(e.Response.GetResponseStream())) {
                    string t = sr.ReadToEnd();
                    try { return J.Obj(t); } catch { throw new Exception(((HttpWebResponse)e.Response).StatusCode + ": " + t); }
                }
            }
        }
        // A second start leaves this signal for the first one, which shows its window.
        public static void Signal() { try { Directory.CreateDirectory(Paths.Data); File.WriteAllText(SignalFile, Util.NowMs.ToString()); } catch { } }
        public static bool TakeSignal() {
            try { if (!File.Exists(SignalFile)) return false; File.Delete(SignalFile); return true; } catch { return false; }
        }
    }

    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            if (args.Length > 0 && (args[0] == "--vdd-install" || args[0] == "--vdd-uninstall")) return VddSetup.Run(args);
            // one tray a user and data folder: the first holds a lock on this file while it runs
            string lk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeLio", "tray-" + Crypto.Sha256Hex(Paths.Data).Substring(0, 12) + ".lock");
            Directory.CreateDirectory(Path.GetDirectoryName(lk));
            using (var one = new FileStream(lk, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) {
                try { one.Lock(0, 1); } catch (IOException) { ApiC.Signal(); return 0; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayApp(args.Contains("--show")));
            }
            return 0;
        }
    }

    // The dashboard window: Control, Phone, Watch, Roam and Log tabs.
    public class Dashboard : Form {
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        readonly Label _top = new Label { Dock = DockStyle.Top, ForeColor = Th.Text, BackColor = Th.Panel };
        readonly TextBox _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Th.Field, ForeColor = Th.Text };
        readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer { Interval = 5000 };

        public Dashboard(TrayApp tray) {
            Text = "ValdeLio " + Ver.Version; BackColor = Th.Bg; ForeColor = Th.Text; Font = Th.Ui(9f);
            Size = new Size(Th.Px(1100), Th.Px(720)); StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Th.TrayIcon("green"); } catch { }
            _top.Height = Th.Px(28); _top.Font = Th.MonoSafe(9f); _top.Padding = new Padding(Th.Px(8), Th.Px(6), 0, 0);
            _log.Font = Th.MonoSafe(8.5f);
            Add("control", "Control", new ControlTab());
            Add("phone", "Phone", new PhoneTab());
            Add("watch", "Watch", new WatchTab());
            var roam = new Panel { Dock = DockStyle.Fill, BackColor = Th.Bg };
            var onOff = new NeonButton(Roam.Enabled ? "Roaming: on" : "Roaming: off", Th.Cyan) { Dock = DockStyle.Top };
            onOff.Selected(Roam.Enabled);
            onOff.Click += delegate { Roam.Enabled = !Roam.Enabled; onOff.Text = Roam.Enabled ? "Roaming: on" : "Roaming: off"; onOff.Selected(Roam.Enabled); };
            var canvas = new RoamCanvas { Dock = DockStyle.Fill };
            roam.Controls.Add(canvas); roam.Controls.Add(onOff);
            _t.Tick += delegate { if (_tabs.SelectedTab != null && _tabs.SelectedTab.Name == "roam") canvas.Invalidate(); };
            Add("roam", "Screens", roam);
            Add("log", "Log", _log);
            Controls.Add(_tabs); Controls.Add(_top);
            _tabs.SelectedIndexChanged += delegate { if (_tabs.SelectedTab.Name == "log") LoadLog(); };
            _t.Tick += delegate { if (_tabs.SelectedTab != null && _tabs.SelectedTab.Name == "log") LoadLog(); };
            _t.Start();
            FormClosed += delegate { _t.Dispose(); };
            HandleCreated += delegate { Th.DarkTitle(this); };
        }

        void Add(string name, string title, Control c) {
            var p = new TabPage(title) { Name = name, BackColor = Th.Bg, Padding = new Padding(Th.Px(6)) };
            c.Dock = DockStyle.Fill; p.Controls.Add(c); _tabs.TabPages.Add(p);
        }

        public void ShowTab(string name) {
            var p = _tabs.TabPages[name];
            if (p != null) _tabs.SelectedTab = p;
            if (name == "log") LoadLog();
        }

        void LoadLog() {
            string t;
            try {
                using (var fs = new FileStream(Paths.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (var r = new StreamReader(fs))
                    t = string.Join(Environment.NewLine, r.ReadToEnd().Split('\n').Reverse().Take(400).Reverse().Select(l => l.TrimEnd('\r')));
            } catch (Exception e) { t = "no log yet (" + e.Message + ")"; }
            t += Environment.NewLine + "--- phone ---" + Environment.NewLine + Adb.LogText();
            if (t != _log.Text) { _log.Text = t; _log.SelectionStart = _log.TextLength; _log.ScrollToCaret(); }
        }

        public void UpdateFrom(Dictionary<string, object> st, string err) {
            var node = J.D(st, "node");
            _top.Text = st == null ? "ValdeLio service not answering" + (err != null ? ": " + err : "")
                : (J.S(node, "name") ?? "?") + "  (" + (J.S(node, "role") ?? "?") + ")   ·   " + Th.StateWord(J.S(st, "state")) + "   ·   " + (J.S(st, "summary") ?? "");
            _top.ForeColor = st == null ? Th.Red : Th.StateColor(J.S(st, "state"));
        }
    }

    // The Connection Keeper window: each linked PC's file share, SSH and sync state, and the Claude app.
    public class KeeperPanel : Form {
        readonly NeonList _l = new NeonList();
        readonly Label _claude = new Label { Dock = DockStyle.Top, ForeColor = Th.Text };
        public KeeperPanel() {
            Text = "ValdeLio - Connection Keeper"; BackColor = Th.Bg; ForeColor = Th.Text; Font = Th.Ui(9f);
            Size = new Size(Th.Px(860), Th.Px(380)); StartPosition = FormStartPosition.CenterScreen;
            _claude.Height = Th.Px(28); _claude.Padding = new Padding(Th.Px(8), Th.Px(6), 0, 0);
            foreach (var c in new[] { "PC", "Files", "Detail", "SSH", "Sync", "Reached at" }) _l.Columns.Add(c, Th.Px(c == "Detail" ? 280 : 110));
            _l.CellColor = (it, col) => col == 1 || col == 3 || col == 4 ? Th.StateColor(((string[])it.SubItems[0].Tag)[col]) : null;
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Th.Bg };
            var check = new NeonButton("Check now", Th.Cyan); check.Click += delegate { Keeper.RunAsync(true); };
            var login = new NeonButton("Sign in...", Th.Green); login.Click += delegate { if (_l.SelectedItems.Count > 0) Keeper.SignIn((KPeer)_l.SelectedItems[0].Tag); };
            bar.Controls.Add(check); bar.Controls.Add(login);
            Controls.Add(_l); Controls.Add(bar); Controls.Add(_claude);
            HandleCreated += delegate { Th.DarkTitle(this); };
        }
        public void RefreshView() {
            _claude.Text = "Claude app: " + Keeper.ClaudeState + " - " + Keeper.ClaudeDetail + (Keeper.ClaudeRelaunched.Length > 0 ? "  (relaunched " + Keeper.ClaudeRelaunched + ")" : "");
            _claude.ForeColor = Th.StateColor(Keeper.ClaudeState);
            _l.BeginUpdate(); _l.Items.Clear();
            foreach (var p in Keeper.Peers) {
                var it = new ListViewItem(new[] { p.Name, p.State, p.Detail, p.SshDetail, p.SyncDetail, p.Reach == null ? "-" : p.Reach.Ip + " (" + p.Reach.Label + ")" }) { Tag = p };
                it.SubItems[0].Tag = new[] { null, p.State, null, p.SshState, p.SyncState };
                _l.Items.Add(it);
            }
            _l.EndUpdate();
        }
    }

    // Asks for the user name and password of a linked PC's share and saves them.
    public class KeeperLogin : Form {
        public KeeperLogin(KPeer p) {
            Text = "Sign in to " + p.Name; BackColor = Th.Bg; ForeColor = Th.Text; Font = Th.Ui(9f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Th.Px(380), Th.Px(170));
            var u = new TextBox { Text = p.User ?? "", Location = new Point(Th.Px(110), Th.Px(40)), Width = Th.Px(250), BackColor = Th.Field, ForeColor = Th.Text };
            var pw = new TextBox { UseSystemPasswordChar = true, Location = new Point(Th.Px(110), Th.Px(72)), Width = Th.Px(250), BackColor = Th.Field, ForeColor = Th.Text };
            var msg = new Label { Text = "The files of " + p.Name + " need its Windows sign-in.", Location = new Point(Th.Px(12), Th.Px(12)), AutoSize = true };
            var ok = new NeonButton("Save", Th.Green).Primary(); ok.Location = new Point(Th.Px(200), Th.Px(120));
            var no = new NeonButton("Cancel", Th.Muted); no.Location = new Point(Th.Px(280), Th.Px(120)); no.DialogResult = DialogResult.Cancel;
            ok.Click += delegate {
                var r = Keeper.SaveLogin(p, u.Text, pw.Text);
                if (r.Item1) { DialogResult = DialogResult.OK; Close(); } else msg.Text = r.Item2;
            };
            Controls.AddRange(new Control[] { msg, new Label { Text = "User", Location = new Point(Th.Px(12), Th.Px(43)), AutoSize = true }, u,
                new Label { Text = "Password", Location = new Point(Th.Px(12), Th.Px(75)), AutoSize = true }, pw, ok, no });
            AcceptButton = ok; CancelButton = no;
        }
    }

    // Hands the service's queued Dog Pack jobs to the claude program in this user's session and
    // reports each one's state back.
    public static class DogPackRelay {
        static int _busy;
        static System.Threading.Timer _t;
        public static void Start() { _t = new System.Threading.Timer(delegate { Tick(); }, null, 15000, 30000); }
        static void Tick() {
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try {
                foreach (Dictionary<string, object> j in J.A(ApiC.Post("/api/dogpack/jobs", J.N(), 8000), "jobs").OfType<Dictionary<string, object>>()) {
                    string state = "failed", msg;
                    try {
                        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("VALDELIO_CLAUDE") ?? "claude", "-p") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true };
                        using (var p = Process.Start(psi)) {
                            p.StandardInput.Write(J.S(j, "text")); p.StandardInput.Close();
                            var o = p.StandardOutput.ReadToEndAsync();
                            if (!p.WaitForExit(600000)) { try { p.Kill(); } catch { } msg = "no answer in 10 minutes"; }
                            else { msg = o.Result.Trim(); if (p.ExitCode == 0) state = "done"; }
                        }
                    } catch (Exception e) { msg = e.Message; }
                    if (msg.Length > 300) msg = msg.Substring(0, 300) + "...";
                    ApiC.Post("/api/dogpack/state", J.N("id", J.S(j, "id"), "state", state, "msg", msg), 8000);
                }
            } catch (Exception e) { Log.W("dogpack relay: " + e.GetBaseException().Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }
}
