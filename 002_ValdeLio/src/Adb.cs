/*
 * Wraps the adb command-line tool for the app. It finds the adb and scrcpy executables, runs adb
 * commands with time limits, and keeps a registry of known Android devices that is saved as JSON
 * under local app data. Refresh parses "adb devices -l" to add USB devices, match wireless ones to
 * their USB serial and update each device's USB and Wi-Fi state. Check then tries to bring
 * wireless adb up for each device, arming tcpip over USB when it can. A timer from StartWatchdog
 * runs Check every 30 s along with the phone-mouse and watch ticks. Saved devices come back only
 * through LoadState, which Init and StartWatchdog call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeLio
{
    public static class Adb
    {
        /// <summary>Selects the device the adb helpers work on (by its serial).</summary>
        public static void Select(ADev d)
        {
            // Only the serial is stored, not the ADev, so Current looks the device up again on
            // each read; a null or unknown serial makes Current fall back to the first device.
            string s = d == null ? null : d.Serial;
            _curSerial = s;
            SaveState();
            // Handlers run synchronously on the caller's thread, after the state has been saved.
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Same as Select but for the device behind MouseDev; it saves the state and raises no
        /// Changed event.
        /// </summary>
        public static void SelectMouse(ADev d)
        {
            string s = d == null ? null : d.Serial;
            _mouseSerial = s;
            SaveState();
        }

        // Convenience properties for the rest of the app - all about the selected device.
        public static string PhoneName { get { ADev d = Current; return d == null ? "Phone" : (d.Name ?? "Phone"); } }
        public static string PhoneIp { get { ADev d = Current; return d == null ? null : d.Ip; } }
        public static string Wireless { get { ADev d = Current; return d == null ? null : d.Wireless; } }
        public static string WifiState { get { ADev d = Current; return d == null ? null : d.WifiState; } }
        public static string UsbState { get { ADev d = Current; return d == null ? null : d.UsbState; } }
        public static string UsbSerial { get { ADev d = Current; return d == null ? null : d.Serial; } }
        /// <summary>Serial to put after "adb -s " for the selected device.</summary>
        public static string Serial { get { ADev d = Current; return d == null ? null : d.Target; } }
        public static string Via { get { ADev d = Current; return d == null ? null : d.Via; } }

        /// <summary>
        /// The VALDELIO_ADB environment variable wins over the fixed install paths. Blank entries
        /// and paths that do not exist are skipped, and null here makes Available false.
        /// </summary>
        static string FindAdb()
        {
            // Candidates are tried in array order and the first existing file wins; an unset
            // variable yields null and is filtered out. This runs once, from the Exe initializer,
            // so later changes to the variable have no effect.
            string[] fixedPaths = new string[] {
                Environment.GetEnvironmentVariable("VALDELIO_ADB"),
                @"D:\Android\sdk\platform-tools\adb.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Android\Sdk\platform-tools\adb.exe")
            };
            return fixedPaths.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
        }

        /// <summary>
        /// Matching folders are sorted by name descending and the first one holding scrcpy.exe
        /// wins; the order is by text, so "scrcpy-v10" sorts after "scrcpy-v9". Any IO error
        /// returns null.
        /// </summary>
        static string FindScrcpy()
        {
            try
            {
                DirectoryInfo root = new DirectoryInfo(@"D:\Tools");
                if (root.Exists)
                    return root.GetDirectories("scrcpy*").OrderByDescending(x => x.Name)
                               .Select(x => Path.Combine(x.FullName, "scrcpy.exe"))
                               .FirstOrDefault(File.Exists);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Code 0 means success. The helpers add their own negative codes: -1 when adb is missing
        /// or could not start, -2 on timeout, -3 when the device has no target. Out holds stdout
        /// followed by stderr.
        /// </summary>
        public class Result
        {
            public int Code;
            public string Out = "";
            public bool Ok { get { return Code == 0; } }
            public override string ToString() { return Out.Trim(); }
        }

        public static Result Run(string args, int timeoutMs = 30000)
        {
            if (Exe == null) return new Result { Code = -1, Out = "adb not found" };
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(Exe, args);
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                si.StandardOutputEncoding = Encoding.UTF8;
                si.StandardErrorEncoding = Encoding.UTF8;
                using (Process p = Process.Start(si))
                {
                    // Both streams are read asynchronously from the start, so a full stderr pipe
                    // cannot stall adb while stdout is being read.
                    Task<string> so = p.StandardOutput.ReadToEndAsync();
                    Task<string> se = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        // The timeout is reported in whole seconds by integer division, so 30000
                        // ms gives "30 s" and 1500 ms gives "1 s".
                        return new Result { Code = -2, Out = "adb timed out after " + (timeoutMs / 1000) + " s" };
                    }
                    p.WaitForExit();
                    // do NOT do an unbounded synchronous read here: a leftover adb child
                    // process can hold the stdout pipe open and block forever, so the reads get
                    // the same time limit and what has not ended by then is left out
                    Task.WaitAll(new Task[] { so, se }, timeoutMs);
                    // A stream whose read has not finished within the limit adds nothing; callers
                    // that search the text (such as for "Success") see stdout and stderr together.
                    return new Result { Code = p.ExitCode, Out = (so.IsCompleted ? so.Result : "") + (se.IsCompleted ? se.Result : "") };
                }
            }
            catch (Exception e) { return new Result { Code = -1, Out = e.Message }; }
        }

        /// <summary>
        /// The trailing space lets callers append the adb subcommand directly.
        /// </summary>
        static string On(string serial) { return "-s " + Q(serial) + " "; }

        // --- per-device helpers (no selection) ---
        public static Result ShOn(ADev d, string cmd, int timeoutMs = 30000)
        {
            // With no target, adb is not run at all; the Result carries code -3 and the matching
            // NotConnected text.
            string stalk = d == null ? null : d.Target;
            if (stalk == null) return new Result { Code = -3, Out = NotConnected(d) };
            // The whole shell command is quoted by Q into one argument, so spaces and pipes in it
            // reach the device shell instead of being split by the Windows command line.
            return Run(On(stalk) + "shell " + Q(cmd), timeoutMs);
        }
        public static Result CmdOn(ADev d, string args, int timeoutMs = 30000)
        {
            string stalk = d == null ? null : d.Target;
            if (stalk == null) return new Result { Code = -3, Out = NotConnected(d) };
            return Run(On(stalk) + args, timeoutMs);
        }

        // --- on the selected device ---
        public static Result Sh(string cmd, int timeoutMs = 30000)
        {
            // Current is resolved at call time, so a selection change between calls moves later
            // commands to the new device.
            return ShOn(Current, cmd, timeoutMs);
        }
        public static Result Cmd(string args, int timeoutMs = 30000)
        {
            return CmdOn(Current, args, timeoutMs);
        }

        /// <summary>exec-out with the raw bytes of stdout (binary: png/jpeg/wav).</summary>
        public static byte[] ExecOutBytes(string cmd, int timeoutMs = 30000)
        {
            // Returns null, without starting anything, when no device is selected or adb was not
            // found.
            string target = Serial;
            if (target == null || Exe == null) return null;
            ProcessStartInfo si = new ProcessStartInfo(Exe, On(target) + "exec-out " + Q(cmd));
            si.UseShellExecute = false; si.CreateNoWindow = true;
            si.RedirectStandardOutput = true; si.RedirectStandardError = true;
            using (Process p = Process.Start(si))
            using (MemoryStream ms = new MemoryStream())
            {
                // The base stream is copied as raw bytes, because decoding binary output as text
                // would corrupt it.
                Task cp = p.StandardOutput.BaseStream.CopyToAsync(ms);
                // stderr is drained at the same time so a full error pipe cannot block adb.
                var err = p.StandardError.ReadToEndAsync();
                // On timeout adb is killed and null is returned, so callers must handle null as
                // well as an empty array.
                if (!cp.Wait(timeoutMs)) { try { p.Kill(); } catch { } return null; }
                p.WaitForExit(5000);
                // Whatever bytes were copied are returned whatever the exit code, after waiting up
                // to 5 s for the exit.
                return ms.ToArray();
            }
        }

        public static string NotConnected() { return NotConnected(Current); }

        /// <summary>
        /// Checks run in order: USB authorization first, then an unknown Wi-Fi address, then a
        /// general unreachable message showing the wireless address and its state. A null device
        /// gets the generic "no device known" text.
        /// </summary>
        public static string NotConnected(ADev d)
        {
            if (d != null)
            {
                if (d.UsbState == "unauthorized")
                    return d.Label + " is on USB but not authorized: tap Allow on its \"Allow USB debugging?\" prompt (tick Always allow).";
                if (d.Ip == null)
                    return d.Label + ": Wi-Fi address unknown (plug it into the main computer by USB once).";
                return d.Label + " not reachable over adb (" + d.Wireless + (d.WifiState != null ? " = " + d.WifiState : " not connected") + "). Plug it into the main computer by USB, or check it is on the home Wi-Fi.";
            }
            return "No Android device known yet - plug one into the main computer by USB (and allow USB debugging on it).";
        }

        /// <summary>Quote one argument for CreateProcess (Win32 command-line rules).</summary>
        public static string Q(string s)
        {
            // Null becomes an empty quoted argument so it still takes up an argument slot.
            if (s == null) return "\"\"";
            // A non-empty string with no space, tab, quote or shell metacharacter is passed as is;
            // an empty string falls through and becomes "".
            if (s.Length > 0 && s.IndexOfAny(new char[] { ' ', '\t', '"', '&', '|', '<', '>', '^' }) < 0) return s;
            StringBuilder b = new StringBuilder("\"");
            int backslashes = 0;
            // Backslashes are counted and written only when a normal character, a quote or the end
            // follows: doubled plus one before a quote, doubled before the closing quote,
            // unchanged otherwise. Example: C:\my dir\ becomes "C:\my dir\\".
            foreach (char c in s)
            {
                if (c == '\\') { backslashes++; }
                else if (c == '"') { b.Append('\\', backslashes * 2 + 1); b.Append('"'); backslashes = 0; }
                else { b.Append('\\', backslashes); backslashes = 0; b.Append(c); }
            }
            b.Append('\\', backslashes * 2);
            b.Append('"');
            return b.ToString();
        }

        /// <summary>
        /// Wraps in single quotes for a POSIX shell and turns each quote into '\'' so it closes,
        /// escapes and reopens: it's becomes 'it'\''s'. Null becomes ''.
        /// </summary>
        public static string SQ(string s) { return "'" + (s ?? "").Replace("'", "'\\''") + "'"; }

        // --- watchdog + device registry ---
        public static readonly string Exe = FindAdb();
        public static readonly string Scrcpy = FindScrcpy();
        /// <summary>
        /// Set only when Refresh got a successful "adb devices -l".
        /// </summary>
        public static DateTime LastCheck = DateTime.MinValue;
        /// <summary>Package names of the own phone apps.</summary>
        public static readonly string[] Protected = new string[] { "com.norlafen.homeapp", "com.norlafen.face", "com.norlafen.valdelio" };
        /// <summary>
        /// Both serials are volatile because SaveState and the Current and MouseDev lookups read
        /// them while other threads may write them.
        /// </summary>
        static volatile string _curSerial;        // which known device is selected
        static volatile string _mouseSerial;      // which known device drives the PC (defaults to the first one)
        /// <summary>
        /// Guards the _devs list; LoadState replaces the whole list under it, and readers take
        /// copies or single lookups under it.
        /// </summary>
        static readonly object _dl = new object();
        static List<ADev> _devs = new List<ADev>();
        /// <summary>
        /// Non-null once StartWatchdog has run; a second call returns early.
        /// </summary>
        static Timer _timer;

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int cmd);

        public static bool Available { get { return Exe != null; } }

        /// <summary>
        /// Returns a copy, so callers can iterate while Refresh adds devices.
        /// </summary>
        public static List<ADev> Devices { get { lock (_dl) return _devs.ToList(); } }
        /// <summary>
        /// Falls back to the first device when the selected serial is unset or gone; null only when
        /// the list is empty.
        /// </summary>
        public static ADev Current { get { lock (_dl) { return _devs.FirstOrDefault(d => d.Serial == _curSerial) ?? _devs.FirstOrDefault(); } } }
        public static ADev MouseDev { get { lock (_dl) { return _devs.FirstOrDefault(d => d.Serial == _mouseSerial) ?? _devs.FirstOrDefault(); } } }

        public static event Action Changed;

        // --- file log (also used by AppInstaller) ---
        static readonly object _logLock = new object();
        static readonly List<string> _log = new List<string>();

        public static void Log(string m)
        {
            string line = DateTime.Now.ToString("MM-dd HH:mm:ss") + "  " + m;
            // Only the last 300 lines stay in memory for LogText; every line is also appended to a
            // file in the temp folder, and write errors are ignored.
            lock (_logLock) { _log.Add(line); if (_log.Count > 300) _log.RemoveAt(0); }
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "valdelio-phone.log"), line + "\r\n"); }
            catch { }
        }

        public static string LogText()
        {
            lock (_logLock) return string.Join("\r\n", _log);
        }

        static string StateFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeLio", "phone.json"); }
        }

        static void LoadState()
        {
            Dictionary<string, object> st = null;
            // A missing or unreadable file leaves st null, which empties the registry and resets
            // only the mouse edge.
            try { st = J.Obj(File.ReadAllText(StateFile)); } catch { }
            lock (_dl)
            {
                _devs = new List<ADev>();
                if (st != null)
                {
                    foreach (Dictionary<string, object> d in J.A(st, "devices").OfType<Dictionary<string, object>>())
                    {
                        // Entries without a serial are dropped, since the serial is the key for
                        // every lookup.
                        if (J.S(d, "serial") == null) continue;
                        _devs.Add(new ADev { Serial = J.S(d, "serial"), Name = J.S(d, "name"), Ip = J.S(d, "ip"), PeerId = J.S(d, "peer"), Model = J.S(d, "model") });
                    }
                    // Files with no device list but a top-level serial become a single device with
                    // fixed name, peer id and model.
                    if (_devs.Count == 0 && J.S(st, "serial") != null)
                        _devs.Add(new ADev { Serial = J.S(st, "serial"), Ip = J.S(st, "ip"), Name = "Home Phone", PeerId = "galaxy-note9", Model = "SM-N960U" });
                    _curSerial = J.S(st, "current");
                    // The mouse device falls back to the top-level serial kept by files in the
                    // older layout.
                    _mouseSerial = J.S(st, "mouse") ?? J.S(st, "serial"); // legacy pin file
                }
            }
            if (st == null) { PhoneMouse.Edge = "display"; return; }
            string raw = J.S(st, "mouseEdge", "display");
            bool broken1_8 = J.S(st, "mouseVer") == "1.8";
            // Edge is kept as stored only when the file carries mouseVer "1.8", which SaveState
            // always writes; otherwise any value but "off" becomes "display". Example: a file with
            // mouseEdge "left" and no mouseVer loads as "display".
            PhoneMouse.Edge = broken1_8 ? raw : (raw == "off" ? "off" : "display");
            PhoneMouse.Speed = (int)J.L(st, "mouseSpeed", 3);
            PhoneMouse.Mirror = J.B(st, "mirror", false);
            PhoneMouse.KeepWindowsOff = J.B(st, "keepOff", true);
            PhoneMouse.AutoRotate = J.B(st, "rotate", true);
        }

        public static void SaveState()
        {
            try
            {
                List<object> list;
                // The device list is snapshotted under the lock; the file is written outside it.
                // Any failure is silently ignored.
                lock (_dl) list = _devs.Select(x => (object)J.N("serial", x.Serial, "name", x.Name, "ip", x.Ip, "peer", x.PeerId, "model", x.Model)).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                // mouseVer is always written as "1.8" so the next LoadState keeps the saved edge
                // value.
                File.WriteAllText(StateFile, J.Str(J.N("devices", list, "current", _curSerial, "mouse", _mouseSerial,
                    "mouseEdge", PhoneMouse.Edge, "mouseVer", "1.8", "mouseSpeed", PhoneMouse.Speed,
                    "mirror", PhoneMouse.Mirror, "keepOff", PhoneMouse.KeepWindowsOff, "rotate", PhoneMouse.AutoRotate)));
            }
            catch { }
        }

        /// <summary>Link the adb registry to the cloud JSON by peer id or IP (best-effort, silent).</summary>
        public static void NoteStatus(Dictionary<string, object> st)
        {
            bool changed = false;
            // A null status or one without peers yields an empty loop; only peers whose kind is
            // "phone" are considered.
            foreach (Dictionary<string, object> ph in ((st == null ? null : J.A(st, "peers")) ?? new object[0]).OfType<Dictionary<string, object>>().Where(p => J.S(p, "kind") == "phone"))
            {
                // Takes the first dotted IPv4 address found in the peer's "best" text.
                Match m = Regex.Match(J.S(ph, "best") ?? "", @"(\d+\.\d+\.\d+\.\d+)");
                ADev d;
                // Peer id matches first; the IP is used only when no device has that peer id.
                lock (_dl) d = _devs.FirstOrDefault(x => x.PeerId == J.S(ph, "id")) ?? (m.Success ? _devs.FirstOrDefault(x => x.Ip == m.Value) : null);
                if (d == null) continue;
                // Peer id and name are overwritten together, so a peer without a name clears the
                // device name.
                if (d.PeerId != J.S(ph, "id") || d.Name != J.S(ph, "name")) { d.PeerId = J.S(ph, "id"); d.Name = J.S(ph, "name"); changed = true; }
            }
            if (changed) { SaveState(); if (Changed != null) Changed(); }
        }

        public static void Init()
        {
            // Without adb nothing is loaded or refreshed.
            if (!Available) return;
            LoadState();
            Refresh();
        }

        public static void StartWatchdog()
        {
            if (!Available || _timer != null) return;
            LoadState();
            Log("watchdog started (adb " + Exe + ", " + Devices.Count + " known device(s))");
            // The first tick runs after 3 s, then every 30 s. Each later step has its own try so a
            // failure in one is logged and does not stop the other.
            _timer = new Timer(delegate
            {
                Check(false);
                try { PhoneMouse.Ensure(); } catch (Exception e) { Log("phone mouse: " + e.Message); }
                try { WatchAndroid.Tick(); } catch (Exception e) { Log("watch: " + e.Message); }
            }, null, 3000, 30000);
        }

        /// <summary>Parse "adb devices -l" and refresh the registry: new wireless peers are resolved to a USB serial via ro.serialno.</summary>
        public static void Refresh()
        {
            // If the listing fails, the registry keeps its previous states.
            Result d = Run("devices -l", 10000);
            if (!d.Ok) return;
            Dictionary<string, string[]> usbState = new Dictionary<string, string[]>();    // serial -> state, model
            Dictionary<string, string> wifiState = new Dictionary<string, string>();        // ip:port -> state
            // The first line of the listing is the header and is skipped.
            foreach (string line in d.Out.Split('\n').Skip(1))
            {
                string[] f = line.Trim().Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2) continue;
                // mDNS service entries (containing "._adb") and emulators are ignored.
                if (f[0].Contains("._adb") || f[0].StartsWith("emulator-")) continue;
                // A token such as model:Foo_Bar gives the model "Foo-Bar"; null when no model
                // token is present.
                string model = f.Skip(2).FirstOrDefault(p => p.StartsWith("model:"))?.Substring(6).Replace('_', '-');
                // An ip:port first field is a wireless connection; anything else is treated as a
                // USB serial.
                if (Regex.IsMatch(f[0], @"^\d+\.\d+\.\d+\.\d+:\d+$")) wifiState[f[0]] = f[1];
                else usbState[f[0]] = new string[] { f[1], model };
            }
            bool changed = false;
            List<string> events = new List<string>();
            lock (_dl)
            {
                // brand-new USB devices join the registry (an unknown Android plugged in by cable just works)
                foreach (KeyValuePair<string, string[]> kv in usbState)
                    if (!_devs.Any(x => x.Serial == kv.Key))
                    {
                        // The model also becomes the name, so it stays null when adb gave no
                        // model.
                        _devs.Add(new ADev { Serial = kv.Key, Model = kv.Value[1], Name = kv.Value[1] });
                        changed = true; events.Add("new device on USB: " + (kv.Value[1] ?? kv.Key) + " (" + kv.Key + ")");
                    }
            }
            // pick up newly-seen wireless devices
            foreach (KeyValuePair<string, string> kv in wifiState.Where(w => w.Value == "device"))
            {
                bool known;
                lock (_dl) known = _devs.Any(v => v.Wireless == kv.Key);
                if (known) continue;
                string sn = Run(On(kv.Key) + "shell getprop ro.serialno", 8000).Out.Trim();
                // Empty output or output with spaces (an error message rather than a serial) is
                // skipped.
                if (sn.Length == 0 || sn.Contains(" ")) continue;
                lock (_dl)
                {
                    ADev x = _devs.FirstOrDefault(v => v.Serial == sn);
                    if (x == null)
                    {
                        x = new ADev { Serial = sn };
                        _devs.Add(x);
                        events.Add("new device on Wi-Fi: " + kv.Key + " (" + sn + ")");
                    }
                    // Only the host part before the colon is stored; the port is dropped.
                    x.Ip = kv.Key.Split(':')[0]; changed = true;
                }
            }
            lock (_dl)
            {
                // refresh per-device status
                foreach (ADev x in _devs)
                {
                    string[] a;
                    usbState.TryGetValue(x.Serial, out a);
                    string u = a == null ? null : a[0];
                    string w = null;
                    if (x.Wireless != null) wifiState.TryGetValue(x.Wireless, out w);
                    // A line is logged only when the USB or Wi-Fi state changed since the last
                    // refresh.
                    if (u != x.UsbState || w != x.WifiState) events.Add("adb " + x.Label.Replace("  (offline)", "") + ": Wi-Fi " + (x.Wireless ?? "?") + " = " + (w ?? "not connected") + ", USB = " + (u ?? "not plugged"));
                    // A device missing from the listing gets null states, which the rest of the
                    // code reads as unplugged or not connected.
                    x.UsbState = u; x.WifiState = w;
                    if (x.Model == null && a != null && a[1] != null) { x.Model = a[1]; changed = true; }
                }
            }
            LastCheck = DateTime.Now;
            foreach (string ev in events) Log(ev);
            if (changed) SaveState();
            // Changed fires only when some event was recorded; a saved change with no event, such
            // as a new IP on a known device, raises no event.
            if (events.Count > 0 && Changed != null) Changed();
        }

        static int _busy;   // the watchdog tick and manual runs must never adb-connect to the same device concurrently (adbd rejects the second)

        public static string Check(bool manual)
        {
            // A second caller does not wait; it gets the busy text back at once.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return "busy - a check is already running";
            try
            {
                Refresh();
                List<string> msgs = new List<string>();
                foreach (ADev d in Devices) msgs.Add(CheckDev(d, manual));
                // Results from all devices are joined into one status line.
                return string.Join("  |  ", msgs);
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        static string CheckDev(ADev d, bool manual)
        {
            string who = d.Name ?? d.Serial;
            // A working wireless link resets the failure count used for the backoff.
            if (d.WifiState == "device") { d.Fails = 0; return who + ": wireless adb OK (" + d.Wireless + ")"; }
            // wireless absent. After repeated failures retry at most every 2 min unless asked.
            if (!manual && d.Fails > 3 && (DateTime.Now - d.LastConnect).TotalSeconds < 120) return who + ": waiting (backoff)";

            if (d.UsbState == "device")
            {
                // learn its current Wi-Fi address while we can reach it
                Match m = Regex.Match(Run(On(d.Serial) + "shell " + Q("ip -4 addr show wlan0"), 8000).Out, @"inet (\d+\.\d+\.\d+\.\d+)");
                if (m.Success && m.Groups[1].Value != d.Ip) { d.Ip = m.Groups[1].Value; SaveState(); Log(who + " Wi-Fi address = " + d.Ip); }
                if (d.Ip == null) return who + ": on USB, not on Wi-Fi";
                // (re)arm wireless adb at most once every 90 s
                if ((DateTime.Now - d.LastTcpip).TotalSeconds > 90)
                {
                    d.LastTcpip = DateTime.Now;
                    Log(who + ": wireless adb down, on USB -> adb -s " + d.Serial + " tcpip 5555");
                    Result t = Run(On(d.Serial) + "tcpip 5555", 15000);   // this restarts adbd && drops the USB session
                    Log("  " + (t.Out.Trim().Length > 0 ? t.Out.Trim() : "rc " + t.Code));
                    Thread.Sleep(4000);
                }
            }
            if (d.Ip == null) return NotConnected(d);
            // A stale offline or unauthorized wireless entry is removed first so the connect below
            // starts fresh.
            if (d.WifiState == "offline" || d.WifiState == "unauthorized") Run("disconnect " + d.Wireless, 8000);
            d.LastConnect = DateTime.Now;
            Result c = Run("connect " + d.Wireless, 15000);
            // Success is judged by the refreshed WifiState, not by the text of the connect output.
            Refresh();
            if (d.WifiState == "device") { d.Fails = 0; Log(who + ": wireless adb connected: " + c.Out.Trim()); return who + ": wireless adb connected (" + d.Wireless + ")"; }
            d.Fails++;
            // Only the first two failures are logged automatically, to keep the log quiet during
            // the backoff; manual checks always log.
            if (manual || d.Fails <= 2) Log(who + ": connect " + d.Wireless + ": " + c.Out.Trim());
            return NotConnected(d);
        }

        /// <summary>The scrcpy window title for a device.</summary>
        public static string WindowTitleFor(ADev d)
        {
            // OpenScreen finds an open window by this exact title, so changing it stops existing
            // windows from being raised.
            return d.PeerId == "galaxy-note9" ? "Note9 - ValdeLio" : (d.Name ?? d.Serial) + " - ValdeLio";
        }

        public static string OpenScreen() { return OpenScreen(Current); }

        public static string OpenScreen(ADev d)
        {
            if (d == null) return NotConnected(null);
            string title = WindowTitleFor(d);
            // already open? just raise it
            foreach (Process p in Process.GetProcessesByName("scrcpy"))
                if (p.MainWindowHandle != IntPtr.Zero && p.MainWindowTitle == title)
                {
                    ShowWindow(p.MainWindowHandle, 9);
                    SetForegroundWindow(p.MainWindowHandle);
                    return null;
                }
            if (Scrcpy == null) return "scrcpy not found (expected D:\\Tools\\scrcpy-*\\scrcpy.exe).";
            // A missing target triggers a full manual Check first, which can take many seconds
            // when tcpip has to be armed.
            if (d.Target == null) { Check(true); if (d.Target == null) return NotConnected(d); }
            ProcessStartInfo si = new ProcessStartInfo(Scrcpy, "-s " + Q(d.Target) + " --window-title " + Q(title) + " --stay-awake --max-size 1600 --video-bit-rate 6M");
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.WorkingDirectory = Path.GetDirectoryName(Scrcpy);
            // The ADB variable makes scrcpy use the same adb executable as these helpers.
            si.EnvironmentVariables["ADB"] = Exe;
            try { Process.Start(si); Log("screen opened (scrcpy -s " + d.Target + ")"); return null; }
            catch (Exception e) { return "scrcpy failed: " + e.Message; }
        }
    }
}
