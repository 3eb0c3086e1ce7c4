/*
 * Sends this computer's mouse and keyboard input to an Android phone over adb by turning hooked
 * and polled Windows input into commands for a PhoneLink. Start launches three background threads.
 * A hook thread owns the low-level keyboard and mouse hooks and runs actions handed to it through
 * a private thread message. A poll thread finds the virtual phone monitor, tracks the cursor in
 * display mode, moves stray windows and runs the mirror. A state thread re-reads the phone's
 * screen size. Phone commands are posted to one bounded queue that a single sender thread drains,
 * dropping them while the link is down. _on, _mode, _px/_py and _buttons are shared across these
 * threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ValdeLio {
/// <summary>
/// Mouse + keyboard on the phone over adb, with no app on the phone.
///
/// Display mode: moving the cursor onto the phone monitor maps it onto the phone's screen,
/// and moving off that monitor brings it back. Edge mode: pushing the cursor past the chosen
/// edge of the main computer turns it into relative motion on the phone (Speed phone pixels
/// per cursor pixel) while the real cursor stays parked; pushing past the phone's far side
/// brings it back. Left button is a touch, right button is Back, middle button is Home and
/// the wheel scrolls. Keys typed on the main computer go to the phone while it is on.
/// Ctrl+Alt+M jumps onto / off the phone.
/// </summary>
public static class PhoneMouse {
    // ---- settings ----
    public static volatile string Edge = "display";   // display | left | right | top | bottom | off
    /// <summary>
    /// In edge mode each hook delta is multiplied by this: a 5-pixel nudge with Speed 3 moves the
    /// phone pointer 15 phone pixels.
    /// </summary>
    public static volatile int    Speed = 3;          // cursor pixels -> phone pixels
    /// <summary>
    /// Checked on the poll thread's three-second tick, and only while the phone monitor is found.
    /// </summary>
    public static volatile bool   KeepWindowsOff = true;  // move any app window off the phone monitor
    /// <summary>
    /// Read by PhoneState, which only rotates in display mode with the phone monitor found and its
    /// device name known.
    /// </summary>
    public static volatile bool   AutoRotate = true;      // phone turned 90 degrees -> turn the monitor too
    /// <summary>
    /// Read by MirrorCheck on the three-second tick, so clearing it kills a running mirror at the
    /// next tick.
    /// </summary>
    public static volatile bool   Mirror;                 // show the phone's real screen on the monitor

    /// <summary>
    /// Guards creating and disposing _link in Ensure and Stop, so concurrent Ensure calls cannot
    /// both start a link.
    /// </summary>
    private static readonly object _lk = new object();
    /// <summary>
    /// Phone screen size in phone pixels. These values hold until RefreshSize parses a size from
    /// the phone, and the pointer is clamped to 0.._pw-1 and 0.._ph-1.
    /// </summary>
    private static int _pw = 2960, _ph = 1440;

    // ---- state ----
    public static volatile string Status = "off";
    /// <summary>
    /// Size and position of the phone monitor, or why it can't be used, for display in the status
    /// text.
    /// </summary>
    public static volatile string MonitorText = "";
    public static bool OnPhone { get { return _on; } }
    public static bool MonitorPresent { get { return _pmOk; } }
    public static bool LinkActive { get { return _link != null; } }
    /// <summary>
    /// True when the mode is "off" or Roam is enabled. Ensure then drops the link and the
    /// Ctrl+Alt+M hotkey is ignored.
    /// </summary>
    static bool Off { get { return Edge == "off" || Roam.Enabled; } }

    /// <summary>
    /// True while input goes to the phone. It is written on the hook, poll and sender threads,
    /// hence volatile.
    /// </summary>
    static volatile bool _on;
    /// <summary>
    /// Set from entering edge mode until the hook thread has parked and hidden the cursor, so
    /// MouseHook ignores the moves that jump causes.
    /// </summary>
    static volatile bool _parking;
    static PhoneLink _link;
    /// <summary>
    /// Phone pointer in phone pixels, kept as doubles so edge motion accumulates before being cut
    /// to int when sent.
    /// </summary>
    static double _px, _py;
    /// <summary>
    /// Bit mask of held buttons sent with touches; Btn only ever sets bit 1, for the left button.
    /// </summary>
    static int _buttons;
    /// <summary>
    /// Where the real cursor is held in edge mode; every hooked move is measured against it.
    /// </summary>
    static NativeMethods.POINT _park;
    /// <summary>
    /// Last cursor position off the phone monitor, used to push the cursor back out of it.
    /// </summary>
    static NativeMethods.POINT _lastOutside;
    /// <summary>
    /// Consecutive moves touching the armed edge; reset by a move elsewhere or with a button held.
    /// </summary>
    static int _edgeHits;
    /// <summary>
    /// Bounding box of all monitors, the fallback when a point lies on none of them.
    /// </summary>
    static NativeMethods.RECT _vs;
    static Process _mirror;
    /// <summary>
    /// "display" or "edge", set before entering; LeaveAny uses it to pick the matching way back.
    /// </summary>
    static volatile string _mode = "";

    // ---- workers ----
    public static void Start() {
        // Without adb no thread or hook is created, and _hookTid stays 0, so OnHookThread and
        // Defer do nothing.
        if (!Adb.Available) return;
        NativeMethods.RestoreCursors();
        // The hook thread pumps messages, since Windows calls low-level hook callbacks through the
        // installing thread's message loop.
        var hk = new Thread(HookThread); hk.IsBackground = true; hk.Name = "valdelio-hooks"; hk.SetApartmentState(ApartmentState.STA); hk.Start();
        new Thread(Sender) { IsBackground = true, Name = "valdelio-phone-send" }.Start();
        new Thread(Poll) { IsBackground = true, Name = "valdelio-phone-poll" }.Start();
        new Thread(PhoneState) { IsBackground = true, Name = "valdelio-phone-state" }.Start();
        // On exit the system cursors come back and the mirror process is killed, so neither
        // outlives this process.
        AppDomain.CurrentDomain.ProcessExit += delegate { NativeMethods.RestoreCursors(); StopMirror(); };
    }

    /// <summary>
    /// Brings the link in line with the settings and the chosen phone. It tears the link down when
    /// off or when no phone target exists, keeps a link that is still up, and otherwise starts a
    /// new PhoneLink and reads the phone's size. It is called from ApplyMode, and on a pool thread
    /// after a link breaks.
    /// </summary>
    public static void Ensure() {
        if (Off) {
            if (_link != null) Stop(Roam.Enabled ? "roam is on" : "mouse onto phone off");
            Status = Roam.Enabled ? "off - ROAM is on (dashboard ROAM tab)" : "off"; return;
        }
        var d = Adb.MouseDev;
        if (d == null || d.Target == null) {
            if (_link != null) Stop("phone not connected");
            Status = "waiting for " + ((d != null ? d.Name : null) ?? "the phone") + " (adb)"; return;
        }
        // The pointer follows whichever phone is chosen; if that is a different
        // phone now, retarget so the cursor is never offered a dead link.
        if (_link != null && _link.DevSerial != d.Serial) Stop("mouse now goes to " + d.Name);
        lock (_lk) {
            // A live link only needs its status text refreshed.
            if (_link != null && _link.Up) { SetReady(); return; }
            // A link that exists but is down is disposed before being replaced.
            if (_link != null) { _link.Dispose(); _link = null; }
            Status = "connecting...";
            var nl = new PhoneLink();
            var er = nl.Start(null);
            // On failure _link stays null, so the sender drops posted commands until a later
            // Ensure succeeds.
            if (er != null) { Status = "error: " + er; Adb.Log("phone mouse: " + er); nl.Dispose(); return; }
            _link = nl;
            // The size is read before going ready, so the first mapping uses the phone's real
            // screen.
            RefreshSize();
            SetReady();
            Adb.Log("phone mouse ready (" + nl.Info + ", mode " + Edge + ")");
        }
    }

    /// <summary>
    /// Leaves Status alone while on the phone, so the on-phone text is not overwritten.
    /// </summary>
    static void SetReady() {
        if (_on) return;
        Status = Edge == "display"
            ? (_pmOk ? "ready - move the mouse onto the phone monitor (" + MonitorText + ")"
                     : "phone monitor not found - run \"Install ValdeLio Phone Monitor\" on the Desktop (or pick an edge)")
            : "ready - push the mouse past the main computer's " + Edge + " edge (Ctrl+Alt+M also works)";
    }

    /// <summary>
    /// Leaves the phone on the hook thread first, so hooks and cursor are restored, then drops the
    /// link under the lock.
    /// </summary>
    static void Stop(string why) {
        OnHookThread(() => LeaveAny());
        lock (_lk) { if (_link != null) _link.Dispose(); _link = null; }
        Adb.Log("phone mouse stopped: " + why);
    }

    static void RefreshSize() {
        // Follow the phone's current screen size.
        var r = Adb.ShOn(Adb.MouseDev, "dumpsys window displays | grep -m1 -o 'cur=[0-9]*x[0-9]*'", 8000);
        // If the output has no "cur=WxH", the previous size is kept.
        var mt = System.Text.RegularExpressions.Regex.Match(r.Out, @"cur=(\d+)x(\d+)");
        if (mt.Success) { _pw = int.Parse(mt.Groups[1].Value); _ph = int.Parse(mt.Groups[2].Value); }
    }

    /// <summary>
    /// Every three seconds, while the link is up, re-reads the phone's size and logs a change of
    /// orientation. In display mode with AutoRotate it turns the phone monitor to match.
    /// </summary>
    static void PhoneState() {
        NativeMethods.DpiAware();
        while (true) {
            Thread.Sleep(3000);
            try {
                var s = _link;
                if (s == null || !s.Up) continue;
                var opw = _pw; var oph = _ph;
                RefreshSize();
                // Landscape means width greater than height: a change from 2960x1440 to 1440x2960
                // logs "portrait".
                var wasLand = opw > oph; var landscape = _pw > _ph;
                if (landscape != wasLand) Adb.Log("phone turned " + (landscape ? "landscape" : "portrait") + " (" + _pw + "x" + _ph + ")");
                // Called on every round; Rotate returns early when the monitor already matches.
                if (Edge == "display" && AutoRotate && _pmOk && _pmDev != null) Rotate(_ph > _pw);
            } catch (Exception ex) { Adb.Log("phone state: " + ex.Message); }
        }
    }

    /// <summary>Turn the PHONE MONITOR with the phone (portrait content needs a portrait monitor).</summary>
    static void Rotate(bool portrait) {
        // Reads the phone monitor's current mode, swaps its width and height and sets the
        // orientation, writing the change to the registry as well.
        var dm = new NativeMethods.DEVMODE();
        dm.dmSize = (short)Marshal.SizeOf(typeof(NativeMethods.DEVMODE));
        // Mode index -1 asks for the current settings; if they can't be read, nothing changes.
        if (!NativeMethods.EnumDisplaySettings(_pmDev, -1, ref dm)) return;
        // Already matching: a 1440x2960 monitor with portrait wanted is left alone.
        if ((dm.dmPelsHeight > dm.dmPelsWidth) == portrait) return;
        // Swapping turns 2960x1440 into 1440x2960.
        var w = dm.dmPelsWidth; dm.dmPelsWidth = dm.dmPelsHeight; dm.dmPelsHeight = w;
        dm.dmDisplayOrientation = portrait ? 1 : 0; // DMDO_90 / DMDO_DEFAULT
        dm.dmFields = 0x00000080 | 0x00080000 | 0x00100000; // DM_DISPLAYORIENTATION | DM_PELSWIDTH | DM_PELSHEIGHT
        var rc = NativeMethods.ChangeDisplaySettingsEx(_pmDev, ref dm, IntPtr.Zero, 1 /*CDS_UPDATEREGISTRY*/, IntPtr.Zero);
        // A result of 0 means the change succeeded; any other code is logged.
        Adb.Log("phone monitor turned " + (portrait ? "portrait" : "landscape") + (rc == 0 ? "" : " FAILED rc=" + rc));
    }

    /// <summary>
    /// Commands for the phone, each run in order by Sender with whatever link is current at that
    /// moment.
    /// </summary>
    static readonly BlockingCollection<Action<PhoneLink>> _q = new BlockingCollection<Action<PhoneLink>>(new ConcurrentQueue<Action<PhoneLink>>());
    /// <summary>
    /// Actions waiting to run on the hook thread, drained when it receives message 0x8001.
    /// </summary>
    static readonly ConcurrentQueue<Action> _onHook = new ConcurrentQueue<Action>();

    /// <summary>
    /// Runs forever on its own thread. While the link is missing or down, it discards commands and
    /// leaves the phone. A command that throws marks the link down and queues a reconnect.
    /// </summary>
    static void Sender() {
        foreach (var fn in _q.GetConsumingEnumerable()) {
            var s = _link;
            if (s == null || !s.Up) {
                Interlocked.Exchange(ref _moveQueued, 0);   // a discarded move must not block the next
                // Dropping input while the phone still counts as entered would leave the cursor
                // stuck, so the phone is left.
                if (_on) OnHookThread(() => LeaveAny());
                continue;
            }
            try { fn(s); }
            catch (Exception ex) {
                Adb.Log("phone mouse link broke: " + ex.Message);
                // Marking it down makes Ensure dispose and replace it instead of reusing it, and
                // later commands are discarded until then.
                s.Up = false;
                OnHookThread(() => LeaveAny());
                Status = "link broke - reconnecting";
                ThreadPool.QueueUserWorkItem(_ => Ensure());
            }
        }
    }
    /// <summary>
    /// At 2000 pending commands the new one is dropped. Clearing _moveQueued keeps a dropped move
    /// from blocking all later moves.
    /// </summary>
    static void Post(Action<PhoneLink> a) { if (_q.Count < 2000) _q.Add(a); else Interlocked.Exchange(ref _moveQueued, 0); }

    /// <summary>
    /// 1 while a move is pending in the queue.
    /// </summary>
    static int _moveQueued;
    static void PostMove() {
        // Only one move is queued at a time: the flag stays 1 until the sender runs or discards
        // the posted action, or Post drops it, so a burst of cursor motion collapses into one
        // Touch carrying the latest _px/_py, read when it is sent, not when it is posted.
        if (Interlocked.Exchange(ref _moveQueued, 1) == 1) return;
        Post(l => {
            // Cleared before reading the position, so motion during this send queues a fresh move.
            Interlocked.Exchange(ref _moveQueued, 0);
            int x = (int)_px, y = (int)_py;
            // Pressure is 0 with no button held and 1 with one held, and the action code differs
            // between those two cases.
            l.Touch(_buttons == 0 ? 7 : 2, x, y, _pw, _ph, _buttons == 0 ? 0f : 1f, 0, _buttons);
            l.Cursor(1, x, y);
        });
    }
    /// <summary>
    /// Unlike PostMove, this captures the position when posted.
    /// </summary>
    static void ShowArrow() {
        int x = (int)_px, y = (int)_py;
        Post(k => { k.Key(0, 224, 0); k.Key(1, 224, 0); k.Cursor(2, x, y); k.Touch(7, x, y, _pw, _ph, 0f, 0, 0); });
    }
    /// <summary>
    /// Ends a visit. A button still held is lifted at the last position so the phone isn't left
    /// pressed, then the phone cursor is hidden.
    /// </summary>
    static void ReleaseAndHide() {
        _meta = 0;   // key ups are not tracked off the phone, so no modifier is kept for the next visit
        // Values are copied before clearing, because the lambda runs later on the sender thread.
        if (_buttons != 0) { int b = _buttons; int x0 = (int)_px, y0 = (int)_py; _buttons = 0;
            Post(k => k.Touch(1, x0, y0, _pw, _ph, 0f, b, 0)); }
        Post(k => k.Cursor(3, 0, 0));
    }

    // ---- display mode ----
    static void Poll() {
        // Polls every 8 ms while on the phone and every 20 ms otherwise. It looks for the monitor
        // every 1.5 s and runs window rescue and mirror checks every 3 s.
        NativeMethods.DpiAware();
        // Deadlines use Environment.TickCount; comparing with unchecked subtraction keeps them
        // working when the tick count wraps.
        int nextFind = Environment.TickCount, nextSlow = nextFind;
        var last = default(NativeMethods.POINT);
        bool wasDisplay = false;
        while (true) {
            Thread.Sleep(_on ? 8 : 20);
            try {
                int now = Environment.TickCount;
                if (unchecked(now - nextFind) >= 0) { FindPhoneMonitor(); nextFind = unchecked(now + 1500); }
                if (unchecked(now - nextSlow) >= 0) {
                    nextSlow = unchecked(now + 3000);
                    if (_pmOk && KeepWindowsOff) RescueWindows();
                    MirrorCheck();
                }
                // Leaving display mode while on the phone brings the mouse back once.
                if (Edge != "display" || Roam.Enabled) {
                    if (wasDisplay && _on) LeaveDisplay();
                    wasDisplay = false;
                    continue;
                }
                wasDisplay = true;
                if (!_pmOk) { if (_on) LeaveDisplay(); continue; }
                NativeMethods.POINT p;
                if (!NativeMethods.GetCursorPos(out p)) continue;
                bool inside = In(_pm, p);
                if (!_on) {
                    // Remembers where the cursor was before it reaches the phone monitor.
                    if (!inside) { _lastOutside = p; continue; }
                    var s = _link;
                    // Holding a left or right button means a drag from the main screen; it is
                    // pushed back without changing the status.
                    bool held = (NativeMethods.GetAsyncKeyState(1) & 0x8000) != 0 || (NativeMethods.GetAsyncKeyState(2) & 0x8000) != 0;
                    if (s == null || !s.Up || held) {
                        // Without a link the cursor is pushed back, so it can't reach a monitor
                        // that drives nothing.
                        NativeMethods.SetCursorPos(_lastOutside.x, _lastOutside.y);
                        if (!held) Status = "phone not connected - the mouse can't go onto the phone monitor right now";
                        continue;
                    }
                    EnterDisplay(p);
                } else if (!inside) {
                    LeaveDisplay();
                    _lastOutside = p;
                } else if (p.x != last.x || p.y != last.y) {
                    MapToPhone(p);
                    PostMove();
                }
                last = p;
            } catch (Exception ex) {
                Adb.Log("phone poll: " + ex.Message);
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Right and bottom are exclusive, matching Windows rectangles.
    /// </summary>
    static bool In(NativeMethods.RECT r, NativeMethods.POINT p) {
        return p.x >= r.left && p.x < r.right && p.y >= r.top && p.y < r.bottom;
    }

    static void MapToPhone(NativeMethods.POINT p) {
        // Dividing by size-1 maps the last pixel to the phone's last pixel. On a 1080-wide
        // monitor, x = left+1079 gives fx 1 and _px = _pw-1. Max(1, …) avoids division by zero on
        // tiny rectangles.
        double fx = (double)(p.x - _pm.left) / Math.Max(1, _pm.right - _pm.left - 1);
        double fy = (double)(p.y - _pm.top) / Math.Max(1, _pm.bottom - _pm.top - 1);
        _px = Math.Max(0, Math.Min(_pw - 1, fx * (_pw - 1)));
        _py = Math.Max(0, Math.Min(_ph - 1, fy * (_ph - 1)));
    }

    /// <summary>
    /// Entered from Poll when the cursor first lands on the phone monitor with a link up and no
    /// button held.
    /// </summary>
    static void EnterDisplay(NativeMethods.POINT p) {
        _mode = "display";
        _on = true;
        _buttons = 0;
        MapToPhone(p);
        Screens();
        // The mouse hook swallows buttons and wheel for the phone and discards moves that fall off
        // every monitor.
        OnHookThread(InstallMouseHook);
        ShowArrow();
        Status = "ON THE PHONE (move off the phone monitor to come back)";
        Adb.Log("mouse onto phone (phone monitor) at " + (int)_px + "," + (int)_py);
    }

    /// <summary>
    /// RemoveMouseHook runs after _on is cleared, and keeps the hook when edge mode needs it.
    /// </summary>
    static void LeaveDisplay() {
        if (!_on) return;
        _on = false;
        OnHookThread(RemoveMouseHook);
        ReleaseAndHide();
        SetReady();
        Adb.Log("mouse back on the main computer");
    }

    // ---- geometry ----
    static volatile bool _pmOk;
    static NativeMethods.RECT _pm;
    static string _pmDev;
    static List<NativeMethods.RECT> _mons = new List<NativeMethods.RECT>();

    /// <summary>
    /// Finds the display adapter whose description contains "Virtual Display Driver", preferring
    /// one attached to the desktop. It then finds that adapter's monitor rectangle by matching
    /// device names through EnumDisplayMonitors.
    /// </summary>
    static void FindPhoneMonitor() {
        Screens();
        string dev = null;
        bool active = false;
        var dd = new NativeMethods.DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(NativeMethods.DISPLAY_DEVICE)) };
        for (int i = 0; NativeMethods.EnumDisplayDevices(null, i, ref dd, 0); i++) {
            // With several matches, the first attached one wins; otherwise the last seen is
            // recorded as installed but off.
            if ((dd.DeviceString ?? "").IndexOf("Virtual Display Driver", StringComparison.OrdinalIgnoreCase) >= 0) {
                dev = dd.DeviceName;
                active = (dd.StateFlags & 1) != 0; // DISPLAY_DEVICE_ATTACHED_TO_DESKTOP
                if (active) break;
            }
            // The struct is reused, so its size field is reset before each call.
            dd.cb = Marshal.SizeOf(typeof(NativeMethods.DISPLAY_DEVICE));
        }
        if (dev == null || !active) {
            if (_pmOk) Adb.Log(dev == null ? "phone monitor gone" : "phone monitor switched off in Display settings");
            _pmOk = false;
            _pmDev = dev;
            MonitorText = dev == null ? "not installed" : "installed but turned off in Display settings";
            return;
        }
        var found = default(NativeMethods.RECT);
        bool ok = false;
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, new NativeMethods.MonitorEnumPtrProc((h, dc, r, d) => {
            var mi = new NativeMethods.MONITORINFOEX { cb = Marshal.SizeOf(typeof(NativeMethods.MONITORINFOEX)) };
            if (NativeMethods.GetMonitorInfo(h, ref mi) && string.Equals(mi.dev, dev, StringComparison.OrdinalIgnoreCase)) {
                found = mi.mon;
                ok = true;
            }
            return true;
        }), IntPtr.Zero);
        // Logs only on first finding or a move or resize, so polling every 1.5 s doesn't flood the
        // log.
        if (ok && (!_pmOk || found.left != _pm.left || found.top != _pm.top || found.right != _pm.right || found.bottom != _pm.bottom))
            Adb.Log("phone monitor " + dev + " at " + found.left + "," + found.top + " size " + (found.right - found.left) + "x" + (found.bottom - found.top));
        // When no monitor matched, _pm becomes an empty rectangle and _pmOk false.
        _pm = found;
        _pmDev = dev;
        _pmOk = ok;
        MonitorText = ok
            ? (found.right - found.left) + "x" + (found.bottom - found.top) + " at " + found.left + "," + found.top
            : "not found";
        // Refreshes the ready text, which depends on whether the monitor is found.
        if (!_on && Edge == "display" && !Off && _link != null && _link.Up) SetReady();
    }

    /// <summary>Move ordinary app windows that landed on the phone monitor back to the main one.</summary>
    static void RescueWindows() {
        // Skips this process, the mirror, hidden, minimized, tool and cloaked windows, and the
        // taskbar and desktop classes. A window whose centre lies on the phone monitor is moved 80
        // pixels in from the primary monitor's corner.
        int me = Process.GetCurrentProcess().Id;
        int mirrorPid = 0;
        try { if (_mirror != null && !_mirror.HasExited) mirrorPid = _mirror.Id; } catch { }
        // The primary monitor is the one containing 0,0; if none does, the default zero rectangle
        // sends windows to 80,80.
        var prim = _mons.FirstOrDefault(m => m.left <= 0 && m.right > 0 && m.top <= 0 && m.bottom > 0);
        NativeMethods.EnumWindows(new NativeMethods.EnumWindowsProc((h, l) => {
            try {
                if (!NativeMethods.IsWindowVisible(h) || NativeMethods.IsIconic(h)) return true;
                int pid;
                NativeMethods.GetWindowThreadProcessId(h, out pid);
                if (pid == me || pid == mirrorPid) return true;
                if ((NativeMethods.GetWindowLong(h, -20 /*GWL_EXSTYLE*/) & 0x80 /*WS_EX_TOOLWINDOW*/) != 0) return true;
                int cloaked;
                if (NativeMethods.DwmGetWindowAttribute(h, 14 /*DWMWA_CLOAKED*/, out cloaked, 4) == 0 && cloaked != 0) return true;
                var cb = new StringBuilder(64);
                NativeMethods.GetClassName(h, cb, 64);
                string cls = cb.ToString();
                if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd" || cls == "Progman" || cls == "WorkerW") return true;
                NativeMethods.RECT wr;
                if (!NativeMethods.GetWindowRect(h, out wr)) return true;
                var mid = new NativeMethods.POINT { x = (wr.left + wr.right) / 2, y = (wr.top + wr.bottom) / 2 };
                if (!In(_pm, mid)) return true;
                // A maximized window is restored before being moved.
                if (NativeMethods.IsZoomed(h)) NativeMethods.ShowWindow(h, 9 /*SW_RESTORE*/);
                NativeMethods.SetWindowPos(h, IntPtr.Zero, prim.left + 80, prim.top + 80, 0, 0, 0x15 /*NOSIZE|NOZORDER|NOACTIVATE*/);
                var tb = new StringBuilder(80);
                NativeMethods.GetWindowText(h, tb, 80);
                Adb.Log("moved window off the phone monitor: " + tb + " (" + cls + ")");
            } catch { }
            return true;
        }), IntPtr.Zero);
    }

    // Mirror toggle (display mode): open the scrcpy window exactly over the phone monitor,
    // view-only (--no-control).
    static void MirrorCheck() {
        // Wanted only in display mode without Roam, with the monitor found, the link up, scrcpy
        // known and a phone target. A mirror that exited is started again at the next tick.
        bool want = Mirror && Edge == "display" && !Roam.Enabled
            && _pmOk && _link != null && _link.Up
            && Adb.Scrcpy != null && Adb.MouseDev != null && Adb.MouseDev.Target != null;
        bool alive = false;
        try { alive = _mirror != null && !_mirror.HasExited; } catch { }
        if (!want) { if (alive) StopMirror(); return; }
        if (alive) return;
        // The borderless window is sized and placed exactly on the phone monitor's rectangle. Its
        // process id is excluded in RescueWindows, so it stays there.
        string mir = "-s " + Adb.Q(Adb.MouseDev.Target)
            + " --no-control --no-audio --window-title " + Adb.Q("ValdeLio phone monitor")
            + " --window-borderless"
            + " --window-x " + _pm.left + " --window-y " + _pm.top
            + " --window-width " + (_pm.right - _pm.left) + " --window-height " + (_pm.bottom - _pm.top)
            + " --max-fps 30 --video-bit-rate 2M --max-size 1600";
        var psi = new ProcessStartInfo(Adb.Scrcpy, mir) { UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Adb.Scrcpy) };
        // Points scrcpy at the same adb executable this program uses.
        psi.EnvironmentVariables["ADB"] = Adb.Exe;
        try {
            _mirror = Process.Start(psi);
            Adb.Log("phone mirror started on the phone monitor");
        } catch (Exception ex) {
            Adb.Log("phone mirror: " + ex.Message);
        }
    }
    static void StopMirror() {
        try { if (_mirror != null && !_mirror.HasExited) { _mirror.Kill(); Adb.Log("phone mirror stopped"); } } catch { }
        _mirror = null;
    }

    // ---- edge mode ----
    static void EnterEdge(int pcX, int pcY) {
        // Starts the phone pointer on the phone's side facing the computer, at the same fraction
        // along that edge. Past the left edge, it enters at _px = _pw-1; a cursor at y 540 on a
        // 0..1080 monitor gives along 0.5 and _py = 0.5*1439 = 719.5.
        var s = _link; if (s == null || !s.Up) return;
        var m = MonitorAt(pcX, pcY);
        double along = (double)(pcY - m.top) / Math.Max(1, m.bottom - m.top);
        double alongX = (double)(pcX - m.left) / Math.Max(1, m.right - m.left);
        switch (Edge) {
            case "left": _px = _pw - 1; _py = along * (_ph - 1); break;
            case "right": _px = 0; _py = along * (_ph - 1); break;
            case "top": _py = _ph - 1; _px = alongX * (_pw - 1); break;
            default: _py = 0; _px = alongX * (_pw - 1); break;
        }
        // Parks at the centre of the monitor containing 0,0, or the first monitor if none does.
        var main = _mons.FirstOrDefault(q => q.left <= 0 && q.right > 0 && q.top <= 0 && q.bottom > 0);
        // A right of 0 means no monitor contained 0,0, so the default rectangle is replaced.
        if (main.right == 0 && _mons.Count > 0) main = _mons[0];
        _park = new NativeMethods.POINT { x = (main.left + main.right) / 2, y = (main.top + main.bottom) / 2 };
        _on = true; _parking = true; _buttons = 0; _edgeHits = 0;
        // Defer queues rather than running inline, because this can run inside MouseHook. The jump
        // and hiding happen after the callback returns, and _parking drops moves until then.
        Defer(() => { NativeMethods.SetCursorPos(_park.x, _park.y); NativeMethods.HideCursors(); _parking = false; });
        ShowArrow();
        Status = "ON THE PHONE (push back past the phone's far side, or Ctrl+Alt+M)";
        Adb.Log("mouse onto phone (" + Edge + " edge)");
    }

    /// <summary>
    /// Returns the cursor to the chosen edge of the outermost monitor in that direction, 2–3 pixels
    /// inside so AtEdge doesn't fire at once. At _py 719.5 of 1440 rows, frac is 0.5, and on a
    /// 0..1080 monitor gy = (int)(0.5*1079) = 539.
    /// </summary>
    static void LeaveEdge() {
        if (!_on) return;
        _on = false;
        ReleaseAndHide();
        NativeMethods.RestoreCursors();
        double frac = _py / Math.Max(1, _ph - 1);
        double fracX = _px / Math.Max(1, _pw - 1);
        int gx, gy;
        var mon = EdgeMonitor(Edge);
        switch (Edge) {
            case "left": gx = mon.left + 2; gy = mon.top + (int)(frac * (mon.bottom - mon.top - 1)); break;
            case "right": gx = mon.right - 3; gy = mon.top + (int)(frac * (mon.bottom - mon.top - 1)); break;
            case "top": gy = mon.top + 2; gx = mon.left + (int)(fracX * (mon.right - mon.left - 1)); break;
            default: gy = mon.bottom - 3; gx = mon.left + (int)(fracX * (mon.right - mon.left - 1)); break;
        }
        NativeMethods.SetCursorPos(gx, gy);
        SetReady();
        Adb.Log("mouse back on the main computer");
    }
    /// <summary>
    /// Picks the leave path that matches how the phone was entered.
    /// </summary>
    static void LeaveAny() { if (!_on) return; if (_mode == "display") LeaveDisplay(); else LeaveEdge(); }

    /// <summary>
    /// Monitor reaching furthest toward the given edge, or the bounding box when no monitor is
    /// known.
    /// </summary>
    static NativeMethods.RECT EdgeMonitor(string e) {
        if (_mons.Count == 0) return _vs;
        switch (e) {
            case "left": return _mons.OrderBy(m => m.left).First();
            case "right": return _mons.OrderByDescending(m => m.right).First();
            case "top": return _mons.OrderBy(m => m.top).First();
            default: return _mons.OrderByDescending(m => m.bottom).First();
        }
    }
    /// <summary>
    /// First monitor containing the point, else the bounding box of all of them.
    /// </summary>
    static NativeMethods.RECT MonitorAt(int x, int y) {
        foreach (var m in _mons) if (x >= m.left && x < m.right && y >= m.top && y < m.bottom) return m;
        return _vs;
    }
    static bool OnAnyMonitor(int x, int y) {
        foreach (var m in _mons) if (x >= m.left && x < m.right && y >= m.top && y < m.bottom) return true;
        return false;
    }

    static bool EdgeMode { get { return !Roam.Enabled && (Edge == "left" || Edge == "right" || Edge == "top" || Edge == "bottom"); } }
    /// <summary>
    /// Applies changed settings. On the hook thread it leaves the phone and installs or removes the
    /// mouse hook; then Ensure runs on a pool thread to match the link.
    /// </summary>
    public static void ApplyMode() {
        OnHookThread(() => {
            if (_on) LeaveAny();
            if (EdgeMode) InstallMouseHook(); else RemoveMouseHook();
        });
        ThreadPool.QueueUserWorkItem(_ => Ensure());
    }
    static uint _hookTid;
    /// <summary>
    /// Runs at once when already on the hook thread, otherwise queues and wakes it. Before the hook
    /// thread has started, the action is dropped.
    /// </summary>
    static void OnHookThread(Action a) {
        if (_hookTid == 0) return;
        if (NativeMethods.GetCurrentThreadId() == _hookTid) a();
        else { _onHook.Enqueue(a); NativeMethods.PostThreadMessage(_hookTid, 0x8001, IntPtr.Zero, IntPtr.Zero); }
    }
    /// <summary>
    /// Always queues, even on the hook thread, so the action runs after the current hook callback
    /// returns.
    /// </summary>
    static void Defer(Action a) { if (_hookTid == 0) return; _onHook.Enqueue(a); NativeMethods.PostThreadMessage(_hookTid, 0x8001, IntPtr.Zero, IntPtr.Zero); }

    /// <summary>Onto / off the phone (Ctrl+Alt+M).</summary>
    public static void Jump() {
        // Runs on the hook thread. In display mode it only moves the cursor onto or off the phone
        // monitor, and Poll does the entering and leaving.
        Defer(() => {
            if (_on) {
                if (_mode == "display") { NativeMethods.SetCursorPos(_lastOutside.x, _lastOutside.y); return; }
                LeaveEdge();
                return;
            }
            if (_link == null || !_link.Up) { Status = "phone not connected yet"; return; }
            if (Edge == "display") {
                if (_pmOk) { NativeMethods.SetCursorPos((_pm.left + _pm.right) / 2, (_pm.top + _pm.bottom) / 2); return; }
                Status = "phone monitor not installed";
                return;
            }
            if (EdgeMode) {
                NativeMethods.POINT p;
                NativeMethods.GetCursorPos(out p);
                Screens();
                _mode = "edge";
                EnterEdge(p.x, p.y);
            }
        });
    }

    /// <summary>
    /// Held in static fields so the delegates are not garbage-collected while the native hooks
    /// still call them.
    /// </summary>
    static NativeMethods.LowLevelProc _mouseProc, _keyProc;
    static IntPtr _hm = IntPtr.Zero, _hk = IntPtr.Zero;

    static void InstallMouseHook() {
        if (_hm != IntPtr.Zero) return;
        _hm = NativeMethods.SetWindowsHookEx(14 /*WH_MOUSE_LL*/, _mouseProc, NativeMethods.GetModuleHandle(null), 0);
        if (_hm == IntPtr.Zero) Adb.Log("phone mouse: mouse hook failed " + Marshal.GetLastWin32Error());
    }
    static void RemoveMouseHook() {
        // Keep it while we are sitting on the phone (pushing back depends on it).
        if (_hm != IntPtr.Zero && !EdgeMode && !_on) { NativeMethods.UnhookWindowsHookEx(_hm); _hm = IntPtr.Zero; }
    }

    /// <summary>
    /// Records its thread id, installs the keyboard hook, and installs the mouse hook too in edge
    /// mode. Then it pumps messages until GetMessage returns 0 or -1.
    /// </summary>
    static void HookThread() {
        NativeMethods.DpiAware();
        _hookTid = NativeMethods.GetCurrentThreadId();
        Screens();
        _mouseProc = MouseHook; _keyProc = KeyHook;
        _hk = NativeMethods.SetWindowsHookEx(13 /*WH_KEYBOARD_LL*/, _keyProc, NativeMethods.GetModuleHandle(null), 0);
        if (_hk == IntPtr.Zero) Adb.Log("phone mouse: keyboard hook failed " + Marshal.GetLastWin32Error());
        if (EdgeMode) InstallMouseHook();
        NativeMethods.MSG m;
        while (NativeMethods.GetMessage(out m, IntPtr.Zero, 0, 0) > 0) {
            if (m.message == 0x8001) { // our marshal message: run deferred mode changes HERE on the hook thread
                Action a;
                // Drains every queued action per wake-up, logging failures so one bad action can't
                // stop the hook thread.
                while (_onHook.TryDequeue(out a)) { try { a(); } catch (Exception ex) { Adb.Log("phone mouse: " + ex.Message); } }
                continue;
            }
            NativeMethods.TranslateMessage(ref m);
            NativeMethods.DispatchMessage(ref m);
        }
    }

    /// <summary>
    /// Rereads all monitor rectangles and their bounding box; called before geometry-dependent
    /// steps.
    /// </summary>
    static void Screens() {
        var list = new List<NativeMethods.RECT>();
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            new NativeMethods.MonitorEnumProc((IntPtr h, IntPtr dc, ref NativeMethods.RECT r, IntPtr d) => { list.Add(r); return true; }), IntPtr.Zero);
        if (list.Count == 0) return; // never collapse to nothing in the middle of a switch
        _mons = list;
        _vs = new NativeMethods.RECT {
            left = list.Min(m => m.left), top = list.Min(m => m.top),
            right = list.Max(m => m.right), bottom = list.Max(m => m.bottom) };
    }

    /// <summary>
    /// Returning 1 swallows the event; passing it on lets Windows handle it.
    /// </summary>
    static IntPtr MouseHook(int code, IntPtr w, IntPtr l) {
        if (code < 0) return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
        var ms = (NativeMethods.MSLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(NativeMethods.MSLLHOOKSTRUCT));
        int msg = (int)w;
        try {
            if (!_on) {
                // Ready on the edge: arm after repeated contact with no button held.
                if (msg == 0x0200 /*WM_MOUSEMOVE*/ && EdgeMode) {
                    // A held button means a drag, which never arms the edge.
                    if ((NativeMethods.GetAsyncKeyState(1) & 0x8000) != 0 || (NativeMethods.GetAsyncKeyState(2) & 0x8000) != 0) { _edgeHits = 0; return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l); }
                    if (AtEdge(ms.pt.x, ms.pt.y)) {
                        // Two consecutive edge moves are needed, so a single move that grazes the
                        // edge does not enter.
                        if (++_edgeHits >= 2 && _link != null && _link.Up) { _mode = "edge"; EnterEdge(ms.pt.x, ms.pt.y); return (IntPtr)1; }
                    } else _edgeHits = 0;
                }
                return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
            }
            if (msg == 0x0200) { // WM_MOUSEMOVE
                if (_mode == "display") {
                    if (OnAnyMonitor(ms.pt.x, ms.pt.y)) return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l); // real motion, handled in poll
                    return (IntPtr)1; // off every monitor: discard
                }
                if (_parking) return (IntPtr)1;
                // The swallowed move leaves the real cursor at _park, so each event's offset from
                // it is new motion. Four pixels right with Speed 3 adds 12 to _px.
                int dx = ms.pt.x - _park.x, dy = ms.pt.y - _park.y;
                if (dx == 0 && dy == 0) return (IntPtr)1;
                _px += dx * Speed; _py += dy * Speed;
                // Checked before clamping, so only an overshoot past the far side counts; the
                // leave is deferred out of the callback.
                if (Exits()) { Defer(LeaveEdge); return (IntPtr)1; }
                _px = Math.Max(0, Math.Min(_pw - 1, _px));
                _py = Math.Max(0, Math.Min(_ph - 1, _py));
                PostMove();
                return (IntPtr)1; // the real cursor stays where it is parked
            }
            switch (msg) {
                case 0x0201: Btn(1, true); return (IntPtr)1;      // LBDOWN
                case 0x0202: Btn(1, false); return (IntPtr)1;     // LBUP
                case 0x0204: KeyTap(4); return (IntPtr)1;         // RBDOWN = Back
                case 0x0205: return (IntPtr)1;                    // RBUP
                case 0x0207: KeyTap(3); return (IntPtr)1;         // MBDOWN = Home
                case 0x0208: return (IntPtr)1;
                // A high word of 1 is the first X button, sent as keycode 187; the other X button
                // gives keycode 0, which KeyTap sends as Simple(5).
                case 0x020B: KeyTap(((ms.mouseData >> 16) & 0xFFFF) == 1 ? 187 : 0); return (IntPtr)1; // XBUTTON1 = recents
                case 0x020C: return (IntPtr)1;
                case 0x020A: // WM_MOUSEWHEEL - scroll the PHONE
                case 0x020E: // WM_MOUSEHWHEEL
                    {
                        // The signed high word divided by 120 makes one wheel notch ±1.0.
                        float v = (short)((ms.mouseData >> 16) & 0xFFFF) / 120f;
                        int x = (int)_px, y = (int)_py; bool h = (msg == 0x020E);
                        // A horizontal wheel fills the first amount and a vertical wheel the
                        // second.
                        Post(k => k.Scroll(x, y, _pw, _ph, h ? v : 0f, h ? 0f : v, _buttons));
                    }
                    return (IntPtr)1;
            }
        } catch (Exception ex) { Adb.Log("phone mouse hook: " + ex.Message); }
        return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
    }

    /// <summary>
    /// True when the cursor sits on the outer bounding-box edge at least 30 pixels from its
    /// monitor's ends. With Edge "left" and a 0..1080 monitor, x 0 and y 500 arm, but y 20 does
    /// not. The point is clamped first, because hook points can lie outside every monitor.
    /// </summary>
    static bool AtEdge(int x, int y) {
        var m = MonitorAt(Math.Max(_vs.left, Math.Min(_vs.right - 1, x)), Math.Max(_vs.top, Math.Min(_vs.bottom - 1, y)));
        switch (Edge) {
            case "left": return x <= _vs.left && y > m.top + 30 && y < m.bottom - 30;
            case "right": return x >= _vs.right - 1 && y > m.top + 30 && y < m.bottom - 30;
            case "top": return y <= _vs.top && x > m.left + 30 && x < m.right - 30;
            case "bottom": return y >= _vs.bottom - 1 && x > m.left + 30 && x < m.right - 30;
        }
        return false;
    }
    /// <summary>
    /// Leaving needs 20 phone pixels of overshoot past the phone's far side: for the left edge, _px
    /// &gt;= _pw+20.
    /// </summary>
    static bool Exits() {
        switch (Edge) {
            case "left": return _px >= _pw + 20;
            case "right": return _px < -20;
            case "top": return _py >= _ph + 20;
            case "bottom": return _py < -20;
        }
        return false;
    }

    /// <summary>
    /// Posts a touch only when the button state actually changes, so a repeated down sends nothing.
    /// </summary>
    static void Btn(int b, bool down) {
        int old = _buttons;
        _buttons = down ? (_buttons | b) : (_buttons & ~b);
        int after = _buttons;
        int x = (int)_px, y = (int)_py;
        if (old == after) return;
        Post(k => k.Touch(down ? 0 : 1, x, y, _pw, _ph, down ? 1f : 0f, b, after));
    }
    /// <summary>
    /// Keycode 0 sends Simple(5) instead of a key down and up.
    /// </summary>
    static void KeyTap(int keycode) {
        if (keycode == 0) { Post(k => k.Simple(5)); return; }
        Post(k => { k.Key(0, keycode, 0); k.Key(1, keycode, 0); });
    }

    static int _meta;                               // modifier state we have sent to the phone

    /// <summary>
    /// Ctrl+Alt+M always toggles unless Off. While on the phone, keys are mapped and sent with the
    /// tracked modifier bits.
    /// </summary>
    static IntPtr KeyHook(int code, IntPtr w, IntPtr l) {
        if (code < 0) return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
        var k = (NativeMethods.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(NativeMethods.KBDLLHOOKSTRUCT));
        int msg = (int)w;
        bool down = msg == 0x0100 || msg == 0x0104, up = msg == 0x0101 || msg == 0x0105;
        try {
            if ((k.flags & 0x10) != 0) return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l); // injected input
            // Ctrl+Alt+M = onto / off the phone, on key DOWN only.
            // While on the phone Ctrl and Alt downs were swallowed, so _meta tells they are held.
            if (down && k.vkCode == 0x4D && !Off && ((NativeMethods.GetAsyncKeyState(0x11) & 0x8000) != 0 || (_meta & 0x1000) != 0)
                && ((NativeMethods.GetAsyncKeyState(0x12) & 0x8000) != 0 || (k.flags & 0x20) != 0 || (_meta & 0x02) != 0)) {
                // The hotkey itself is swallowed and never reaches the phone or Windows.
                Jump(); return (IntPtr)1;
            }
            if (!_on) return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
            // track modifier state so shortcuts reach the phone with their meta bits
            int ak = AKeys.Map((int)k.vkCode, (k.flags & 1) != 0);
            // Nonzero only for modifier keys; their down and up update _meta before the key is
            // sent.
            int mb = AKeys.MetaBit((int)k.vkCode);
            if (mb != 0) _meta = down ? (_meta | mb) : (_meta & ~mb);
            if (ak != 0 && (down || up)) {
                // Caps Lock is read at send time rather than tracked.
                int meta = _meta | (AKeys.CapsOn() ? 0x100000 /*META_CAPS_LOCK_ON*/ : 0);
                // The direction, key and meta are captured now; the command runs later on the
                // sender thread.
                Post(x => x.Key(down ? 0 : 1, ak, meta));
            }
            // Key downs are swallowed while on the phone; key ups pass through.
            return up ? NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l) : (IntPtr)1;
        } catch (Exception ex) {
            Adb.Log("phone key hook: " + ex.Message);
            return NativeMethods.CallNextHookEx(IntPtr.Zero, code, w, l);
        }
    }
}
}
