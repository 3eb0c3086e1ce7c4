using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace ValdeLio {
    public class ADev
    {
        public string Serial;
        public string Name;
        public string Ip;
        public string PeerId;
        public string Model;        // fallback display name
        /// <summary>
        /// Both states are volatile as they are updated from background polling while the UI reads
        /// them.
        /// </summary>
        public volatile string UsbState;    // 'device' when usable over USB
        public volatile string WifiState;   // 'device' when usable over Wi-Fi
        public int Fails;
        public DateTime LastTcpip = DateTime.MinValue;
        public DateTime LastConnect = DateTime.MinValue;

        /// The recorded endpoint. Synthesized from ip:5555.
        public string Wireless { get { return Ip == null ? null : Ip + ":5555"; } }
        /// Effective transport: Wi-Fi when present, else USB, else nothing (offline row).
        public string Target { get { return WifiState == "device" ? Wireless : (UsbState == "device" ? Serial : null); } }
        /// <summary>
        /// Mirrors Target's preference order so the label and the chosen transport always agree.
        /// </summary>
        public string Via { get { return WifiState == "device" ? "Wi-Fi " + Wireless : (UsbState == "device" ? "USB" : null); } }
        /// <summary>
        /// The name falls back to Model, then Serial, and an offline suffix is added when no
        /// transport is usable.
        /// </summary>
        public string Label { get { return (Name ?? Model ?? Serial) + (Target == null ? "  (offline)" : ""); } }
        public override string ToString() { return Label; }
    }
    }
