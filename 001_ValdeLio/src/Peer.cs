using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ValdeLio
{
    // A host alert.
    public class AlertRec
    {
        public long Id;
        public string Ts, Level, Title, Text, Device;
    }

    // A pairing that is waiting for the user to confirm.
    public class PendingPair
    {
        public string Iid;           // its install id
        public string Name, Machine, Os;
        public string Kind;          // requester_kind: pc | android | ulanzi | ...
        public string Via;           // net used to reach it (lan/bt/wifi)
        public string Code;          // short authentication string, shown on both sides
        public string DeviceId;      // its durable device_id (stays the same as it moves)
        public byte[] DevPub;        // its hello key
        public byte[] HubPub;        // our answer key
        public ECDiffieHellmanCng Ecdh;   // kept so accepting does not redo the exchange
        public string Status = "pending"; // pending | accepted | declined
        public DateTime Created = DateTime.Now;
    }

    // Live state of one path to one peer. The path list is dynamic: ethernet AND
    // wifi can both be up; each is a first-class path.
    public class PathSt
    {
        public string Kind, Ip;
        public bool Ok;
        public bool EverOk;
        public bool Configured;   // explicit ip
        public bool Standby;      // hotspot: standby by default
        public List<string> Ips = new List<string>();   // ALL addresses: wifi has several, /24s overlap
        public long Rtt;
        public string Err;
        public DateTime LastOk = DateTime.MinValue, DownSince = DateTime.MinValue, LastRepair = DateTime.MinValue;
        public int Repairs;
        public bool AlertedDown;
        // A path is "expected" when configured explicitly or known alive before.
        public bool Expected { get { return !Standby && (Configured || EverOk); } }
        public void SetIps(params string[] ips) { SetIps((IEnumerable<string>)ips); }
        public void SetIps(IEnumerable<string> ips)
        {
            // Blank addresses and duplicates are dropped; an empty result leaves the current list
            // and Ip untouched, so one empty scan never wipes a known route.
            var l = ips.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (l.Count == 0) return;
            if (!l.SequenceEqual(Ips))
            {
                Ips = l;
                // The current Ip is kept while it is still in the new list, and only replaced by
                // the first address once it disappears.
                if (Ip == null || !Ips.Contains(Ip)) Ip = Ips[0];
            }
        }
    }

    public class Peer
    {
        public string Id, Name;
        public string Kind = "pc";          // peer device kind: pc | android | ulanzi
        public byte[] Key;
        public static readonly string[] Order = new[] { "cable", "lan", "ts", "hotspot", "bt", "relay" };
        public static readonly string[] DirectKinds = new[] { "cable", "lan", "ts", "hotspot", "bt" };
        // Bluetooth is a network adapter, i.e. a path of its own.
        public static string Label(string k)
        {
            switch (k) { case "cable": return "Cable"; case "lan": return "LAN"; case "ts": return "Tailscale";
                case "hotspot": return "Hotspot"; case "bt": return "Bluetooth"; case "relay": return "Relay"; }
            return k;
        }
        /// <summary>
        /// Every peer starts with one entry per kind in Order, so Paths[k] lookups on those kinds
        /// never miss; hotspot starts in standby.
        /// </summary>
        public Dictionary<string, PathSt> Paths = Order.ToDictionary(k => k, k => new PathSt { Kind = k, Standby = (k == "hotspot") });
        public string Best;
        /// <summary>
        /// DownSince starts at creation time, so a peer that has never connected counts as down
        /// from when it was made.
        /// </summary>
        public DateTime LastOk = DateTime.MinValue, DownSince = DateTime.Now, LowSince = DateTime.MinValue;
        public DateTime LastWake = DateTime.MinValue, LastAlert = DateTime.MinValue;
        public bool AlertedDown, AlertedLow;
        public Dictionary<string, object> Remote;
        public int Up { get { return Paths.Values.Count(p => p.Ok); } }
        public int ExpectedCount { get { return Paths.Values.Count(p => p.Expected || p.Ok); } }
        // Best DIRECT route to a peer — the relay is never a direct path.
        public string BestDirectIp()
        {
            // DirectKinds is walked in preference order, so a live cable beats LAN, LAN beats
            // Tailscale, and so on; an Ok path with no Ip is skipped.
            foreach (var k in DirectKinds) if (Paths[k].Ok && Paths[k].Ip != null) return Paths[k].Ip;
            return null;
        }
        public string State()
        {
            // No best route means red even if some path reports Ok; otherwise any expected path
            // that is down gives yellow.
            if (Best == null) return "red";
            if (Paths.Values.Any(p => p.Expected && !p.Ok)) return "yellow";
            return "green";
        }
        public string PathLine()
        {
            // A path is listed once it is expected, up, or has addresses; e.g. cable up and
            // bluetooth only seen gives "Cable ✓  Bluetooth ✗".
            return string.Join("  ", Order.Where(k => Paths[k].Expected || Paths[k].Ok || Paths[k].Ips.Count > 0)
                .Select(k => Label(k) + (Paths[k].Ok ? " ✓" : (Paths[k].Standby ? " (standby)" : " ✗"))));
        }
    }

    public class ValdeLioService : ServiceBase
    {
        Node _n;
        public ValdeLioService()
        {
            ServiceName = "ValdeLio";
            CanStop = true; CanShutdown = true; AutoLog = true;
        }
        protected override void OnStart(string[] args)
        {
            // The exception is logged and then rethrown, so the service control manager sees the
            // start fail.
            try { _n = new Node(); _n.Start(); }
            catch (Exception e) { Log.W("FATAL start: " + e); throw; }
        }
        protected override void OnStop() { if (_n != null) _n.Stop(); }
        protected override void OnShutdown() { if (_n != null) _n.Stop(); }
    }
}
