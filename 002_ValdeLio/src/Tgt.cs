/*
 * Forwards local mouse, keyboard and clipboard input to one remote target, either another PC or an
 * Android device. Tgt turns each event into an action on a queue that one background sender thread
 * per target drains, so callers never wait on network or adb I/O. Subclasses supply the Do*
 * operations and the Ensure/Tick/Drop lifecycle. PcLink connects to a PC agent over InSess, waits
 * for a Hello frame with the remote screen rectangles, and pings on every Tick. DroidLink drives a
 * PhoneLink, turning pointer and key events into touch, scroll and key calls, and polls the screen
 * size over adb. Down marks a target not up, drops its link and notifies Roam.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeLio {

// ---- one linker instance per target ----------------------------------------------------

public abstract class Tgt {
    public readonly Roam.Dev D;
    public string LastClipText;
    public uint LastClipSeq;
    /// <summary>
    /// 1 while a coalesced move is waiting in the queue, 0 otherwise.
    /// </summary>
    int _mq;
    int _mx, _my;
    readonly BlockingCollection<Action> _q = new BlockingCollection<Action>(new ConcurrentQueue<Action>());

    public abstract void Ensure();
    public abstract void Tick();
    public abstract void Drop();
    protected abstract void DoMove(int x, int y);
    protected abstract void DoEnter(int x, int y);   // cursor crossed in
    protected abstract void DoLeave();               // cursor back on the desktop
    protected abstract void DoButton(int b, bool down);
    protected abstract void DoWheel(short delta, bool h);
    protected abstract void DoKey(int vk, int sc, bool ext, bool down);

    protected Tgt(Roam.Dev d) {
        D = d;
        // The sender thread starts as soon as the target is built. It is a background thread, so
        // it does not keep the process alive.
        var th = new Thread(Sender); th.IsBackground = true; th.Name = "valdelio-roam-send-" + d.Id; th.Start();
    }

    /// <summary>
    /// While the target is not up, queued actions are discarded instead of run. An exception from
    /// any action takes the target down with its base message.
    /// </summary>
    void Sender() {
        foreach (var a in _q.GetConsumingEnumerable()) {
            if (!D.Up) { Interlocked.Exchange(ref _mq, 0); continue; }   // a skipped move must not block the next
            try { a(); } catch (Exception e) { Down(e.GetBaseException().Message); }
        }
    }

    protected void Post(Action a) {
        // The queue is capped at 3000 actions. An action over the cap is dropped, and the move
        // flag is cleared so that later moves are not suppressed forever.
        if (_q.Count < 3000) _q.Add(a); else Interlocked.Exchange(ref _mq, 0);
    }

    /// <summary>
    /// Moves are coalesced. Only one move waits in the queue at a time, and it reads _mx/_my when
    /// it runs. The flag is cleared before reading, so a newer position queues a fresh move; it is
    /// cleared too when a move is skipped or dropped.
    /// </summary>
    public void Move(int x, int y) {
        _mx = x; _my = y;
        if (Interlocked.Exchange(ref _mq, 1) == 1) return;   // a queued move picks up the latest position
        // Example: Move(10,10) queues an action. A Move(20,20) before that action runs only
        // updates the fields. The action then sends 20,20, and the next Move queues again.
        Post(() => { Interlocked.Exchange(ref _mq, 0); DoMove(_mx, _my); });
    }
    protected int MX => _mx;
    protected int MY => _my;

    /// <summary>
    /// Also updates _mx/_my, so MX/MY used by buttons and the wheel start from the entry point.
    /// </summary>
    public void Enter(int x, int y) { _mx = x; _my = y; Post(() => DoEnter(x, y)); }
    public void Leave() { Post(DoLeave); }
    public void Button(int b, bool down) { Post(() => DoButton(b, down)); }   // 1 L / 2 R / 3 M / 4 X1 / 5 X2
    public void Wheel(short delta, bool h) { Post(() => DoWheel(delta, h)); }
    public void Key(int vk, int sc, bool ext, bool down) { Post(() => DoKey(vk, sc, ext, down)); }

    /// <summary>
    /// The D.Up guard makes repeated failures report and drop only once. Exceptions from Drop are
    /// ignored so that Roam.TargetDown still runs.
    /// </summary>
    public void Down(string why) {
        if (!D.Up) return;
        D.Up = false;
        D.Info = "lost: " + why;
        Adb.Log("roam: " + D.Name + " down (" + why + ")");
        try { Drop(); } catch { }
        Roam.TargetDown(D);
    }

    /// <summary>
    /// Skips reading the clipboard when its sequence number is unchanged. Returns null for no text,
    /// text equal to LastClipText, or more than 1,000,000 characters.
    /// </summary>
    protected string ClipToPush() {
        uint seq = Clip.GetClipboardSequenceNumber();
        if (seq == LastClipSeq) return null;
        LastClipSeq = seq;
        string t = Clip.Get();
        if (t == null || t == LastClipText || t.Length > 1000000) return null;
        LastClipText = t;
        return t;
    }
}

    public class PcLink : Tgt {
        volatile InSess _s;
        /// <summary>
        /// Tick of the last Hello or Pong. Tick compares it against an 8 s limit.
        /// </summary>
        long _pong;
        int _pn;

        public PcLink(Roam.Dev d) : base(d) { }

        /// <summary>
        /// Fetches a base64 key and a list of addresses from the API, then tries each address in
        /// turn with a 2.5 s connect timeout, the InSess handshake and a reader thread. D.Info
        /// keeps the last failure reason when every address fails.
        /// </summary>
        public override void Ensure() {
            var r = ApiC.Post("/api/input-key", J.N("pc", D.Id), 8000);
            string key = J.S(r, "key", null);
            if (key == null) { D.Info = "no key: " + (J.S(r, "error", null) ?? "?"); return; }
            byte[] k = Convert.FromBase64String(key);
            var ips = J.A(r, "ips").Select(x => x.ToString()).ToList();
            if (ips.Count == 0) { D.Info = "no direct path (cable/LAN/Tailscale) right now"; return; }
            string why = null;
            foreach (string ip in ips) {
                TcpClient tc = null;
                try {
                    tc = new TcpClient();
                    IAsyncResult ar = tc.BeginConnect(ip, InSess.Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(2500)) { tc.Close(); why = ip + " timed out"; continue; }
                    tc.EndConnect(ar);
                    var s = InSess.Client(tc, k);
                    _s = s;
                    _pong = Environment.TickCount;
                    var th = new Thread(() => Reader(s)); th.IsBackground = true; th.Name = "valdelio-roam-read-" + D.Id; th.Start();
                    // Waits up to 3 s (30 x 100 ms) for the reader to see Hello and set D.Up, and
                    // stops early if _s was replaced.
                    for (int i = 0; i < 30 && !D.Up && ReferenceEquals(_s, s); i++) Thread.Sleep(100);
                    if (D.Up) { D.Info = "via " + ip; Adb.Log("roam: " + D.Name + " linked via " + ip); return; }
                    why = ip + ": no hello"; s.Dispose();
                } catch (Exception e) { why = ip + ": " + e.GetBaseException().Message; try { tc?.Close(); } catch { } }
            }
            D.Info = "input agent not reachable (" + why + ") - " + D.Name + " needs ValdeLio 1.12.0+";
        }

        /// <summary>
        /// Runs until Recv throws. Down is called only if s is still the current session, so
        /// closing an old or replaced session does not take down a newer one.
        /// </summary>
        void Reader(InSess s) {
            try {
                for (;;) {
                    var t = s.Recv(out var p);
                    if (t == IM.Hello) {
                        int n = p[0];
                        var rs = new List<NativeMethods.RECT>();
                        // A Hello payload is a count byte followed by 16 bytes per rectangle:
                        // left, top, right and bottom as big-endian ints. For example, 2 screens
                        // give a 33-byte payload.
                        for (int i = 0; i < n; i++) rs.Add(new NativeMethods.RECT { left = InSess.GI(p, 1 + i * 16), top = InSess.GI(p, 5 + i * 16), right = InSess.GI(p, 9 + i * 16), bottom = InSess.GI(p, 13 + i * 16) });
                        D.SetNative(rs);
                        _pong = Environment.TickCount; D.Up = true;
                    } else if (t == IM.ClipBack) Roam.FromRemoteClip(Encoding.UTF8.GetString(p), this);
                    else if (t == IM.Pong) _pong = Environment.TickCount;
                }
            } catch (Exception e) { if (ReferenceEquals(_s, s)) Down(e.GetBaseException().Message); }
        }

        /// <summary>
        /// The ping goes through the queue with an incrementing counter, so it is sent on the
        /// sender thread in order with input.
        /// </summary>
        public override void Tick() {
            var s = _s;
            if (s == null) { Down("closed"); return; }
            if (Environment.TickCount - _pong > 8000) { Down("no answer for 8 s"); return; }
            Post(() => s.Send(IM.Ping, InSess.I32(++_pn)));
        }

        public override void Drop() {
            // Clears _s before disposing, so the reader's resulting exception fails its
            // ReferenceEquals check and does not call Down.
            var s = _s; _s = null; D.Up = false;
            s?.Dispose();
        }

        /// <summary>
        /// Throws when unlinked. The sender thread catches this and calls Down.
        /// </summary>
        InSess S => _s ?? throw new IOException("not linked");
        protected override void DoMove(int x, int y) => S.Send(IM.Move, InSess.I32(x, y));
        protected override void DoEnter(int x, int y) {
            { var s = ClipToPush(); if (s != null) S.Send(IM.Clip, Encoding.UTF8.GetBytes(s)); }
            S.Send(IM.Enter, null);
            S.Send(IM.Move, InSess.I32(x, y));
        }
        protected override void DoLeave() { S.Send(IM.Leave, null); }
        protected override void DoButton(int b, bool down) => S.Send(IM.Button, new[] { (byte)b, (byte)(down ? 1 : 0) });
        protected override void DoWheel(short delta, bool h) => S.Send(IM.Wheel, new[] { (byte)(delta >> 8), (byte)delta, (byte)(h ? 1 : 0) });
        /// <summary>
        /// The flags byte sets bit 0 for key up and bit 1 for extended, so an extended key release
        /// sends 3.
        /// </summary>
        protected override void DoKey(int vk, int sc, bool ext, bool down) => S.Send(IM.Key, new[] { (byte)(vk >> 8), (byte)vk, (byte)(sc >> 8), (byte)sc, (byte)((down ? 0 : 1) | (ext ? 2 : 0)) });
    }

    public class DroidLink : Tgt {
        volatile PhoneLink _l;
        /// <summary>
        /// Bitmask of held buttons. Only bit 1 (left) is ever set.
        /// </summary>
        int _buttons;
        /// <summary>
        /// Modifier bits accumulated from AKeys.MetaBit and sent with every key.
        /// </summary>
        int _meta;
        long _nextSize;

        public DroidLink(Roam.Dev d) : base(d) { }

        /// <summary>
        /// The adb device whose serial equals D.Id, or null when it is not listed.
        /// </summary>
        ADev Dev => Adb.Devices.FirstOrDefault(x => x.Serial == D.Id);

        /// <summary>
        /// Does nothing while PhoneMouse.LinkActive is set. PhoneLink.Start returns an error string
        /// on failure and null on success.
        /// </summary>
        public override void Ensure() {
            if (PhoneMouse.LinkActive) { D.Info = "waiting for the PHONE tab's mouse to let go"; return; }
            var a = Dev;
            if (a?.Target == null) { D.Info = "offline (adb)"; return; }
            var m = new PhoneLink();
            m.OnClipboard = t => Roam.FromRemoteClip(t, this);
            string s = m.Start(a);
            if (s != null) { D.Info = s; m.Dispose(); return; }
            _l = m;
            Size(a);
            D.Info = m.Info;
            D.Up = true;
            Adb.Log("roam: " + D.Name + " linked (" + m.Info + ")");
        }

        /// <summary>
        /// Runs dumpsys through the adb shell with an 8 s timeout and parses "cur=WxH" into one
        /// rectangle at the origin, e.g. cur=1080x2400 gives right 1080, bottom 2400. Without a
        /// match, the previous size is kept.
        /// </summary>
        void Size(ADev a) {
            var m = Regex.Match(Adb.ShOn(a, "dumpsys window displays | grep -m1 -o 'cur=[0-9]*x[0-9]*'", 8000).Out, @"cur=(\d+)x(\d+)");
            if (m.Success)
                D.SetNative(new List<NativeMethods.RECT> { new NativeMethods.RECT { right = int.Parse(m.Groups[1].Value), bottom = int.Parse(m.Groups[2].Value) } });
            _nextSize = Environment.TickCount + 5000;
        }

        public override void Tick() {
            var l = _l;
            if (l == null || !l.Up) { Down("link closed"); return; }
            // Size runs on the thread pool so that Tick does not wait on adb. _nextSize is pushed
            // forward here as well, so polls do not stack up while one is running.
            if (Environment.TickCount - _nextSize >= 0) {
                var d = Dev;
                if (d?.Target == null) { Down("adb offline"); return; }
                Task.Run(() => { try { Size(d); } catch { } });
                _nextSize = Environment.TickCount + 5000;
            }
        }

        public override void Drop() {
            var l = _l; _l = null; D.Up = false;
            try { l?.Dispose(); } catch { }
        }

        PhoneLink L {
            get { var l = _l; if (l == null || !l.Up) throw new IOException("phone link down"); return l; }
        }
        protected override void DoMove(int x, int y) {
            var l = L;
            // With no button held it sends action 7 at pressure 0. While the left button is held
            // it sends action 2 at pressure 1, so dragging moves a pressed touch.
            l.Touch(_buttons == 0 ? 7 : 2, x, y, D.NW, D.NH, _buttons == 0 ? 0f : 1f, 0, _buttons);
            l.Cursor(1, x, y);
        }
        protected override void DoEnter(int x, int y) {
            var l = L;
            string s = ClipToPush();
            if (s != null) l.SetClipboard(s);
            // Sends key 224 as a press followed by a release; in Key, 0 is down and 1 is up, as in
            // DoKey.
            l.Key(0, 224, 0);
            l.Key(1, 224, 0);
            l.Cursor(2, x, y);
            l.Touch(7, x, y, D.NW, D.NH, 0f, 0, 0);
        }
        protected override void DoLeave() {
            var l = L;
            // Releases a held left button with action 1 before leaving, so the device is not left
            // mid-press. Then it clears modifiers and requests the device clipboard.
            if (_buttons != 0) { l.Touch(1, MX, MY, D.NW, D.NH, 0f, _buttons, 0); _buttons = 0; }
            if (_meta != 0) _meta = 0;
            l.Cursor(3, 0, 0);
            l.GetClipboard();
        }
        /// <summary>
        /// The left button becomes touch down/up. Right, middle and X1 send a key press-and-release
        /// of 4, 3 and 187 on press only. X2 calls Simple(5). Other releases are ignored.
        /// </summary>
        protected override void DoButton(int b, bool down) {
            var l = L;
            switch (b) {
                case 1:
                    int old = _buttons;
                    _buttons = down ? _buttons | 1 : _buttons & ~1;
                    // A touch is sent only when the mask changes, so a repeated left-down sends no
                    // second touch down.
                    if (old != _buttons) l.Touch(down ? 0 : 1, MX, MY, D.NW, D.NH, down ? 1f : 0f, 1, _buttons);
                    break;
                case 2:
                    if (down) { l.Key(0, 4, 0); l.Key(1, 4, 0); }
                    break;
                case 3:
                    if (down) { l.Key(0, 3, 0); l.Key(1, 3, 0); }
                    break;
                case 4:
                    if (down) { l.Key(0, 187, 0); l.Key(1, 187, 0); }
                    break;
                case 5:
                    if (down) l.Simple(5);
                    break;
            }
        }
        protected override void DoWheel(short delta, bool h) {
            // One wheel notch of 120 becomes 1.0, and -240 becomes -2.0. h puts the value on the
            // horizontal axis, otherwise the vertical one.
            float d = delta / 120f;
            L.Scroll(MX, MY, D.NW, D.NH, h ? d : 0f, h ? 0f : d, _buttons);
        }
        protected override void DoKey(int vk, int sc, bool ext, bool down) {
            int code = AKeys.Map(vk, ext);
            int bit = AKeys.MetaBit(vk);
            // Modifier state is tracked even when the key has no mapped code. Caps Lock adds
            // 0x100000 to the meta value sent.
            if (bit != 0) _meta = down ? _meta | bit : _meta & ~bit;
            if (code != 0) L.Key(down ? 0 : 1, code, _meta | (AKeys.CapsOn() ? 0x100000 : 0));
        }
    }
}
