using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValdeLio {
    // Roaming input: this PC's screens and the linked PCs and phones laid out side by side (the
    // Screens tab); when on, the pointer that leaves this PC's screens toward a device moves on to it,
    // and the mouse buttons, wheel and keys go with it until it comes back.
    public static class Roam {
        public class RectD { public double X, Y, W, H; public RectD(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; } }
        public class Dev {
            public string Id, Name, Kind;   // Kind: self | pc | phone
            public volatile bool Up;
            public volatile string Info = "";
            public double X, Y;
            public bool Auto = true;        // placed automatically until dragged
            public Tgt T;
            List<NativeMethods.RECT> _n = new List<NativeMethods.RECT>();
            public double Scale { get { return Kind == "phone" ? 0.5 : 1.0; } }
            public int NW { get { var n = _n; return n.Count == 0 ? 0 : n.Max(r => r.right) - n.Min(r => r.left); } }
            public int NH { get { var n = _n; return n.Count == 0 ? 0 : n.Max(r => r.bottom) - n.Min(r => r.top); } }
            public double LW { get { return NW * Scale; } }
            public double LH { get { return NH * Scale; } }
            public void SetNative(List<NativeMethods.RECT> rs) { _n = rs; }
            // The device's screens in layout units, placed at X, Y.
            public List<RectD> LMons() {
                var n = _n; if (n.Count == 0) return new List<RectD>();
                int l = n.Min(r => r.left), t = n.Min(r => r.top);
                return n.Select(r => new RectD(X + (r.left - l) * Scale, Y + (r.top - t) * Scale, (r.right - r.left) * Scale, (r.bottom - r.top) * Scale)).ToList();
            }
        }

        static readonly object _lk = new object();
        static List<Dev> _devs = new List<Dev>();
        static Dictionary<string, object> _saved = new Dictionary<string, object>();
        static volatile Dev _cur;
        static System.Threading.Timer _save;
        static bool _enabled;
        static NativeMethods.POINT _park;
        static double _rx, _ry;

        public static Dev[] Devs { get { lock (_lk) return _devs.ToArray(); } }
        public static Dev Current { get { return _cur; } }
        public static bool Enabled { get { return _enabled; } set { _enabled = value; if (!value) Leave(); SaveSoon(); } }
        static string RoamFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeLio", "roam.json"); } }

        public static void Start() {
            try { _saved = J.Obj(File.ReadAllText(RoamFile)); } catch { }
            _enabled = J.B(_saved, "enabled");
            var self = new Dev { Id = "self", Name = Environment.MachineName, Kind = "self", Up = true, Auto = false };
            self.SetNative(Screen.AllScreens.Select(s => new NativeMethods.RECT { left = s.Bounds.Left, top = s.Bounds.Top, right = s.Bounds.Right, bottom = s.Bounds.Bottom }).ToList());
            lock (_lk) _devs.Add(self);
            new Thread(Loop) { IsBackground = true, Name = "valdelio-roam" }.Start();
            new Thread(Pointer) { IsBackground = true, Name = "valdelio-roam-pointer" }.Start();
        }

        public static void SaveSoon() {
            if (_save == null) _save = new System.Threading.Timer(delegate {
                var pos = J.N();
                foreach (var d in Devs.Where(x => !x.Auto)) pos[d.Id] = J.N("x", d.X, "y", d.Y);
                try { Util.AtomicWrite(RoamFile, J.Str(J.N("enabled", _enabled, "pos", pos))); } catch (Exception e) { Adb.Log("roam: save " + e.Message); }
            });
            _save.Change(1000, Timeout.Infinite);
        }

        // Finds the linked PCs (from the service) and the phones (adb), and keeps a link to each while roaming is on.
        static void Loop() {
            for (;;) {
                try {
                    var want = new List<Dev>();
                    try {
                        var r = ApiC.Post("/api/input-key", J.N(), 5000);
                        foreach (Dictionary<string, object> p in J.A(r, "devices").OfType<Dictionary<string, object>>()) want.Add(new Dev { Id = J.S(p, "id"), Name = J.S(p, "name"), Kind = "pc" });
                        if (J.S(r, "peer") != null) want.Add(new Dev { Id = J.S(r, "peer"), Name = J.S(r, "name"), Kind = "pc" });
                    } catch { }
                    foreach (var a in Adb.Devices) want.Add(new Dev { Id = a.Serial, Name = a.Name ?? a.Model ?? a.Serial, Kind = "phone" });
                    lock (_lk) {
                        foreach (var w in want) if (!_devs.Any(d => d.Id == w.Id)) { Place(w); w.T = w.Kind == "pc" ? new PcLink(w) : new DroidLink(w); _devs.Add(w); }
                    }
                    foreach (var d in Devs.Where(x => x.T != null)) {
                        if (!_enabled) { if (d.Up) d.T.Down("roam is off"); continue; }
                        // a device still placed automatically is placed again once its screens are known
                        if (!d.Up) { d.T.Ensure(); if (d.Up && d.Auto) lock (_lk) Place(d); } else d.T.Tick();
                    }
                } catch (Exception e) { Adb.Log("roam: " + e.GetBaseException().Message); }
                Thread.Sleep(2000);
            }
        }

        static void Place(Dev d) {
            var p = J.D(J.D(_saved, "pos"), d.Id);
            if (p != null) { d.X = Convert.ToDouble(p["x"]); d.Y = Convert.ToDouble(p["y"]); d.Auto = false; return; }
            var right = Devs.Where(x => x != d).Select(x => x.LMons()).Where(m => m.Count > 0).Select(m => m.Max(r => r.X + r.W)).DefaultIfEmpty(0).Max();
            d.X = right; d.Y = 0;
        }

        // Follows the pointer: leaving this PC's screens into a device's rectangle moves input there.
        static void Pointer() {
            try {
                new Thread(Hooks) { IsBackground = true, Name = "valdelio-roam-hooks" }.Start();
                for (;; Thread.Sleep(15)) {
                    if (!_enabled) continue;
                    NativeMethods.POINT p;
                    if (!NativeMethods.GetCursorPos(out p)) continue;
                    var self = Devs[0];
                    var cur = _cur;
                    if (cur == null) {
                        if (self.LMons().Any(r => p.x > r.X && p.x < r.X + r.W - 1 && p.y > r.Y && p.y < r.Y + r.H - 1)) continue;
                        // at an outer edge: which device lies just past it?
                        double lx = p.x + (p.x <= 0 ? -2 : 2), ly = p.y;
                        var to = Devs.FirstOrDefault(d => d.Up && d.Kind != "self" && d.LMons().Any(r => lx >= r.X && lx < r.X + r.W && ly >= r.Y && ly < r.Y + r.H));
                        if (to == null) continue;
                        _rx = (lx - to.X) / to.Scale; _ry = (ly - to.Y) / to.Scale;
                        var m = self.LMons()[0];
                        _park = new NativeMethods.POINT { x = (int)(m.X + m.W / 2), y = (int)(m.Y + m.H / 2) };
                        NativeMethods.SetCursorPos(_park.x, _park.y);
                        NativeMethods.HideCursors();
                        _cur = to; to.T.Enter((int)_rx, (int)_ry);
                    } else {
                        int dx = p.x - _park.x, dy = p.y - _park.y;
                        if (dx == 0 && dy == 0) continue;
                        NativeMethods.SetCursorPos(_park.x, _park.y);
                        _rx += dx; _ry += dy;
                        // back over the device's edge toward this PC
                        if (_rx < 0 || _ry < 0 || _rx >= cur.NW || _ry >= cur.NH) {
                            double lx = cur.X + _rx * cur.Scale, ly = cur.Y + _ry * cur.Scale;
                            if (self.LMons().Any(r => lx >= r.X - 4 && lx < r.X + r.W + 4 && ly >= r.Y - 4 && ly < r.Y + r.H + 4)) { Leave(); NativeMethods.SetCursorPos((int)lx, (int)ly); continue; }
                            _rx = Math.Max(0, Math.Min(cur.NW - 1, _rx)); _ry = Math.Max(0, Math.Min(cur.NH - 1, _ry));
                        }
                        cur.T.Move((int)_rx, (int)_ry);
                    }
                }
            } catch (Exception e) { Adb.Log("roam pointer: " + e.GetBaseException().Message); }
        }

        static void Leave() {
            var cur = _cur; _cur = null;
            if (cur == null) return;
            try { cur.T.Leave(); NativeMethods.RestoreCursors(); } catch { }
        }

        static NativeMethods.LowLevelProc _mp, _kp;
        // Buttons, wheel and keys go to the current device and are kept from this PC while it has the input.
        static void Hooks() {
            try {
                _mp = (code, w, l) => {
                    var cur = _cur;
                    if (code >= 0 && cur != null) {
                        var ms = (NativeMethods.MSLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(NativeMethods.MSLLHOOKSTRUCT));
                        switch ((int)w) {
                            case 0x201: cur.T.Button(1, true); return (IntPtr)1; case 0x202: cur.T.Button(1, false); return (IntPtr)1;
                            case 0x204: cur.T.Button(2, true); return (IntPtr)1; case 0x205: cur.T.Button(2, false); return (IntPtr)1;
                            case 0x207: cur.T.Button(3, true); return (IntPtr)1; case 0x208: cur.T.Button(3, false); return (IntPtr)1;
                            case 0x20A: case 0x20E: cur.T.Wheel((short)(ms.mouseData >> 16), (int)w == 0x20E); return (IntPtr)1;
                        }
                    }
                    return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
                };
                _kp = (code, w, l) => {
                    var cur = _cur;
                    if (code >= 0 && cur != null) {
                        var k = (NativeMethods.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(NativeMethods.KBDLLHOOKSTRUCT));
                        bool down = (int)w == 0x100 || (int)w == 0x104;
                        if ((k.flags & 0x10) == 0) { cur.T.Key((int)k.vkCode, (int)k.scanCode, (k.flags & 1) != 0, down); return (IntPtr)1; }
                    }
                    return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
                };
                NativeMethods.SetWindowsHookEx(14, _mp, NativeMethods.GetModuleHandle(null), 0);
                NativeMethods.SetWindowsHookEx(13, _kp, NativeMethods.GetModuleHandle(null), 0);
                NativeMethods.MSG m;
                while (NativeMethods.GetMessage(out m, IntPtr.Zero, 0, 0) > 0) { NativeMethods.TranslateMessage(ref m); NativeMethods.DispatchMessage(ref m); }
            } catch (Exception e) { Adb.Log("roam hooks: " + e.GetBaseException().Message); }
        }

        public static void TargetDown(Dev d) {
            if (ReferenceEquals(_cur, d)) { _cur = null; try { NativeMethods.RestoreCursors(); } catch { } }
        }

        // Clipboard text that came from a device: it becomes this PC's, and is not sent back to where it came from.
        public static void FromRemoteClip(string text, Tgt from) {
            if (string.IsNullOrEmpty(text)) return;
            from.LastClipText = text;
            Clip.Set(text);
        }
    }

    // The receiving end of roaming input (InSess on port 47781): the main computer's pointer, keys and
    // clipboard played on this PC. The session key comes from this PC's pairing (/api/input-key).
    public static class InputAgent {
        [DllImport("user32.dll")] static extern void mouse_event(uint f, int x, int y, int data, IntPtr extra);
        [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte sc, uint f, IntPtr extra);
        public static volatile string LastKey;

        public static void Start() { new Thread(Run) { IsBackground = true, Name = "valdelio-input-agent" }.Start(); }

        static void Run() {
            byte[] key = null;
            while (key == null) {
                try { var k = J.S(ApiC.Post("/api/input-key", J.N(), 8000), "key"); if (k != null) key = Convert.FromBase64String(k); } catch { }
                if (key == null) Thread.Sleep(30000);
            }
            TcpListener l;
            try { l = new TcpListener(IPAddress.Any, InSess.Port); l.Start(); }
            catch (Exception e) { Log.W("input agent: port " + InSess.Port + ": " + e.Message); return; }
            Log.W("input agent listening on " + InSess.Port);
            for (;;) {
                try {
                    var c = l.AcceptTcpClient();
                    new Thread(() => Serve(c, key)) { IsBackground = true, Name = "valdelio-input-session" }.Start();
                } catch (Exception e) { Log.W("input agent: " + e.Message); Thread.Sleep(1000); }
            }
        }

        static void Serve(TcpClient c, byte[] key) {
            InSess s = null;
            try {
                s = InSess.Server(c, key);
                Log.W("input agent: linked from " + s.Remote);
                var scr = Screen.AllScreens;
                var p = new List<byte> { (byte)scr.Length };
                foreach (var x in scr) p.AddRange(InSess.I32(x.Bounds.Left, x.Bounds.Top, x.Bounds.Right, x.Bounds.Bottom));
                s.Send(IM.Hello, p.ToArray());
                string sent = null;
                for (;;) {
                    byte t = s.Recv(out var b);
                    try { Play(t, b, s, ref sent); } catch (Exception e) when (!(e is IOException)) { if (t == IM.Key) LastKey += " (not played here: " + e.Message + ")"; }
                }
            } catch (Exception e) { Log.W("input agent: " + (s == null ? "refused " : "closed ") + e.GetBaseException().Message); }
            finally { if (s != null) s.Dispose(); else c.Close(); }
        }

        static void Play(byte t, byte[] b, InSess s, ref string sent) {
            switch (t) {
                case IM.Move: NativeMethods.SetCursorPos(InSess.GI(b, 0), InSess.GI(b, 4)); break;
                case IM.Button: { int i = b[0] - 1; if (i < 3) mouse_event((uint)((b[1] == 1 ? 2 : 4) << (2 * i)), 0, 0, 0, IntPtr.Zero); break; }
                case IM.Wheel: mouse_event(b[2] == 1 ? 0x1000u : 0x800u, 0, 0, (short)(b[0] << 8 | b[1]), IntPtr.Zero); break;
                case IM.Key: LastKey = (b[0] << 8 | b[1]) + ((b[4] & 1) == 0 ? " down" : " up"); keybd_event(b[1], b[3], (uint)((b[4] & 1) * 2 | (b[4] & 2) / 2), IntPtr.Zero); break;
                case IM.Clip: sent = Encoding.UTF8.GetString(b); Clip.Set(sent); Log.W("input agent: clipboard received (" + sent.Length + " chars)"); break;
                case IM.Leave: { string now = Clip.Get(); if (now != null && now != sent) s.Send(IM.ClipBack, Encoding.UTF8.GetBytes(now)); break; }
                case IM.Ping: s.Send(IM.Pong, null); break;
            }
        }
    }
}
