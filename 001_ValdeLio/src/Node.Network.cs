using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Management;

namespace ValdeLio
{
    /// <summary>
    /// One PC in the group. Works as both hub and spoke - same engine, role differs.
    /// </summary>
    public partial class Node
    {
        /// <summary>Derive the peer list + per-peer key from config (hub: devices; spoke: hub).</summary>
        public void RebuildPeers()
        {
            if (Cfg.IsHub)
            {
                // every hub remembers hotspot settings so it can host whenever it must
                if (Cfg.Hotspot == null)
                {
                    // The generated hotspot settings are saved at once so the same SSID and
                    // password survive restarts.
                    Cfg.Hotspot = new HotspotCfg { Ssid = "ValdeLio-" + Cfg.Name, Pass = Crypto.Token(15) };
                    try { Cfg.Save(); } catch { /* a busy save must not kill the loop */ }
                }
                foreach (var d in Cfg.Devices.Where(x => !x.Revoked))
                {
                    var p = Peers.GetOrAdd(d.Id, id => new Peer { Id = id });
                    p.Name = d.Name;
                    p.Kind = d.Kind ?? "pc";
                    p.Key = Convert.FromBase64String(d.Key);
                    if (!string.IsNullOrEmpty(d.CableIp)) p.Paths["cable"].SetIps(d.CableIp);
                    if (!string.IsNullOrEmpty(d.LanIp)) p.Paths["lan"].SetIps(d.LanIp.Split(','));
                    if (!string.IsNullOrEmpty(d.TsIp)) p.Paths["ts"].SetIps(d.TsIp);
                    if (!string.IsNullOrEmpty(d.BtIp)) p.Paths["bt"].SetIps(d.BtIp);
                }
                foreach (var id in Peers.Keys.ToList())
                {
                    var dv = Cfg.Dev(id);
                    // Peers whose device was deleted or revoked are dropped so HandleEnvelope
                    // refuses them.
                    if (dv == null || dv.Revoked) { Peer dummy; Peers.TryRemove(id, out dummy); }
                }
            }
            else if (Cfg.Role == "spoke" && Cfg.HubKey != null)
            {
                var p = Peers.GetOrAdd(Cfg.HubId, id => new Peer { Id = id });
                p.Name = Cfg.HubName ?? Cfg.HubId;
                p.Key = Convert.FromBase64String(Cfg.HubKey);
                if (!string.IsNullOrEmpty(Cfg.CablePeerIp)) p.Paths["cable"].SetIps(Cfg.CablePeerIp);
                // The lan path excludes the cable address, 100.x addresses (used for the ts path)
                // and 192.168.137.x addresses (used for the hotspot path), so each address sits on
                // one path only.
                p.Paths["lan"].SetIps(Cfg.HubAddrs.Where(a => a != Cfg.CablePeerIp && !a.StartsWith("100.") && !a.StartsWith("192.168.137.")));
                p.Paths["ts"].SetIps(Cfg.HubAddrs.Where(a => a.StartsWith("100.")));
            }
        }

        // ===== self-heal loop =====
        private async Task HealLoop()
        {
            await Task.Delay(3000).ConfigureAwait(false);
            while (!Ct.IsCancellationRequested)
            {
                try
                {
                    Addrs = AddrInfo.Scan(Cfg);
                    WriteRuntime();
                    if (Environment.GetEnvironmentVariable("VALDELIO_NOHEAL") == null)
                        await Heal.Run("fix", null, "timer").ConfigureAwait(false);
                    // Addresses are scanned again after healing because a repair may have changed
                    // adapters or IPs before alerts are checked.
                    Addrs = AddrInfo.Scan(Cfg);
                    CheckLocalAlerts();
                }
                catch (Exception ex) { Log.W("heal loop: " + ex.Message); }
                // sleep, but wake quickly when the network shape changes
                var waker = await Task.WhenAny(Task.Delay(60 * 1000, Ct), _netChanged.WaitAsync(Ct)).ConfigureAwait(false);
                // After a wake, a short pause lets the network settle before the next scan; on
                // cancellation the loop exits without it.
                if (!Ct.IsCancellationRequested && waker != null) await Task.Delay(4000).ConfigureAwait(false);
            }
        }

        private void CheckLocalAlerts()
        {
            foreach (Dictionary<string, object> c in Heal.Checks)
            {
                string id = J.S(c, "id");
                // avguard going bad alerts at once; other checks alert only after staying bad for
                // DownMinutes.
                bool bad = id == "avguard" && J.S(c, "state") == "bad"; // instant
                DateTime since;
                bool longBad = Heal.BadSince.TryGetValue(id, out since) &&
                               (DateTime.Now - since).TotalMinutes >= Cfg.Alerts.DownMinutes;
                if (bad || longBad)
                {
                    DateTime last;
                    // Repeat alerts are throttled per check: 360 minutes for the instant case,
                    // RepeatMinutes otherwise.
                    if (_localAlerted.TryGetValue(id, out last) && (DateTime.Now - last).TotalMinutes < (bad ? 360 : Cfg.Alerts.RepeatMinutes)) continue;
                    _localAlerted[id] = DateTime.Now;
                    Alert("bad", Cfg.Name + ": " + J.S(c, "name") + (bad ? " - possible quarantine" : " broken " + Cfg.Alerts.DownMinutes + "+ min"),
                          J.S(c, "detail"),
                          Cfg.Id, true);
                }
                else if (J.S(c, "state") == "ok") _localAlerted.Remove(id);
            }
        }

        // ===== alerts =====
        public void Alert(string level, string title, string text, string device, bool external, bool forward = true)
        {
            var rec = new AlertRec { Id = Interlocked.Increment(ref _alertSeq), Ts = Util.Iso(DateTime.Now), Level = level, Title = title, Text = text, Device = device };
            // The in-memory list is capped at 200; the oldest record is dropped first.
            lock (_alerts) { _alerts.Add(rec); if (_alerts.Count > 200) _alerts.RemoveAt(0); }
            Log.W("ALERT [" + level + "] " + title + " - " + text);
            if (external && level != "info") Task.Run(delegate
            {
                Notifier.Send(Cfg.Alerts, "ValdeLio: " + title, text + "\n\n(from " + Cfg.Name + " at " + rec.Ts + ")");
            });
            if (forward && Cfg.Role == "spoke")
            {
                // A spoke's only peer is its hub, so the first entry is taken as the hub.
                var hub = Peers.Values.FirstOrDefault();
                if (hub != null && hub.Best != null)
                    Task.Run(async delegate
                    {
                        try { await Send(hub, "alert", J.N("level", level, "title", title, "text", text), 15000).ConfigureAwait(false); }
                        catch { }
                    });
            }
        }
        public List<AlertRec> Alerts() { lock (_alerts) return _alerts.ToList(); }

        // ===== messaging =====
        public async Task<Dictionary<string, object>> Send(Peer p, string type, Dictionary<string, object> body, int timeoutMs)
        {
            // Working paths come first with Best at the head, then paths not yet marked Ok that
            // still have an address (or relay when connected); Distinct keeps each path tried
            // once.
            var ways = Peer.Order.Where(k => p.Paths[k].Ok).OrderBy(k => k == p.Best ? 0 : 1)
                .Concat(Peer.Order.Where(k => !p.Paths[k].Ok && (k == "relay" ? Relay.Connected : p.Paths[k].Ip != null))).Distinct().ToList();
            Exception last = null;
            foreach (string k in ways)
            {
                try
                {
                    // The relay gets at least 15 s because it adds a hop on top of the direct
                    // timeout.
                    if (k == "relay") return await Relay.Request(p, type, body, Math.Max(timeoutMs, 15000)).ConfigureAwait(false);
                    return await Direct(p.Paths[k].Ip, p, type, body, timeoutMs).ConfigureAwait(false);
                }
                catch (Exception ex) { last = ex; if (ex is RemoteError) throw; }
            }
            throw new Exception(p.Name + " unreachable" + (last != null ? ": " + last.GetBaseException().Message : ""));
        }

        public string NewInner(string type, Dictionary<string, object> body, string re = null, string rid = null)
        {
            return J.Str(J.N("rid", rid ?? Crypto.Token(9), "re", re, "ts", Util.NowMs, "n", Crypto.Token(12), "type", type, "body", body, "iid", Cfg.InstallId));
        }

        private async Task<Dictionary<string, object>> Direct(string ip, Peer p, string type, Dictionary<string, object> body, int timeoutMs)
        {
            // Connecting is capped at 3 s even for long requests so a dead path fails fast and the
            // next path is tried.
            using (var c = await Wire.Connect(ip, Cfg.PeerPort > 0 ? Cfg.PeerPort : Cfg.Port, Math.Min(timeoutMs, 3000)).ConfigureAwait(false))
            {
                NetworkStream s = c.GetStream();
                s.ReadTimeout = timeoutMs; s.WriteTimeout = timeoutMs;
                string inner = NewInner(type, body);
                await Wire.Write(s, J.Str(Crypto.Seal(p.Key, MyId, p.Id, inner))).ConfigureAwait(false);
                string raw = await Util.WithTimeout(Wire.Read(s), timeoutMs, type + " to " + p.Name + "@" + ip).ConfigureAwait(false);
                // A null read means the peer closed without replying.
                if (raw == null) throw new IOException("closed");
                return UnpackReply(p, J.Obj(raw));
            }
        }

        public Dictionary<string, object> UnpackReply(Peer p, Dictionary<string, object> env)
        {
            if ("clock".Equals(J.S(env, "err")))
            {
                // The peer reports its skew in minutes from its own point of view, so the sign is
                // flipped and scaled to ms here; e.g. skewMin 12.5 becomes -750000.
                ClockSkew(p, (long)(-(Convert.ToDouble(env.ContainsKey("skewMin") ? env["skewMin"] : 0) * 60000)), "reply", false);
                throw new RemoteError("the clocks of " + Cfg.Name + " and " + p.Name + " differ by more than 10 minutes - ValdeLio is fixing the clock");
            }
            if (J.S(env, "err") != null) throw new RemoteError(J.S(env, "err"));
            Dictionary<string, object> inner = J.Obj(Crypto.Open(p.Key, env));
            // A stale reply still reports the skew before rethrowing, so the clock repair runs
            // even though this call fails.
            try { CheckFresh(inner); } catch (StaleException se) { ClockSkew(p, se.SkewMs, "reply", true); throw; }
            Dictionary<string, object> b = J.D(inner, "body") ?? new Dictionary<string, object>();
            // Only errors flagged denied become RemoteError; a plain "error" from the remote
            // handler is returned in the body for the caller to read.
            if (J.S(b, "error") != null && J.B(b, "denied", false)) throw new RemoteError(J.S(b, "error"));
            return b;
        }

        private void CheckFresh(Dictionary<string, object> inner)
        {
            long ts = J.L(inner, "ts", 0);
            // Messages older or newer than 10 minutes raise StaleException carrying the signed
            // skew (ts minus now), so callers can tell which clock is ahead; e.g. a sender 12
            // minutes behind gives about -720000 ms.
            if (Math.Abs(Util.NowMs - ts) > 10 * 60000) throw new StaleException(ts - Util.NowMs);
            string n = J.S(inner, "n");
            // The nonce must be present and unseen; TryAdd fails on a duplicate, so a resent
            // sealed message is rejected even inside the freshness window.
            if (n == null || !_nonces.TryAdd(n, DateTime.Now)) throw new CryptographicException("replay");
            // Nonces are pruned only past 5000 entries, and only those older than 15 minutes go;
            // since anything older than 10 minutes already fails the timestamp check, dropping
            // them cannot reopen a replay.
            if (_nonces.Count > 5000)
                foreach (string k in _nonces.Where(kv => (DateTime.Now - kv.Value).TotalMinutes > 15).Select(kv => kv.Key).ToList())
                { DateTime dummy; _nonces.TryRemove(k, out dummy); }
        }

        // ===== listeners (accept path) =====
        public async Task<string> HandleEnvelope(Dictionary<string, object> env, string via)
        {
            string from = J.S(env, "f");
            // Checking the recipient before opening stops an envelope sealed for another node from
            // being processed here.
            if (J.S(env, "t") != MyId) return J.Str(J.N("err", "wrong recipient"));
            Peer p;
            // Revoked or unknown devices have no Peer entry after RebuildPeers, so they fail here
            // without touching crypto.
            if (from == null || !Peers.TryGetValue(from, out p) || p.Key == null)
                return J.Str(J.N("err", "unknown or revoked device"));
            Dictionary<string, object> inner;
            try { inner = J.Obj(Crypto.Open(p.Key, env)); CheckFresh(inner); }
            catch (StaleException se)
            {
                ClockSkew(p, se.SkewMs, via, true);
                // A clock error is answered in the clear with the skew in minutes (one decimal) so
                // the sender can correct itself; it has no shared-key reply to trust otherwise.
                return J.Str(J.N("err", "clock", "skewMin", Math.Round(se.SkewMs / 60000.0, 1)));
            }
            catch (Exception ex) { Log.W("rejected message from " + from + " via " + via + ": " + ex.Message); return J.Str(J.N("err", "auth failed")); }

            if (Cfg.IsHub)
            {
                DeviceRec d = Cfg.Dev(from);
                string iid = J.S(inner, "iid");
                if (d != null && iid != null)
                {
                    // The first install id seen is bound to the device record; later messages
                    // carrying a different id are refused, so one enrollment works on one
                    // installation only.
                    if (d.InstallId == null)
                    {
                        d.InstallId = iid; d.FirstContact = Util.Iso(DateTime.Now); Cfg.Save();
                        Log.W("device " + d.Name + " enrolled (first contact via " + via + ")");
                        Alert("info", d.Name + " linked", "First contact via " + via + ".", d.Id, false);
                    }
                    else if (d.InstallId != iid)
                    {
                        Log.W("device " + d.Name + ": install id mismatch - enrollment reused on another PC? rejected");
                        // The refusal is sealed with denied set, so the sender's UnpackReply turns
                        // it into RemoteError rather than a normal reply.
                        return J.Str(Crypto.Seal(p.Key, MyId, from, NewInner("reply", J.N("error", "install id mismatch", "denied", true), J.S(inner, "rid"))));
                    }
                }
            }

            Dictionary<string, object> body;
            try { body = await Dispatch(p, J.S(inner, "type"), J.D(inner, "body") ?? new Dictionary<string, object>(), via).ConfigureAwait(false); }
            catch (Exception ex) { body = J.N("error", ex.Message); }
            return J.Str(Crypto.Seal(p.Key, MyId, from, NewInner("reply", body, J.S(inner, "rid"))));
        }

        // ===== listeners =====
        private void StartTcp()
        {
            // short retry window if the old instance is still letting go - never block forever
            for (int attempt = 1; ; attempt++)
            {
                try { _tcp = new TcpListener(IPAddress.Any, Cfg.Port); _tcp.Start(); break; }
                catch (SocketException se)
                {
                    // About 40 attempts 2 s apart give the old instance roughly 80 s before
                    // startup fails.
                    if (attempt >= 40) throw;
                    if (attempt == 1 || attempt % 10 == 0) Log.W("port " + Cfg.Port + " busy (" + se.SocketErrorCode + "), waiting for the old instance to let go...");
                    Thread.Sleep(2000);
                }
            }
            Log.W("listening TCP " + Cfg.Port);
            Task.Run(async delegate
            {
             while (!Ct.IsCancellationRequested)
             {
                try
                {
                    TcpClient c = await _tcp.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Each connection is served without awaiting so one slow client does not stall
                    // accepting others.
                    _ = Serve(c);
                }
                catch (ObjectDisposedException) { return; }
                catch (Exception ex) { Log.W("accept: " + ex.Message); await Task.Delay(500).ConfigureAwait(false); }
             }
            });
        }
        private async Task Serve(TcpClient c)
        {
            string ep = (c.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString();
            using (c)
            {
                try
                {
                    NetworkStream s = c.GetStream();
                    c.ReceiveTimeout = 30000;
                    int n = 0;
                    // A single connection handles at most 100 requests before it is closed.
                    while (n < 100)
                    {
                        string raw = await Util.WithTimeout(Wire.Read(s), 30000, "read").ConfigureAwait(false);
                        if (raw == null) break;
                        Dictionary<string, object> env = J.Obj(raw);
                        string reply;
                        if (env.ContainsKey("pair"))
                        {
                            reply = J.Str(J.N("pair", HandlePair(J.D(env, "pair"), "lan " + ep)));
                        }
                        else
                        {
                            reply = await HandleEnvelope(env, "tcp " + ep).ConfigureAwait(false);
                        }
                        await Wire.Write(s, reply).ConfigureAwait(false);
                        n++;
                    }
                }
                catch { }
            }
        }

        private void StartUdp()
        {
            _udp = new UdpClient();
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.EnableBroadcast = true;
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, Cfg.BeaconPort));
            Task.Run(async delegate
            {
             while (!Ct.IsCancellationRequested)
             {
                try
                {
                    UdpReceiveResult r = await _udp.ReceiveAsync().ConfigureAwait(false);
                    Dictionary<string, object> m = J.Obj(Encoding.UTF8.GetString(r.Buffer));
                    if (J.L(m, "mlb", 0) != 1) continue;
                    string ip = r.RemoteEndPoint.Address.ToString();
                    string id = J.S(m, "id");
                    // Own beacons and echoes from our own LAN or cable addresses are ignored.
                    if (id == MyId || Addrs.Lan.Contains(ip) || Addrs.Cable.Contains(ip)) continue;
                    if (J.S(m, "role") == "hub") _beaconHubs[id] = ip;
                    Peer p;
                    if (id != null && Peers.TryGetValue(id, out p))
                    {
                        string path = Addrs.Cable.Any(a => SameSubnet(a, ip, Cfg.CablePrefix)) ? "cable" : (ip.StartsWith("100.") ? "ts" : "lan");
                        // 192.168.137.x overrides the other choices and is always classed as
                        // hotspot.
                        if (ip.StartsWith("192.168.137.")) path = "hotspot";
                        if (path == "lan" || path == "hotspot")
                        {
                            if (!p.Paths[path].Ips.Contains(ip))
                            {
                                Log.W("beacon: " + p.Name + " " + path + " address " + ip);
                                // The newly seen address is put first so it is tried before older
                                // ones.
                                p.Paths[path].SetIps(new[] { ip }.Concat(p.Paths[path].Ips));
                                if (Cfg.IsHub && path == "lan")
                                {
                                    DeviceRec d = Cfg.Dev(id);
                                    if (d != null) { d.LanIp = string.Join(",", p.Paths["lan"].Ips); Cfg.Save(); }
                                }
                            }
                        }
                    }
                }
                catch (ObjectDisposedException) { return; }
                catch { await Task.Delay(200).ConfigureAwait(false); }
             }
            });
        }
        private async Task BeaconLoop()
        {
            while (!Ct.IsCancellationRequested)
            {
                try
                {
                    byte[] msg = Encoding.UTF8.GetBytes(J.Str(J.N("mlb", 1, "id", MyId, "name", Cfg.Name, "role", Cfg.Role, "port", Cfg.Port)));
                    foreach (IPAddress b in Broadcasts())
                        try { await _udp.SendAsync(msg, msg.Length, new IPEndPoint(b, Cfg.BeaconPort)).ConfigureAwait(false); } catch { }
                }
                catch { }
                // Unpaired nodes beacon every 4 s to be found quickly during pairing; others every
                // 10 s.
                try { await Task.Delay(Cfg.Role == "unpaired" ? 4000 : 10000, Ct).ConfigureAwait(false); } catch { }
            }
        }

        private static IEnumerable<IPAddress> Broadcasts()
        {
            var set = new HashSet<string> { "255.255.255.255" };
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                foreach (UnicastIPAddressInformation u in ni.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask != null))
                {
                    byte[] ip = u.Address.GetAddressBytes(), m = u.IPv4Mask.GetAddressBytes();
                    // Loopback and link-local (169.x) adapters are skipped since broadcasts there
                    // reach no peer.
                    if (ip[0] == 127 || ip[0] == 169) continue;
                    byte[] b = new byte[4]; for (int i = 0; i < 4; i++) b[i] = (byte)(ip[i] | (~m[i]));
                    set.Add(new IPAddress(b).ToString());
                }
            return set.Select(IPAddress.Parse);
        }

        public static bool SameSubnet(string a, string b, int prefix)
        {
            try
            {
                byte[] x = IPAddress.Parse(a).GetAddressBytes(), y = IPAddress.Parse(b).GetAddressBytes();
                uint xi = (uint)x[0] << 24 | (uint)x[1] << 16 | (uint)x[2] << 8 | x[3];
                uint yi = (uint)y[0] << 24 | (uint)y[1] << 16 | (uint)y[2] << 8 | y[3];
                // Prefix 0 is special-cased because shifting a uint by 32 leaves it unchanged in
                // C#, which would give a full mask instead of none.
                uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
                return (xi & mask) == (yi & mask);
            }
            catch { return false; }
        }

        public void Wake(string deviceId)
        {
            DeviceRec d = Cfg.Dev(deviceId);
            if (d == null) return;
            foreach (string mac in new[] { d.Mac, d.CableMac }.Where(m => !string.IsNullOrEmpty(m)).Distinct())
            {
                try
                {
                    string clean = mac.Replace("-", "").Replace(":", "");
                    // MACs that are not 12 hex digits after stripping separators are skipped.
                    if (clean.Length != 12) continue;
                    byte[] mb = Enumerable.Range(0, 6).Select(i => Convert.ToByte(clean.Substring(i * 2, 2), 16)).ToArray();
                    // A magic packet is 6 bytes of 0xFF followed by the MAC repeated 16 times: 102
                    // bytes.
                    byte[] pkt = new byte[6 + 16 * 6];
                    for (int i = 0; i < 6; i++) pkt[i] = 0xff;
                    for (int i = 1; i <= 16; i++) Buffer.BlockCopy(mb, 0, pkt, i * 6, 6);
                    using (var u = new UdpClient { EnableBroadcast = true })
                        foreach (IPAddress b in Broadcasts()) u.Send(pkt, pkt.Length, new IPEndPoint(b, 9));
                    Log.W("Wake-on-LAN sent to " + d.Name + " (" + mac + ")");
                }
                catch (Exception ex) { Log.W("WoL failed: " + ex.Message); }
            }
        }

        private void WriteRuntime()
        {
            try
            {
                // spoke: remember our hub addresses
                var ips = new List<string>();
                if (Cfg.Role == "spoke")
                    foreach (Peer p in Peers.Values) foreach (string k in new[] { "cable", "lan", "ts" }) if (p.Paths[k].Ip != null) ips.Add(p.Paths[k].Ip);
                Util.AtomicWrite(Paths.Runtime, J.Str(J.N("hubIps", ips.Distinct().ToArray(), "ts", Util.Iso(DateTime.Now))));
            }
            catch { }
        }

        // ===== status =====
        public static Dictionary<string, object> DevJ(DeviceRec d) { return d == null ? null : J.N("id", d.Id, "name", d.Name, "kind", d.Kind, "mac", d.Mac, "cableIp", d.CableIp, "lanIp", d.LanIp, "tsIp", d.TsIp, "revoked", d.Revoked, "added", d.Added, "firstContact", d.FirstContact, "lastSeen", d.LastSeen, "enrolled", d.InstallId != null); }

        public Dictionary<string, object> LocalStatus(bool full)
        {
            string sum;
            string state = Overall(out sum);
            Dictionary<string, object> o = J.N("node", J.N("id", Cfg.Id, "name", Cfg.Name, "role", Cfg.Role, "version", Ver.Version, "systemCode", ShowCode(Cfg.SystemCode), "host", Environment.MachineName, "started", Util.Iso(Started),
                        "hubId", Cfg.HubId, "hubName", Cfg.HubName, "installId", Cfg.InstallId),
                "state", state, "summary", sum, "addrs", Addrs.ToJ(), "checks", Heal.Checks.ToArray(), "keeper", KeeperJ(), "policeAway", PoliceAway,
                "healLast", Heal.LastRun == DateTime.MinValue ? null : Util.Iso(Heal.LastRun),
                "peers", Pcs.OrderBy(p => p.Name).Select(PeerJ).Concat(
                          Peers.Values.Where(p => p.Kind == "phone").OrderBy(p => p.Name).Select(PhoneJ)).ToArray(),
                "relay", J.N("connected", Relay.Connected, "host", Cfg.RelayHost + ":" + Cfg.RelayPort, "online", Relay.Online.ToArray(), "err", Relay.LastError));
            if (full)
            {
                // Only the newest 40 alerts are included.
                o["alerts"] = Alerts().Skip(Math.Max(0, Alerts().Count - 40)).Select(a => (object)J.N("id", a.Id, "ts", a.Ts, "level", a.Level, "title", a.Title, "text", a.Text, "device", a.Device)).ToArray();
                o["mappings"] = Cfg.Mappings.Select(delegate (MapRec m)
                {
                    Peer p; Peers.TryGetValue(m.Device ?? "", out p);
                    return J.N("letter", m.Letter, "share", m.Share, "device", m.Device, "deviceName", p != null ? p.Name : null,
                        "user", m.User, "ip", p?.BestDirectIp(), "path", p?.BestDirectIp() == null ? null : @"\\" + p.BestDirectIp() + @"\" + m.Share);
                }).ToArray();
                o["pairing"] = PairingJ();
                o["rustdesk"] = Cfg.RustDeskPath;
                o["hw"] = Heal.Hw;
                o["phoneHotspot"] = Cfg.PhoneHotspot?.Ssid;
                o["redundancy"] = Pcs.Select(p => (object)J.N("id", p.Id, "name", p.Name, "up", p.Up, "expected", p.ExpectedCount)).ToArray();
                o["alertsCfg"] = J.N("ntfy", !string.IsNullOrEmpty(Cfg.Alerts.NtfyUrl), "email", !string.IsNullOrEmpty(Cfg.Alerts.SmtpHost),
                    "downMinutes", Cfg.Alerts.DownMinutes);
            }
            return o;
        }

        private static string OptTagsFile { get { return Path.Combine(Paths.Data, "optimize-tags.json"); } }
    }
}
