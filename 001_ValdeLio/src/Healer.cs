using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace ValdeLio {
    // Health checks of this PC and the repairs ValdeLio makes by itself: each check is a row
    // (id, name, state ok | warn | bad, detail); Run refreshes them and fixes what it can.
    public class Healer {
        readonly Node _n;
        public List<Dictionary<string, object>> Checks = new List<Dictionary<string, object>>();
        public Dictionary<string, object> Hw = J.N();
        public DateTime LastRun = DateTime.MinValue;
        public readonly Dictionary<string, DateTime> BadSince = new Dictionary<string, DateTime>();
        public bool HotspotCapable { get { return J.L(Hw, "wifiCount") > 0; } }
        readonly System.Threading.SemaphoreSlim _one = new System.Threading.SemaphoreSlim(1, 1);

        public Healer(Node n) { _n = n; Hw = ReadHw(); }

        static Dictionary<string, object> ReadHw() {
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            return J.N("wifiCount", nics.Count(x => x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211),
                "btRadio", nics.Any(x => (x.Description ?? "").IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0),
                "nics", nics.Count(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback), "cores", Environment.ProcessorCount, "os", Environment.OSVersion.VersionString);
        }

        // mode "fix" checks and repairs; x names one repair (hotspot-on, hotspot-off, bt, bt-pair).
        public async Task<Dictionary<string, object>> Run(string mode, string x, string why) {
            await _one.WaitAsync().ConfigureAwait(false);
            try {
                if (x != null) {
                    string script = x == "hotspot-on" ? HotspotScript(true) : x == "hotspot-off" ? HotspotScript(false)
                        : x == "bt" ? "Get-Service bthserv | Set-Service -StartupType Automatic -PassThru | Start-Service; 'bluetooth service started'"
                        : x == "bt-pair" ? "Get-PnpDevice -Class Bluetooth | Where-Object Status -eq 'OK' | Select-Object -ExpandProperty FriendlyName" : null;
                    if (script == null) return J.N("ok", false, "error", "unknown repair " + x);
                    Log.W("heal (" + why + "): " + x);
                    var r = RunScript(script, 120);
                    r["fixed"] = J.B(r, "ok") ? new object[] { x } : new object[0];
                    return r;
                }
                var fixedList = new List<object>();
                var rows = Probe();
                if (mode == "fix") {
                    if (rows.Any(c => J.S(c, "id") == "relay" && J.S(c, "state") != "ok") && !string.IsNullOrEmpty(_n.Cfg.RelayHost)) {
                        _n.Relay.Reconnect(); fixedList.Add("relay reconnected");
                    }
                    foreach (var p in _n.Pcs.Where(p => p.Best == null).ToList()) { _n.Wake(p.Id); fixedList.Add("woke " + p.Name); }
                    if (fixedList.Count > 0) { await Task.Delay(3000).ConfigureAwait(false); rows = Probe(); }
                }
                foreach (var c in rows) {
                    string id = J.S(c, "id");
                    if (J.S(c, "state") == "ok") BadSince.Remove(id); else if (!BadSince.ContainsKey(id)) BadSince[id] = DateTime.Now;
                }
                Checks = rows; LastRun = DateTime.Now; Hw = ReadHw();
                return J.N("ok", true, "why", why, "fixed", fixedList.ToArray(), "checks", rows.ToArray());
            } finally { _one.Release(); }
        }

        List<Dictionary<string, object>> Probe() {
            var rows = new List<Dictionary<string, object>>();
            Action<string, string, string, string> add = (id, name, st, det) => rows.Add(J.N("id", id, "name", name, "state", st, "detail", det));
            var pcs = _n.Pcs.ToList();
            int down = pcs.Count(p => p.Best == null);
            add("peers", "links to other PCs", pcs.Count == 0 ? "ok" : down == 0 ? (pcs.Any(p => p.State() == "yellow") ? "warn" : "ok") : down == pcs.Count ? "bad" : "warn",
                pcs.Count == 0 ? "no other PCs linked" : string.Join("; ", pcs.Select(p => p.Name + ": " + (p.Best ?? "unreachable") + " [" + p.PathLine() + "]")));
            add("relay", "relay", _n.Relay == null || _n.Relay.Connected ? "ok" : "warn",
                _n.Relay == null ? "not started" : _n.Relay.Connected ? "connected to " + _n.Cfg.RelayHost + ":" + _n.Cfg.RelayPort : "not connected (" + _n.Relay.LastError + ")");
            // the disks as this PC's last watch snapshot counted them
            foreach (var d in J.A(_n.LocalSnapshot(), "disks").OfType<Dictionary<string, object>>()) {
                double free = 100.0 * J.L(d, "free") / J.L(d, "total");
                add("disk-" + J.S(d, "mount").Trim('\\', '/', ':').ToLowerInvariant(), "disk " + J.S(d, "mount"), free < 3 ? "bad" : free < 10 ? "warn" : "ok", Math.Round(free) + "% free");
            }
            string sleep = Node.Run("powercfg.exe", "/query SCHEME_CURRENT SUB_SLEEP STANDBYIDLE");
            add("sleep", "sleep settings", sleep.StartsWith("could not run") ? "ok" : sleep.Contains("0x00000000") ? "ok" : "warn",
                sleep.StartsWith("could not run") ? "no sleep settings on this PC" : sleep.Contains("0x00000000") ? "never sleeps" : "this PC goes to sleep by itself - the link drops then");
            return rows;
        }

        static string HotspotScript(bool on) {
            return "$p = [Windows.Networking.Connectivity.NetworkInformation,Windows.Networking.Connectivity,ContentType=WindowsRuntime]::GetInternetConnectionProfile(); "
                + "$m = [Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager,Windows.Networking.NetworkOperators,ContentType=WindowsRuntime]::CreateFromConnectionProfile($p); "
                + (on ? "$null = $m.StartTetheringAsync(); 'hotspot on'" : "$null = $m.StopTetheringAsync(); 'hotspot off'");
        }

        // Runs a PowerShell script as the service; output and ok come back.
        public static Dictionary<string, object> RunScript(string script, int timeoutSec) {
            try {
                string ps = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
                var psi = new ProcessStartInfo(File.Exists(ps) ? ps : "powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) {
                    var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutSec * 1000)) { try { p.Kill(); } catch { } return J.N("ok", false, "error", "timed out after " + timeoutSec + " s"); }
                    return J.N("ok", p.ExitCode == 0 && e.Result.Trim().Length == 0, "output", o.Result, "error", e.Result.Trim().Length > 0 ? e.Result.Trim() : null);
                }
            } catch (System.ComponentModel.Win32Exception) { return J.N("ok", false, "error", "PowerShell is not on this computer"); }
        }
    }
}
