using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ValdeLio {
    // The Win32 calls the phone mouse makes, and three helpers of our own.
    public static class NativeMethods {
        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int left, top, right, bottom; }
        [StructLayout(LayoutKind.Sequential)] public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }
        [StructLayout(LayoutKind.Sequential)] public struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public IntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr extra; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DISPLAY_DEVICE {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITORINFOEX { public int cb; public RECT mon, work; public int flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dev; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEVMODE {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        }
        public delegate IntPtr LowLevelProc(int code, IntPtr w, IntPtr l);
        public delegate bool MonitorEnumProc(IntPtr h, IntPtr dc, ref RECT r, IntPtr d);
        public delegate bool MonitorEnumPtrProc(IntPtr h, IntPtr dc, IntPtr r, IntPtr d);
        public delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int id, LowLevelProc fn, IntPtr mod, uint tid);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)] public static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] public static extern int GetMessage(out MSG m, IntPtr h, uint min, uint max);
        [DllImport("user32.dll")] public static extern bool TranslateMessage(ref MSG m);
        [DllImport("user32.dll")] public static extern IntPtr DispatchMessage(ref MSG m);
        [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint tid, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc fn, IntPtr d);
        [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumPtrProc fn, IntPtr d);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool GetMonitorInfo(IntPtr h, ref MONITORINFOEX mi);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool EnumDisplayDevices(string dev, int i, ref DISPLAY_DEVICE dd, int flags);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool EnumDisplaySettings(string dev, int mode, ref DEVMODE dm);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern int ChangeDisplaySettingsEx(string dev, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc fn, IntPtr l);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] public static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int a, out int v, int size);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern int GetClassName(IntPtr h, StringBuilder b, int n);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern int GetWindowText(IntPtr h, StringBuilder b, int n);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint a, uint p, IntPtr v, uint w);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern IntPtr LoadCursor(IntPtr inst, int id);
        [DllImport("user32.dll")] static extern IntPtr CreateCursor(IntPtr inst, int x, int y, int w, int h, byte[] and, byte[] xor);
        [DllImport("user32.dll")] static extern bool SetSystemCursor(IntPtr cur, uint id);

        static readonly uint[] CursorIds = { 32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650 };
        // Puts the system cursors back (SPI_SETCURSORS).
        public static void RestoreCursors() { try { SystemParametersInfo(0x57, 0, IntPtr.Zero, 0); } catch (Exception e) { Adb.Log("cursors: " + e.Message); } }
        // Makes every system cursor blank while the pointer is on the phone.
        public static void HideCursors() {
            try { foreach (uint id in CursorIds) SetSystemCursor(CreateCursor(IntPtr.Zero, 0, 0, 32, 32, Fill(128, 0xFF), new byte[128]), id); }
            catch (Exception e) { Adb.Log("cursors: " + e.Message); }
        }
        static byte[] Fill(int n, byte v) { var b = new byte[n]; for (int i = 0; i < n; i++) b[i] = v; return b; }
        public static void DpiAware() { try { SetProcessDPIAware(); } catch (Exception e) { Adb.Log("dpi: " + e.Message); } }
    }

    // Windows virtual keys to Android key codes and meta bits.
    public static class AKeys {
        public static int Map(int vk, bool ext) {
            if (vk >= 0x41 && vk <= 0x5A) return 29 + vk - 0x41;     // A..Z
            if (vk >= 0x30 && vk <= 0x39) return 7 + vk - 0x30;      // 0..9
            if (vk >= 0x60 && vk <= 0x69) return 144 + vk - 0x60;    // numpad 0..9
            if (vk >= 0x70 && vk <= 0x7B) return 131 + vk - 0x70;    // F1..F12
            switch (vk) {
                case 0x08: return 67; case 0x09: return 61; case 0x0D: return ext ? 160 : 66; case 0x1B: return 111; case 0x20: return 62;
                case 0x21: return 92; case 0x22: return 93; case 0x23: return 123; case 0x24: return 122;
                case 0x25: return 21; case 0x26: return 19; case 0x27: return 22; case 0x28: return 20;
                case 0x2D: return 124; case 0x2E: return 112; case 0x14: return 115;
                case 0x10: case 0xA0: return 59; case 0xA1: return 60;
                case 0x11: case 0xA2: return 113; case 0xA3: return 114;
                case 0x12: case 0xA4: return 57; case 0xA5: return 58;
                case 0x5B: return 117; case 0x5C: return 118;
                case 0xBA: return 74; case 0xBB: return 70; case 0xBC: return 55; case 0xBD: return 69; case 0xBE: return 56;
                case 0xBF: return 76; case 0xC0: return 68; case 0xDB: return 71; case 0xDC: return 73; case 0xDD: return 72; case 0xDE: return 75;
            }
            return 0;
        }
        public static int MetaBit(int vk) {
            switch (vk) {
                case 0x10: case 0xA0: return 0x41; case 0xA1: return 0x81;          // META_SHIFT_ON | LEFT/RIGHT
                case 0x11: case 0xA2: return 0x3000; case 0xA3: return 0x5000;      // META_CTRL_ON | LEFT/RIGHT
                case 0x12: case 0xA4: return 0x12; case 0xA5: return 0x22;          // META_ALT_ON | LEFT/RIGHT
            }
            return 0;
        }
        public static bool CapsOn() { try { return Control.IsKeyLocked(Keys.CapsLock); } catch { return false; } }
    }

    // The live control link to the ValdeLio app on the phone: adb forwards a local port to the app's
    // control socket, and each event goes as one JSON line. The phone answers with its name and sends
    // its clipboard when asked or when it changes.
    public class PhoneLink : IDisposable {
        TcpClient _c;
        StreamWriter _w;
        public volatile bool Up;
        public string Info = "";
        public string DevSerial;
        public Action<string> OnClipboard;

        // Returns null when linked, else why not. A null device means the phone the mouse drives.
        public string Start(ADev d) {
            d = d ?? Adb.MouseDev;
            if (d == null || d.Target == null) return Adb.NotConnected(d);
            DevSerial = d.Serial;
            var r = Adb.CmdOn(d, "forward tcp:0 localabstract:valdelio-control", 10000);
            var m = Regex.Match(r.Out, @"^\s*(\d+)\s*$", RegexOptions.Multiline);
            if (!r.Ok || !m.Success) return "adb forward failed: " + r;
            try {
                _c = new TcpClient();
                if (!_c.ConnectAsync("127.0.0.1", int.Parse(m.Groups[1].Value)).Wait(5000)) return "the phone app did not answer";
                var s = _c.GetStream();
                _w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var rd = new StreamReader(s, Encoding.UTF8);
                var hello = J.Obj(rd.ReadLine() ?? "{}");
                if (J.S(hello, "t") != "hello") return "the phone app did not say hello";
                Info = (J.S(hello, "name") ?? d.Name) + " via " + d.Via;
                Up = true;
                new Thread(() => Reader(rd)) { IsBackground = true, Name = "valdelio-phone-link" }.Start();
                return null;
            } catch (Exception e) { return e.GetBaseException().Message; }
        }

        void Reader(StreamReader rd) {
            try {
                string l;
                while ((l = rd.ReadLine()) != null) {
                    var o = J.Obj(l);
                    if (J.S(o, "t") == "clip" && OnClipboard != null) OnClipboard(J.S(o, "text"));
                }
            } catch { }
            Up = false;
        }

        void Send(params object[] kv) {
            if (!Up) throw new IOException("phone link down");
            try { lock (this) _w.WriteLine(J.Str(J.N(kv))); } catch { Up = false; throw; }
        }
        // action: 0 down, 1 up, 2 move, 7 hover
        public void Touch(int action, int x, int y, int w, int h, float pressure, int actionButton, int buttons) { Send("t", "touch", "action", action, "x", x, "y", y, "w", w, "h", h, "p", pressure, "ab", actionButton, "b", buttons); }
        public void Key(int action, int code, int meta) { Send("t", "key", "action", action, "code", code, "meta", meta); }
        public void Scroll(int x, int y, int w, int h, float hs, float vs, int buttons) { Send("t", "scroll", "x", x, "y", y, "w", w, "h", h, "hs", hs, "vs", vs, "b", buttons); }
        public void Simple(int n) { Send("t", "simple", "n", n); }
        // mode: 1 move, 2 show, 3 hide
        public void Cursor(int mode, int x, int y) { Send("t", "cursor", "mode", mode, "x", x, "y", y); }
        public void SetClipboard(string t) { Send("t", "clip-set", "text", t); }
        public void GetClipboard() { Send("t", "clip-get"); }
        public void Dispose() { Up = false; try { _c?.Close(); } catch { } }
    }
}
