using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ValdeLio {
// usb-adb-helper.cs - keeps wireless adb open for devices set up over USB.
//
// While a listed device is plugged in over USB and authorized, wireless adb
// (tcpip 5555) is reopened whenever it is closed.
//
// Settings live in %LOCALAPPDATA%\ValdeLio\usb-adb.json:
//   { "serials": ["ABC123"] }    // USB serials to reopen for
// Nothing there means this does nothing.
//
// It never closes a wireless connection.
public static class UsbAdbHelper {
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdeLio");
    public static volatile string Status = "off";
    static readonly Dictionary<string, string> _lastState = new Dictionary<string, string>();   // per serial

    public static void Start() {
        new Thread(Run) { IsBackground = true, Name = "valdelio-usb-adb" }.Start();
    }

    static void Run() {
        // A 15 s head start, then one pass every 45 s for the life of the process; a failing pass
        // is logged and the loop keeps going.
        Thread.Sleep(15000);  // give startup a head start
        while (true) {
            try { Once(); } catch (Exception e) { Adb.Log("usb adb helper: " + e.Message); }
            Thread.Sleep(45000);
        }
    }

    static void Once() {
        string cfg = Path.Combine(Dir, "usb-adb.json");
        string adb = Path.Combine(Dir, "adb", "adb.exe");
        // A missing config or a missing adb.exe just reports "off"; nothing is retried until the
        // next pass.
        if (!File.Exists(cfg) || !File.Exists(adb)) { Status = "off (not set up on this PC)"; return; }
        var serials = J.A(J.Obj(File.ReadAllText(cfg)), "serials").Select(x => x.ToString()).ToList();
        string devs = Run(adb, "devices", 20000);
        foreach (string s in serials) {
            // adb prints "serial<TAB>state"; matching on serial plus tab keeps "ABC1" from
            // matching "ABC123".
            string line = devs.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(s + "\t"));
            string state = line == null ? "not plugged" : line.Substring(s.Length).Trim();
            string msg;
            if (state == "device") {
                string p = Run(adb, "-s " + s + " shell getprop service.adb.tcp.port", 15000).Trim();
                // Port already 5555 means wireless is open, so tcpip is not re-sent; re-sending
                // restarts adbd and would drop the link.
                if (p == "5555") msg = s + ": USB ok, wireless adb open";
                else {
                    string r = Run(adb, "-s " + s + " tcpip 5555", 20000).Trim();
                    msg = s + ": re-opened wireless adb (" + r + ")";
                    Adb.Log("usb adb helper: " + msg);  // an action worth recording
                }
            } else if (state == "unauthorized") {
                msg = s + ": waiting for 'Allow USB debugging' on the device (tick Always allow)";
            } else msg = s + ": " + state;
            // Logs only on change so the 45 s loop doesn't flood the log; "re-opened" is already
            // logged above. _lastState is kept per serial, so several serials don't flood it either.
            string last; _lastState.TryGetValue(s, out last);
            if (msg != last && !msg.Contains("re-opened")) Adb.Log("usb adb helper: " + msg);
            _lastState[s] = msg; Status = msg;
        }
    }

    static string Run(string exe, string args, int ms) {
        try {
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 })) {
                // Both streams are drained asynchronously before waiting; reading them in turn
                // could deadlock when the other pipe fills.
                var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } return "timed out"; }
                // The untimed wait after the timed one lets the redirected output finish flushing
                // before Result is read.
                p.WaitForExit();
                return so.Result + se.Result;
            }
        } catch (Exception e) { return e.Message; }
    }
}
}
