/*
 * Keeps a small group of PCs (one hub, the rest spokes) aware of how they can reach each other,
 * and also handles device deletion, self-update and first-time pairing. ProbeLoop rescans local
 * addresses, probes every peer in parallel through ProbePeer and ProbeOne, then applies path
 * policies. Each successful ping carries a PingBody status and is fed to LearnFromPing, which
 * refreshes the peer's path addresses and either the hub's device record or the spoke's stored hub
 * settings. PairLoop runs only while the role is "unpaired" and ends once the hub's approval
 * yields a shared key and config. CheckUpdate picks the newest valid feed, and Update turns it
 * into a PowerShell script that runs here or is sent to a peer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValdeLio
{
 public partial class Node
 {
  /// <summary>
  /// Only the hub may delete. If another non-revoked device has the same name, ignoring case, the
  /// deleted device's mappings move to that device; otherwise they are dropped. Example: deleting
  /// one "Office" while an active "office" exists reassigns its mappings and reports that id as
  /// movedTo.
  /// </summary>
  public Dictionary<string, object> Delete(string id)
    {
        if (!Cfg.IsHub) return J.N("ok", false, "error", "only the hub can delete devices");
        var d = Cfg.Dev(id ?? "");
        if (d == null) return J.N("ok", false, "error", "no such device");
        // The twin must be a different entry than d, so a device never counts as its own twin.
        var twin = Cfg.Devices.FirstOrDefault(x => x != d && !x.Revoked
              && string.Equals(x.Name, d.Name, StringComparison.OrdinalIgnoreCase));
        if (twin != null) foreach (var m in Cfg.Mappings.Where(m => m.Device == id)) m.Device = twin.Id;
        else Cfg.Mappings.RemoveAll(m => m.Device == id);
        // Peers are rebuilt and the device list is pushed through the relay so the removed device
        // stops being probed and others learn of the removal.
        Cfg.Devices.Remove(d); Cfg.Save(); RebuildPeers(); Relay.PushDevices();
        Log.W("DELETED device " + d.Name + " (" + d.Id + ")" + (twin != null ? ", mappings moved to " + twin.Id : ""));
        return J.N("ok", true, "movedTo", twin == null ? null : twin.Id);
    }
  /// <summary>
  /// Reads both feeds and keeps the successful one whose "latest" is higher by Newer. A tie or an
  /// unparsable version keeps the earlier feed because Newer is strict and returns false on parse
  /// errors. Errors from failing feeds are joined with "; " and returned only if no feed succeeded.
  /// </summary>
  public static Dictionary<string, object> CheckUpdate()
    {
        Dictionary<string, object> best = null; string errs = null;
        foreach (var feed in new[] { "https://downloads.vendor.example/downloads/valdelio/latest.json", "https://downloads.vendor.example/downloads/valdelio/version.json" })
        {
            var feedR = ReadFeed(feed);
            if (!J.B(feedR, "ok", false)) { errs = (errs == null ? "" : errs + "; ") + J.S(feedR, "error", null); continue; }
            if (best == null || Newer(J.S(feedR, "latest", null), J.S(best, "latest", null))) best = feedR;
        }
        return best ?? J.N("ok", false, "current", Ver.Version, "error", errs);
    }
  /// <summary>
  /// Makes a single attempt. Any failure, including a missing version or a url that is not absolute
  /// https on the expected host, becomes an ok=false result with the message in "error". A missing
  /// url falls back to a fixed installer address.
  /// </summary>
  static Dictionary<string, object> ReadFeed(string feed)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;    // .NET 4.5 defaults to SSL3/TLS1.0 only
        string last = null;
        for (int attempt = 0; attempt < 1; attempt++)
         try
         {
          using (var wc = new WebClient())
           {
            wc.Headers["User-Agent"] = "ValdeLio/" + Ver.Version + " (Windows)";
            // The ticks query makes every request URL distinct, so a cache cannot hand back an
            // older feed.
            string raw = wc.DownloadString(feed + "?t=" + DateTime.UtcNow.Ticks);
            var v = J.Obj(raw);
            string latest = J.S(v, "version", null) ?? ""; string url = J.S(v, "url", null) ?? "https://downloads.vendor.example/downloads/valdelio/ValdeLio-Setup-NewDevice.exe";
            if (latest == "") throw new Exception("no version in it");
            Uri bin;
            // Uri normalises the scheme to lower case, so the plain "https" comparison holds. The
            // host comparison ignores case.
            if (!Uri.TryCreate(url, UriKind.Absolute, out bin) || bin.Scheme != "https" || !string.Equals(bin.Host, "downloads.vendor.example", StringComparison.OrdinalIgnoreCase))
                throw new Exception("its url is not on https://downloads.vendor.example");
            // "newer" compares the feed's version with the version this build is running.
            return J.N("ok", true, "current", Ver.Version, "latest", latest, "url", url, "sha256", J.S(v, "sha256", null), "size", J.L(v, "size", 0), "newer", Newer(latest, Ver.Version), "notes", J.S(v, "notes", null), "feed", feed);
           }
         }
         catch (Exception e) { last = (last == null ? "" : last + "; ") + "could not read " + feed + ": " + e.Message; }
        return J.N("ok", false, "current", Ver.Version, "error", last);
    }
  /// <summary>
  /// Uses System.Version ordering, so "1.2.10" is newer than "1.2.9". Null, a single number or text
  /// such as "v1.2" throws and yields false, never a claim that an update exists.
  /// </summary>
  public static bool Newer(string a, string b)
    {
        try
        {
            return new Version(a) > new Version(b);
        }
        catch { return false; }
    }
  /// <summary>
  /// Every piece of text placed inside a PowerShell single-quoted literal has each ' doubled, which
  /// is how such a literal escapes a quote. The size check runs only when size &gt; 0 and deletes
  /// the file on mismatch. The hash is compared in upper case because Get-FileHash reports
  /// upper-case hex. The installer runs from a SYSTEM task created for a single run and started at
  /// once with schtasks /run; the 23:59 start time exists only because a task scheduled to run once
  /// needs one.
  /// </summary>
  public static string UpdateScript(string url, string sha, long size = 0L)
    {
        // 3072 is the TLS 1.2 flag, OR-ed into the protocols already enabled.
        return
            "$ErrorActionPreference='Stop'; [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor 3072\r\n" +
            "$f = Join-Path $env:TEMP 'ValdeLio-Update.exe'; Invoke-WebRequest '" + (url ?? "").Replace("'", "''") + "' -OutFile $f -UseBasicParsing\r\n" +
            (size > 0 ? "$n = (Get-Item $f).Length; if ($n -ne " + size + ") { Remove-Item $f -Force; throw \"download is the wrong size ($n bytes, expected " + size + ")\" }\r\n" : "") +
            (string.IsNullOrEmpty(sha) ? "" : "$h = (Get-FileHash $f -Algorithm SHA256).Hash; if ($h -ne '" + sha.ToUpperInvariant().Replace("'", "''") + "') { throw \"download corrupt (sha256 $h)\" }\r\n") +
            // fire-and-forget: the installer runs /SILENT from a one-shot SYSTEM task, so we don't wait for it
            "$log = Join-Path $env:ProgramData 'ValdeLio\\logs\\update.log'; $tn = 'ValdeLioUpdate'\r\n" +
            "schtasks /create /tn $tn /ru SYSTEM /rl HIGHEST /sc once /st 23:59 /f /tr ('\"' + $f + '\" /SILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"' + $log + '\"') | Out-Null\r\n" +
            "try { Set-ScheduledTask -TaskName $tn -Settings (New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries) -ErrorAction Stop | Out-Null } catch { }\r\n" +  // lets the task run on battery power
            "schtasks /run /tn $tn | Out-Null\r\n" +
            "'update started - ValdeLio restarts itself in about 20 s'";
    }
  /// <summary>
  /// Rereads the feeds on every call, so the script always uses the current url, hash and size. A
  /// null id, "self" or this node's own id updates this PC locally with a 120 s limit. Any other id
  /// needs the version that peer reported in its last ping. The 135000 ms send timeout is longer
  /// than the remote 120 s script limit, so the remote side can time out and still answer.
  /// </summary>
  public async Task<Dictionary<string, object>> Update(string id)
    {
        var fresh = CheckUpdate();
        if (!J.B(fresh, "ok", false)) return fresh;
        string url = J.S(fresh, "url", null), sha = J.S(fresh, "sha256", null), latest = J.S(fresh, "latest", null);
        string script = UpdateScript(url, sha, J.L(fresh, "size", 0));
        if (id == null || id == "self" || id == Cfg.Id)
        {
            if (!J.B(fresh, "newer", false)) return J.N("ok", true, "current", Ver.Version, "latest", latest, "newer", false, "msg", "already on the newest version (" + Ver.Version + ")");
            Log.W("UPDATE this PC " + Ver.Version + " -> " + latest);
            return Healer.RunScript(script, 120);
        }
        Peer p; if (!Peers.TryGetValue(id, out p)) return J.N("ok", false, "error", "no such device");
        string theirVer = p.Remote == null ? null : J.S(p.Remote, "version", null);
        if (theirVer == null) return J.N("ok", false, "error", p.Name + " has not reported its version yet (is it reachable?)");
        if (!Newer(latest, theirVer)) return J.N("ok", true, "current", theirVer, "latest", latest, "newer", false, "msg", "already on the newest version (" + theirVer + ")");
        Log.W("UPDATE " + p.Name + " " + theirVer + " -> " + latest);
        return await Send(p, "run", J.N("script", script, "timeoutSec", 120), 135000).ConfigureAwait(false);
    }
  /// <summary>
  /// Each round first tries the hubs heard by beacon and then the relay, and waits 5 s whenever
  /// nothing answered. A reply that carries the hub key yields a pairing code for the user to
  /// compare. "approved" stores the settings and ends the loop. "denied" waits 60 s and starts over
  /// with a fresh key pair.
  /// </summary>
  async Task PairLoop()
    {
        var ecdh = NewEcdh(); byte[] myPub = ecdh.PublicKey.ToByteArray();
        string sysTag = NormCode(Cfg.SystemCode);
        var req = J.N("op", "pair-req", "iid", Cfg.InstallId, "name", Cfg.Name, "machine", Environment.MachineName,
                      "os", Environment.OSVersion.VersionString, "kind", "pc", "pub", Convert.ToBase64String(myPub),
                      "sys", sysTag);
        Log.W("unpaired: looking for a ValdeLio hub (LAN beacon / relay)" + (sysTag != null ? " of system " + ShowCode(Cfg.SystemCode) : "") + "...");
        while (!Ct.IsCancellationRequested && Cfg.Role == "unpaired")
        {
            Dictionary<string, object> resp = null; string via = null;
            string sysNow = NormCode(Cfg.SystemCode);     // it may be entered at install, after launch
            req["sys"] = sysNow;
            // 1) every hub this node has heard a beacon from
            foreach (var kv in _beaconHubs.ToList())
            {
                try
                {
                    // Uses the peer port when one is set, otherwise the main port, with a 3 s
                    // connect limit and a 5 s read limit.
                    using (var t = await Wire.Connect(kv.Value, Cfg.PeerPort > 0 ? Cfg.PeerPort : Cfg.Port, 3000).ConfigureAwait(false))
                    {
                        var s = t.GetStream();
                        await Wire.Write(s, J.Str(J.N("pair", req))).ConfigureAwait(false);
                        string raw = await Util.WithTimeout(Wire.Read(s), 5000, "pair").ConfigureAwait(false);
                        resp = J.D(J.Obj(raw), "pair"); via = "LAN " + kv.Value;
                        // an error from this hub: keep trying other hubs / the relay
                        if (resp != null && J.S(resp, "status", null) == "error") { resp = null; continue; }
                        break;
                    }
                }
                catch { }
            }
            // 2) through the relay, once a system code is known
            if (resp == null && Relay.Connected && sysNow != null)
            {
 // Cleared before sending so that a reply left from an earlier round cannot be taken as this
 // round's answer.
 PendingRelayPairReply = null;
                await Relay.SendRaw(J.N("op", "pair", "data", req, "sys", NormCode(Cfg.SystemCode))).ConfigureAwait(false);
                // Polls 20 times at 250 ms intervals, which gives the relay about 5 s to deliver
                // the hub's reply.
                for (int i = 0; i < 20 && PendingRelayPairReply == null; i++) await Task.Delay(250).ConfigureAwait(false);
                resp = PendingRelayPairReply; via = "relay";
            }
            // "need-code" means the relay was never tried because no system code is set yet.
            // "searching" means it was tried but no hub answered.
            if (resp == null) { _myPairStatus = (sysNow == null ? "need-code" : "searching"); await Task.Delay(5000).ConfigureAwait(false); continue; }

            _myPairVia = via; _myHubName = J.S(resp, "hubName", null);
            string status = J.S(resp, "status", null);
            string hubPub = J.S(resp, "hubPub", null);
            if (hubPub != null)
            {
                // The code is derived from both public keys, so hub and spoke show the same value.
                // The log entry and alert fire only when the code changes, not on every poll.
                string code = Crypto.PairCode(Convert.FromBase64String(hubPub), myPub);
                if (code != _myCode) { _myCode = code; Log.W("PAIRING CODE " + code + " (hub " + _myHubName + " via " + via + ") - approve on the hub"); Alert("warn", "Pairing code " + code, "Approve this device in ValdeLio on " + _myHubName + " - check the code matches.", null, false, false); }
            }
            _myPairStatus = status;

            if (status == "approved")
            {
                try
                {
                    // The shared secret opens the sealed box that holds the name, system code and
                    // relay settings. A missing hubPub or a box that fails to open throws, the
                    // status becomes "error", and the loop retries.
                    var shared = Shared(ecdh, Convert.FromBase64String(hubPub));
                    var box = J.D(resp, "box"); var sec = J.Obj(Crypto.Open(shared, box));
                    Cfg.Role = "spoke"; Cfg.Id = J.S(resp, "deviceId", null); Cfg.Name = J.S(sec, "name", null) ?? Cfg.Name;
                    Cfg.HubId = J.S(resp, "hubId", null); Cfg.HubName = _myHubName;
                    Cfg.HubKey = Convert.ToBase64String(shared);
                    Cfg.SystemCode = NormCode(J.S(sec, "sys", null)) ?? Cfg.SystemCode;
                    Cfg.RelayToken = J.S(sec, "relayToken", null); Cfg.RelayHost = J.S(sec, "relayHost", null) ?? Cfg.RelayHost;
                    Cfg.RelayPort = (int)J.L(sec, "relayPort", Cfg.RelayPort);
                    Cfg.HubAddrs = J.A(sec, "hubAddrs").Select(x => x.ToString()).ToList();
                    // The LAN address that answered the pairing goes first in the hub list unless
                    // the list already contains it.
                    if (via.StartsWith("LAN ")) { var ip = via.Substring(4); if (!Cfg.HubAddrs.Contains(ip)) Cfg.HubAddrs.Insert(0, ip); }
                    Cfg.Save(); RebuildPeers();
                    Relay.Reconnect();
                    Log.W("PAIRED with " + Cfg.HubName + " as " + Cfg.Id);
                    Alert("info", "Paired with " + Cfg.HubName, "This PC is now '" + Cfg.Id + "'.", null, false, false);
                    break;
                }
                catch (Exception e) { Log.W("pair finalize failed: " + e.Message); _myPairStatus = "error"; }
            }
            // A new key pair means the next pairing code will differ. Clearing _myCode makes sure
            // that code is announced again.
            if (status == "denied") { Log.W("pairing denied by hub; new attempt in 60 s with a new key"); await Task.Delay(60000).ConfigureAwait(false); ecdh = NewEcdh(); myPub = ecdh.PublicKey.ToByteArray(); req["pub"] = Convert.ToBase64String(myPub); _myCode = null; }
            await Task.Delay(5000).ConfigureAwait(false);
        }
    }
  /// <summary>
  /// Waits 1.5 s after start. Each round's failures are logged and the loop continues. Rounds
  /// repeat every 8 s while any peer is not green, otherwise every 15 s. Cancellation ends the
  /// delay early, its exception is swallowed, and the while check then exits.
  /// </summary>
  async Task ProbeLoop()
    {
        await Task.Delay(1500).ConfigureAwait(false);
        while (!Ct.IsCancellationRequested)
        {
            try {
                Addrs = AddrInfo.Scan(Cfg);
                // ToList takes a snapshot, so changes to Pcs during probing do not disturb the
                // enumeration.
                await Task.WhenAll(Pcs.ToList().Select(p => ProbePeer(p))).ConfigureAwait(false);
                await PathPolicies().ConfigureAwait(false);
                WriteRuntime();
            } catch (Exception e) { Log.W("probe loop: " + e.Message); }
            try { await Task.Delay(Pcs.Any(p => p.State() != "green") ? 8000 : 15000, Ct).ConfigureAwait(false); } catch { }
        }
    }
  /// <summary>
  /// A cable path counts as configured only if the peer has a cable address and either this PC has
  /// a cable IP or is the hub. Tailscale also requires it to be installed here, and the relay path
  /// requires a relay host.
  /// </summary>
  void MarkConfigured(Peer p)
    {
        p.Paths["cable"].Configured = p.Paths["cable"].Ips.Count > 0 && (!string.IsNullOrEmpty(Cfg.CableIp) || Cfg.IsHub);
        p.Paths["lan"].Configured = p.Paths["lan"].Ips.Count > 0;
        p.Paths["ts"].Configured = p.Paths["ts"].Ips.Count > 0 && TailscaleInstalled;
        p.Paths["bt"].Configured = false;            // bluetooth PAN: manual only
        p.Paths["relay"].Configured = !string.IsNullOrEmpty(Cfg.RelayHost);
        // hotspot = the emergency spare path: it activates ONLY when cable AND LAN are both down (see PathPolicies)
        p.Paths["hotspot"].Standby = !_hotspotActive;
    }
  /// <summary>
  /// A path kind with no usable address, or whose interface is missing on this PC, is marked failed
  /// with a reason and never probed. The surviving probes run in parallel. Afterwards each path
  /// records the moment it first went down, logs when it comes back, alerts on recovery only if a
  /// down alert was raised, and has its repair count reset.
  /// </summary>
  async Task ProbePeer(Peer p)
    {
        MarkConfigured(p);
        var tasks = new List<Task>();
        foreach (var kind in Peer.DirectKinds)
        {
            var ps = p.Paths[kind];
            if (ps.Ips.Count == 0) { ps.Ok = false; ps.Err = ps.Standby ? "standby - starts by itself if cable AND LAN both fail" : (kind == "bt" ? "not set up (pair the PCs over Bluetooth once)" : "no address known"); continue; }
            if (kind == "ts" && Addrs.Ts.Count == 0) { ps.Ok = false; ps.Err = (TailscaleInstalled ? "Tailscale down on this PC" : "Tailscale not installed here"); continue; }
            if (kind == "bt" && Addrs.Bt.Count == 0) { ps.Ok = false; ps.Err = "no Bluetooth PAN on this PC"; continue; }
            tasks.Add(ProbeOne(p, kind, ps));
        }
        var rl = p.Paths["relay"];
        if (Relay.Connected) tasks.Add(ProbeOne(p, "relay", rl)); else { rl.Ok = false; rl.Err = "this PC is not connected to the relay" + (Relay.LastError != null ? " (" + Relay.LastError + ")" : ""); }
        await Task.WhenAll(tasks).ConfigureAwait(false);
        foreach (var ps in p.Paths.Values)
        {
            if (ps.Ok)
            {
                if (ps.DownSince != DateTime.MinValue) { Log.W("path " + Peer.Label(ps.Kind) + " to " + p.Name + " is UP again (" + (ps.Ip ?? "relay") + ")"); if (ps.AlertedDown) Alert("info", p.Name + ": " + Peer.Label(ps.Kind) + " path restored", p.Up + " of " + p.ExpectedCount + " paths up.", p.Id, false, false); }
                ps.DownSince = DateTime.MinValue; ps.EverOk = true; ps.AlertedDown = false; ps.Repairs = 0;
            }
            else if (ps.Expected && ps.DownSince == DateTime.MinValue) { ps.DownSince = DateTime.Now; Log.W("path " + Peer.Label(ps.Kind) + " to " + p.Name + " DOWN: " + ps.Err); }
        }
        string oldBest = p.Best;
        // The traffic path is the first working kind in Peer.Order, or null when every path is
        // down.
        p.Best = Peer.Order.FirstOrDefault(k => p.Paths[k].Ok);
        if (p.Best != null) { p.LastOk = DateTime.Now; p.DownSince = DateTime.MinValue; }
        else if (p.DownSince == DateTime.MinValue) p.DownSince = DateTime.Now;
        if (oldBest != p.Best) Log.W("peer " + p.Name + ": traffic path " + (oldBest ?? "NONE") + " -> " + (p.Best ?? "NONE") + "   [" + p.PathLine() + "]");
        // On the hub, any reachable peer refreshes its device's LastSeen time.
        if (Cfg.IsHub && p.Best != null) { var dev = Cfg.Dev(p.Id); if (dev != null) dev.LastSeen = Util.NowMs; }
    }
  /// <summary>
  /// The relay is probed with one 8 s request. A direct path tries the last working address first
  /// and then the others, 2.5 s each, and stops at the first success, which becomes ps.Ip. Example:
  /// Ip B with Ips [A, B] tries B and then A. If every address fails, the error names only the last
  /// one tried.
  /// </summary>
  async Task ProbeOne(Peer p, string kind, PathSt ps)
    {
        var sw = Stopwatch.StartNew();
        if (kind == "relay")
        {
            try
            {
                var body = await Relay.Request(p, "ping", PingBody(p), 8000).ConfigureAwait(false);
                ps.Ok = true; ps.Rtt = sw.ElapsedMilliseconds; ps.LastOk = DateTime.Now; ps.Err = null;
                LearnFromPing(p, body);
            }
            catch (Exception e) { ps.Ok = false; ps.Err = e.GetBaseException().Message; }
            return;
        }
        var ips = new List<string>();
        if (ps.Ip != null) ips.Add(ps.Ip);
        ips.AddRange(ps.Ips.Where(x => x != ps.Ip));
        string lastErr = null;
        foreach (var ip in ips)
        {
            // Restarted for each address, so Rtt measures only the attempt that succeeded.
            sw.Restart();
            try {
                var body = await Direct(ip, p, "ping", PingBody(p), 2500).ConfigureAwait(false);
                ps.Ok = true; ps.Ip = ip; ps.Rtt = sw.ElapsedMilliseconds; ps.LastOk = DateTime.Now; ps.Err = null;
                LearnFromPing(p, body);
                return;
            } catch (Exception e) { lastErr = ip + ": " + e.GetBaseException().Message; }
        }
        ps.Ok = false; ps.Err = lastErr;
    }
  /// <summary>
  /// "badList" holds every check whose state is not "ok", including warnings. TickCount is cast to
  /// uint so uptime stays positive after the int counter goes negative at about 24.9 days. On the
  /// hub, hotspot credentials are sent only when a hotspot is configured and this PC can host one.
  /// </summary>
  public Dictionary<string, object> PingBody(Peer to = null)
    {
        int bad = Heal.Checks.Count(c => J.S(c, "state", null) == "bad");
        int warn = Heal.Checks.Count(c => J.S(c, "state", null) == "warn");
        var body = J.N("name", Cfg.Name, "version", Ver.Version, "addrs", Addrs.ToJ(),
                       "checksBad", bad, "checksWarn", warn,
                       "badList", Heal.Checks.Where(c => J.S(c, "state", null) != "ok").Select(c => J.S(c, "name", null) + ": " + J.S(c, "detail", null)).ToArray(),
                       "hw", Heal.Hw, "keeper", KeeperJ(), "relayUp", Relay != null && Relay.Connected, "hotspotActive", _hotspotActive,
                       "host", Environment.MachineName, "uptimeMin", (uint)Environment.TickCount / 60000);
        // Tells the receiver which paths to it work as seen from this side.
        if (to != null) body["paths"] = Peer.Order.ToDictionary(k => k, k => (object)to.Paths[k].Ok);   // which paths to the receiver are up, as seen from here
        if (Cfg.IsHub && Cfg.Hotspot != null && Heal.HotspotCapable)
            body["hotspot"] = J.N("ssid", Cfg.Hotspot.Ssid, "pass", Cfg.Hotspot.Pass);
        if (Cfg.IsHub)
            body["phoneHotspot"] = Cfg.PhoneHotspot == null ? false : J.N("ssid", Cfg.PhoneHotspot.Ssid, "pass", Cfg.PhoneHotspot.Pass);
        return body;
    }
  /// <summary>
  /// Stores the whole body as p.Remote, which Update later reads for the peer's version. Address
  /// lists for lan, ts, hotspot and bt replace the old ones on every ping. On the hub the changes
  /// go to the device record; on a spoke they go to the hub address list and hotspot settings.
  /// Config is saved only if something changed, and a failed save is logged rather than thrown.
  /// </summary>
  void LearnFromPing(Peer p, Dictionary<string, object> body)
    {
        if (body == null) return;
        p.Remote = body;
        var a = J.D(body, "addrs"); if (a == null) return;
        Func<string, List<string>> L = k => J.A(a, k).Select(x => x.ToString()).ToList();
        var lan = L("lan"); var ts = L("ts"); var cable = L("cable"); var hot = L("hotspot"); var bt = L("bt");
        p.Paths["lan"].SetIps(lan); p.Paths["ts"].SetIps(ts); p.Paths["hotspot"].SetIps(hot); p.Paths["bt"].SetIps(bt);
        bool changed = false;

        if (Cfg.IsHub)
        {
            var d = Cfg.Dev(p.Id);
            if (d != null)
            {
                // The device keeps all LAN addresses as one comma-joined string, but only the
                // first Tailscale and Bluetooth address.
                if (lan.Count > 0 && d.LanIp != string.Join(",", lan)) { d.LanIp = string.Join(",", lan); changed = true; }
                if (ts.Count > 0 && d.TsIp != ts[0]) { d.TsIp = ts[0]; changed = true; }
                if (bt.Count > 0 && d.BtIp != bt[0]) { d.BtIp = bt[0]; changed = true; }
                string mac = J.S(a, "lanMac", null);
                if (mac != null && d.Mac != mac) { d.Mac = mac; changed = true; }
                // A cable address is learned only while the device has none, so later pings never
                // replace it.
                if (cable.Count > 0 && string.IsNullOrEmpty(d.CableIp)) { d.CableIp = cable[0]; p.Paths["cable"].SetIps(cable); changed = true; }
            }
        }
        else if (Cfg.Role == "spoke")
        {
            var hosts = lan.Concat(ts).ToList();
            // The hub's cable address is adopted only if this PC has a cable interface of its own
            // and no cable peer is set yet.
            if (cable.Count > 0 && string.IsNullOrEmpty(Cfg.CablePeerIp) && Addrs.Cable.Count > 0) { Cfg.CablePeerIp = cable[0]; p.Paths["cable"].SetIps(cable); changed = true; }
            if (hosts.Count > 0 && !hosts.SequenceEqual(Cfg.HubAddrs)) { Cfg.HubAddrs = hosts; changed = true; } // only if we actually got one (so a blind ping can't wipe the list)
            // A missing key leaves the stored phone hotspot unchanged. A key whose value is not an
            // object clears it.
            if (body.ContainsKey("phoneHotspot"))
            {
                var ph = J.D(body, "phoneHotspot");
                if (ph == null && Cfg.PhoneHotspot != null) { Cfg.PhoneHotspot = null; changed = true; }
                else if (ph != null && (Cfg.PhoneHotspot == null || Cfg.PhoneHotspot.Ssid != J.S(ph, "ssid", null) || Cfg.PhoneHotspot.Pass != J.S(ph, "pass", null)))
                { Cfg.PhoneHotspot = new HotspotCfg { Ssid = J.S(ph, "ssid", null), Pass = J.S(ph, "pass", null) }; changed = true; Log.W("phone hotspot '" + J.S(ph, "ssid", null) + "' learned from the hub"); }
            }
            var hsc = J.D(body, "hotspot");
            if (hsc != null && (Cfg.Hotspot == null || Cfg.Hotspot.Ssid != J.S(hsc, "ssid", null) || Cfg.Hotspot.Pass != J.S(hsc, "pass", null)))
            { Cfg.Hotspot = new HotspotCfg { Ssid = J.S(hsc, "ssid", null), Pass = J.S(hsc, "pass", null) }; changed = true; }
        }
        if (changed) { try { Cfg.Save(); } catch (Exception e) { Log.W("save: " + e.Message); } }
    }
 }
}
