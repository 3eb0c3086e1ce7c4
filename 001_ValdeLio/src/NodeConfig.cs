using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValdeLio {
    // node.json: who this PC is, its system, its ports and the devices a main computer has linked.
    public class NodeConfig {
        public string Id { get; set; }
        public string InstallId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; } = "unpaired";   // unpaired | hub | spoke
        public bool IsHub { get { return Role == "hub"; } }
        public string SystemCode { get; set; }
        public string HubId { get; set; }
        public string HubName { get; set; }
        public string HubKey { get; set; }
        public List<string> HubAddrs { get; set; } = new List<string>();
        public int Port { get; set; } = 47790;           // peers connect here
        public int PeerPort { get; set; }                // the peers' port, when not the same as ours
        public int BeaconPort { get; set; } = 47791;
        public int ApiPort { get; set; } = ApiC.DefaultPort; // the local API (127.0.0.1)
        public string LanSubnet { get; set; }
        public string CableIp { get; set; }
        public string CablePeerIp { get; set; }
        public int CablePrefix { get; set; } = 24;
        public List<DeviceRec> Devices { get; set; } = new List<DeviceRec>();
        public List<MapRec> Mappings { get; set; } = new List<MapRec>();
        public HotspotCfg Hotspot { get; set; }
        public HotspotCfg PhoneHotspot { get; set; }
        public AlertCfg Alerts { get; set; } = new AlertCfg();
        public string RelayHost { get; set; } = RelayName.Host;
        public int RelayPort { get; set; } = 47792;
        public string RelayToken { get; set; }
        public string RelayHubToken { get; set; }
        public string RustDeskPath { get; set; }

        // null when there is no config yet
        public static NodeConfig Load() {
            if (!File.Exists(Paths.Config)) return null;
            var c = J.To<NodeConfig>(File.ReadAllText(Paths.Config));
            c.RelayHost = RelayName.Fix(c.RelayHost);
            return c;
        }
        public void Save() { lock (this) Util.AtomicWrite(Paths.Config, J.Str(this)); }
        public DeviceRec Dev(string id) { return Devices.FirstOrDefault(d => d.Id == id); }
    }

    // An error the other side answered with; it is not worth trying another path.
    public class RemoteError : Exception { public RemoteError(string m) : base(m) { } }

    // A message whose time is more than 10 minutes off ours; SkewMs is its time minus ours.
    public class StaleException : Exception {
        public readonly long SkewMs;
        public StaleException(long skewMs) : base("message time off by " + skewMs / 60000 + " min") { SkewMs = skewMs; }
    }

    // This PC's own addresses, by the kind of network they are on.
    public class AddrInfo {
        public List<string> Cable = new List<string>(), Lan = new List<string>(), Ts = new List<string>(), Bt = new List<string>();
        public static AddrInfo Scan(NodeConfig cfg) {
            var a = new AddrInfo();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                string d = (ni.Description + " " + ni.Name).ToLowerInvariant();
                foreach (var u in ni.GetIPProperties().UnicastAddresses) {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = u.Address.ToString();
                    if (ip.StartsWith("169.254.")) continue;
                    if (ip.StartsWith("100.") || d.Contains("tailscale")) a.Ts.Add(ip);
                    else if (d.Contains("bluetooth")) a.Bt.Add(ip);
                    else if (cfg.CableIp != null && Node.SameSubnet(ip, cfg.CableIp, cfg.CablePrefix)) a.Cable.Add(ip);
                    else a.Lan.Add(ip);
                }
            }
            return a;
        }
        public Dictionary<string, object> ToJ() { return J.N("cable", Cable.ToArray(), "lan", Lan.ToArray(), "ts", Ts.ToArray(), "bt", Bt.ToArray()); }
    }

    // One keep-running item's live state.
    public class AliveSt {
        public DateTime RunSince = DateTime.MinValue, GoneAt = DateTime.MinValue, LaunchAt = DateTime.MinValue, NextTry = DateTime.MinValue, LastRestart = DateTime.MinValue;
        public long Pid;
        public string State, Detail;
        public int Tries, Restarts;
        public bool GaveUp;
        public List<DateTime> Recent = new List<DateTime>();
    }
}
