/*
 * Runs an on-demand connection test from the hub to one known peer, and defines the plain settings
 * and record types the program keeps. LinkTest takes a single-run flag under _ltLock and waits for
 * the peer's hardware report. It then probes the cable, LAN, Tailscale and relay paths through
 * TryPath, and sets up and tears down a temporary hotspot and a Bluetooth pairing through Heal.Run
 * and scripts sent with Send. Each outcome becomes a row of path, state, detail and milliseconds,
 * and the rows are counted into a log line, an alert and the returned dictionary. RelayName.Fix
 * maps one older stored relay value onto the current host name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ValdeLio
{
    public partial class Node
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        private struct SYSTEMTIME
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Ms;
        }
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }
        // Tries every way of reaching one device (cable, LAN, Tailscale, relay, hotspot, Bluetooth) and reports each.
        public async Task<Dictionary<string, object>> LinkTest(string id)
        {
            if (!Cfg.IsHub) return J.N("ok", false, "error", "LINK TEST runs from the hub (the main computer)");
            Peer p;
            if (string.IsNullOrEmpty(id) || !Peers.TryGetValue(id, out p)) return J.N("ok", false, "error", "no such device");
            // The check and the set share one lock so two callers cannot both start. A second
            // caller is refused at once rather than queued.
            lock (_ltLock)
            {
                if (_ltRunning) return J.N("ok", false, "error", "a link test is already running");
                _ltRunning = true;
            }
            var rows = new List<Dictionary<string, object>>();
            DateTime started = DateTime.Now;
            // Every outcome goes through this helper, so each row has the same four keys and rows
            // keep the order in which paths were tested.
            Action<string, string, string, double> add = (path, state, detail, ms) =>
                rows.Add(J.N("path", path, "state", state, "detail", detail, "ms", ms));
            try
            {
                Log.W("LINK TEST " + p.Name + ": start");
                // wait for the device's hardware report (up to 18 rounds of 5 s)
                for (int i = 0; i < 18 && (p.Remote == null || J.D(p.Remote, "hw") == null); i++)
                {
                    await Task.Delay(5000).ConfigureAwait(false);
                    // Between waits TryPath is called on cable if it is marked Ok, else LAN, else
                    // relay. The loop ends early once p.Remote has 'hw', so the wait is at most 18
                    // × 5 s = 90 s.
                    await TryPath(p, p.Paths["cable"].Ok ? "cable" : p.Paths["lan"].Ok ? "lan" : "relay").ConfigureAwait(false);
                }
                foreach (string path in new string[] { "cable", "lan", "ts", "relay" })
                {
                    PathSt ps = p.Paths[path];
                    // Relay is judged by this PC's relay connection, not by device addresses. The
                    // other three paths are skipped when no address is known for them.
                    if (path == "relay" && !Relay.Connected)
                    {
                        add(path, "no", "this PC is not connected to the relay", -1d);
                        continue;
                    }
                    if (path != "relay" && ps.Ips.Count == 0)
                    {
                        // For Tailscale the reason separates three cases: not installed here, no
                        // local Tailscale address, or the peer having none.
                        add(path, "no", path == "ts"
                            ? (TailscaleInstalled ? (Addrs.Ts.Count == 0 ? "Tailscale down on this PC" : p.Name + " has no Tailscale") : "Tailscale not installed on this PC")
                            : path == "cable" ? "no cable address known - is the cable plugged in on both ends?"
                            : "no LAN address known - " + p.Name + " is not on the home network", -1d);
                        continue;
                    }
                    double best = -1d;
                    int got = 0;
                    string err = null;
                    // best keeps the fastest successful time and err keeps the last failure text.
                    // Example: 12 ms, a failure 'timeout', then 9 ms gives got 2, best 9 and '2/3
                    // replies - losing packets (timeout)'.
                    for (int k = 0; k < 3; k++)
                    {
                        Tuple<double, string> reply = await TryPath(p, path).ConfigureAwait(false);
                        if (reply.Item1 >= 0d) { got++; best = best < 0d ? reply.Item1 : Math.Min(best, reply.Item1); }
                        else err = reply.Item2;
                    }
                    // Only 3 of 3 replies counts as 'ok'. A total failure appends the Hint text
                    // for that path.
                    add(path, got == 3 ? "ok" : got > 0 ? "weak" : "no",
                        got == 3 ? "3/3 replies" + (ps.Ip != null ? " via " + ps.Ip : "")
                        : got > 0 ? got + "/3 replies - losing packets (" + err + ")"
                        : "no reply (" + err + ")  -  " + Hint(path, p.Name), best);
                }

                // The first matching check decides the row. An already active hotspot is reported
                // as working without any probe.
                if (!Heal.HotspotCapable) add("hotspot", "no", "this PC cannot host a Mobile Hotspot", -1d);
                else if (p.Remote == null || J.D(p.Remote, "hw") == null || J.L(J.D(p.Remote, "hw"), "wifiCount", 0L) == 0L)
                    add("hotspot", "no", p.Name + " has no Wi-Fi to join a hotspot with", -1d);
                else if (Cfg.Hotspot == null) add("hotspot", "no", "no hotspot name/password set on the hub", -1d);
                else if (_hotspotActive) add("hotspot", "ok", "emergency hotspot is active right now", -1d);
                else
                {
                    Dictionary<string, object> on = await Heal.Run("fix", "hotspot-on", "link test").ConfigureAwait(false);
                    string fixedOn = string.Join("; ", J.A(on, "fixed").Select(x => x.ToString()));
                    // Success is read from the text of Heal.Run's 'fixed' list, so it depends on
                    // that list containing 'hotspot ON'.
                    if (!fixedOn.Contains("hotspot ON")) add("hotspot", "no", "could not start the hotspot: " + fixedOn, -1d);
                    else
                    {
                        try
                        {
                            // The peer runs its heal script to join the hotspot and then prints
                            // its 192.168.137.* IPv4 addresses. The call waits 75 s, longer than
                            // the script's 60 s limit.
                            Dictionary<string, object> joined = await Send(p, "run", J.N("script",
                                "& 'C:\\Program Files\\ValdeLio\\heal.ps1' -Mode fix -Only wifi-hotspot | Out-Null; (Get-NetIPAddress -AddressFamily IPv4 | Where-Object IPAddress -like '192.168.137.*').IPAddress",
                                "timeoutSec", 60), 75000).ConfigureAwait(false);
                            // Only the first output line with that prefix is used. Missing or
                            // empty output gives null and a 'no' row.
                            string ip = (J.S(joined, "output", null) ?? "").Trim().Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("192.168.137."));
                            if (ip == null)
                            {
                                add("hotspot", "no", p.Name + " could not join the hotspot (" + (J.S(joined, "error", null) ?? (J.S(joined, "output", null) ?? "").Trim()) + ")", -1d);
                            }
                            else
                            {
                                // The address is stored on the hotspot path so TryPath can reach
                                // it. Here any reply out of three counts as 'ok', unlike the 3/3
                                // rule above.
                                p.Paths["hotspot"].SetIps(ip);
                                double best = -1d;
                                int got = 0;
                                string err = null;
                                for (int k = 0; k < 3; k++)
                                {
                                    Tuple<double, string> reply = await TryPath(p, "hotspot").ConfigureAwait(false);
                                    if (reply.Item1 >= 0d) { got++; best = best < 0d ? reply.Item1 : Math.Min(best, reply.Item1); }
                                    else err = reply.Item2;
                                }
                                add("hotspot", got > 0 ? "ok" : "no",
                                    got > 0 ? got + "/3 replies via " + ip + " (standby path works)" : "joined (" + ip + ") but no reply: " + err, best);
                            }
                        }
                        finally
                        {
                            // This runs even if the join or the probes threw. The peer is sent
                            // back to home Wi-Fi with failures ignored, so the local hotspot is
                            // still switched off.
                            try
                            {
                                await Send(p, "run", J.N("script",
                                    "& 'C:\\Program Files\\ValdeLio\\heal.ps1' -Mode fix -Only wifi-home | Out-Null; 'home'",
                                    "timeoutSec", 60), 75000).ConfigureAwait(false);
                            }
                            catch { }
                            await Heal.Run("fix", "hotspot-off", "link test done").ConfigureAwait(false);
                        }
                    }
                }

                // Bluetooth is tried only when both hardware reports show a radio. The peer's
                // report may still be missing after the wait.
                Dictionary<string, object> mine = Heal.Hw;
                Dictionary<string, object> theirs = p.Remote == null ? null : J.D(p.Remote, "hw");
                if (mine == null || !J.B(mine, "btRadio", false)) add("bt", "no", "no Bluetooth radio on this PC", -1d);
                else if (theirs == null || !J.B(theirs, "btRadio", false)) add("bt", "no", "no Bluetooth radio on " + p.Name, -1d);
                else
                {
                    // Bluetooth is prepared here and then on the peer, with the peer's errors
                    // ignored. Pairing then uses the peer's host name, or the device name if there
                    // is none.
                    await Heal.Run("fix", "bt", "link test").ConfigureAwait(false);
                    try
                    {
                        await Send(p, "run", J.N("script",
                            "& 'C:\\Program Files\\ValdeLio\\heal.ps1' -Mode fix -Only bt | Out-Null; 'ok'",
                            "timeoutSec", 60), 75000).ConfigureAwait(false);
                    }
                    catch { }
                    Dictionary<string, object> paired = await Heal.Run("fix", "bt-pair", "link test " + (J.S(p.Remote, "host", null) ?? p.Name)).ConfigureAwait(false);
                    string fixedBt = string.Join("; ", J.A(paired, "fixed").Select(x => x.ToString()));
                    // A single probe is sent only when both sides have Bluetooth addresses. A
                    // failed probe gives 'weak', not 'no'.
                    if (p.Paths["bt"].Ips.Count > 0 && Addrs.Bt.Count > 0)
                    {
                        Tuple<double, string> res = await TryPath(p, "bt").ConfigureAwait(false);
                        add("bt", res.Item1 >= 0d ? "ok" : "weak",
                            res.Item1 >= 0d ? "reply over Bluetooth PAN" : "paired, PAN addresses known, but no reply (" + res.Item2 + ")", res.Item1);
                    }
                    else
                    {
                        // Without addresses the row is 'weak' if the pairing report mentions
                        // 'paired', otherwise 'no'. The detail is that report, or a manual pairing
                        // hint when the report is empty.
                        add("bt", fixedBt.Contains("paired") ? "weak" : "no",
                            fixedBt.Length > 0 ? fixedBt : "Bluetooth is on both sides but the PCs are not paired - Windows needs a one-time Yes on each PC (Settings > Bluetooth > Add device)", -1d);
                    }
                }

                // Rows that are neither 'ok' nor 'weak' count as 'no'. The alert is 'info' with at
                // least three working ways; for example, cable, LAN and relay ok gives info even
                // if hotspot and Bluetooth fail.
                int good = rows.Count(r => J.S(r, "state", null) == "ok");
                int weak = rows.Count(r => J.S(r, "state", null) == "weak");
                Log.W("LINK TEST " + p.Name + ": " + good + " ok, " + weak + " weak, " + (rows.Count - good - weak) + " no, " + Math.Round((DateTime.Now - started).TotalSeconds) + " s");
                Alert(good >= 3 ? "info" : "warn", "Link test " + p.Name + ": " + good + " of " + rows.Count + " ways work",
                    string.Join("  ", rows.Select(r => J.S(r, "path", null) + " " + (J.S(r, "state", null) == "ok" ? "✓" : J.S(r, "state", null) == "weak" ? "~" : "✗"))),
                    p.Id, false, false);
                return J.N("ok", true, "device", p.Name, "rows", rows.ToArray(), "good", good, "weak", weak,
                    "total", rows.Count, "seconds", Math.Round((DateTime.Now - started).TotalSeconds));
            }
            catch (Exception e)
            {
                // The rows gathered before the error are still returned, showing how far the test
                // got.
                Log.W("LINK TEST " + p.Name + " failed: " + e.Message);
                return J.N("ok", false, "error", e.Message, "rows", rows.ToArray());
            }
            finally
            {
                // A finished or failed test always clears the flag, so it never blocks the next
                // run.
                lock (_ltLock) { _ltRunning = false; }
            }
        }
    }

    /// <summary>
    /// MapRec, DeviceRec, HotspotCfg and AlertCfg are settable property records with no behaviour
    /// of their own.
    /// </summary>
    public class MapRec
    {
        public string Letter { get; set; }
        public string Device { get; set; }
        public string Share { get; set; }
        public string User { get; set; }
    }

    public class DeviceRec
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public string RelayToken { get; set; }
        public string InstallId { get; set; }
        public string Mac { get; set; }
        public string CableMac { get; set; }
        public string CableIp { get; set; }
        public string LanIp { get; set; }
        public string TsIp { get; set; }
        public string BtIp { get; set; }
        public bool Revoked { get; set; }
        public string Added { get; set; }
        public string FirstContact { get; set; }
        public long LastSeen { get; set; }
        /// <summary>
        /// New records take the 'pc' kind unless it is set.
        /// </summary>
        public string Kind { get; set; } = "pc";
    }

    public class HotspotCfg
    {
        public string Ssid { get; set; }
        public string Pass { get; set; }
    }

    public class AlertCfg
    {
        public string NtfyUrl { get; set; }
        public string NtfyToken { get; set; }
        public string SmtpHost { get; set; }
        /// <summary>
        /// 587 is the standard SMTP submission port.
        /// </summary>
        public int SmtpPort { get; set; } = 587;
        public string SmtpUser { get; set; }
        public string SmtpPassProtected { get; set; }
        public string MailTo { get; set; } = "alerts@valdelio.example";
        public string MailFrom { get; set; }
        /// <summary>
        /// DownMinutes defaults to 10 and RepeatMinutes to 60.
        /// </summary>
        public int DownMinutes { get; set; } = 10;
        public int RepeatMinutes { get; set; } = 60;
    }

    public static class RelayName
    {
        public const string Host = "relay.valdelio.example";
        // an old relay address still stored in some configs is moved to the relay's host name
        public static string Fix(string host)
        {
            // The input matches only when its trimmed text equals Old's bytes joined with dots in
            // decimal. A match becomes Host; null and any other text are returned unchanged.
            if (host == null || host.Trim() != string.Join(".", Old)) return host;
            return Host;
        }
        /// <summary>
        /// Static initialisation sets Old before Fix first runs, even though it is declared after
        /// it.
        /// </summary>
        private static readonly byte[] Old = new byte[] { 203, 0, 113, 10 };
    }
}
