using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValdeLio {
public partial class Node {
    /// <summary>
    /// Each of the 8 random bytes picks one character from CodeChars by taking its value modulo the
    /// table length, so the code is always 8 characters long.
    /// </summary>
    public static string NewSystemCode() {
        var b = Crypto.Rand(8); var s = new StringBuilder();
        foreach (var x in b) s.Append(CodeChars[x % CodeChars.Length]);
        return s.ToString();
    }
    /// <summary>
    /// Strips every character that is not a letter or digit, so "abcd-efgh" and "ABCD EFGH" both
    /// become "ABCDEFGH". The result must then be exactly 8 characters from A–Z or 2–9, otherwise
    /// null is returned; null input becomes "" and so returns null too.
    /// </summary>
    public static string NormCode(string c) {
        var s = Regex.Replace(c ?? "", "[^A-Za-z0-9]", "").ToUpperInvariant();
        return Regex.IsMatch(s, "^[A-Z2-9]{8}$") ? s : null;
    }
    /// <summary>
    /// Normalizes first and splits the 8 characters 4+4, so "abcdefgh" shows as "ABCD-EFGH"; an
    /// invalid code yields null rather than throwing.
    /// </summary>
    public static string ShowCode(string c) { var n = NormCode(c); return n == null ? null : n.Substring(0,4)+"-"+n.Substring(4); }

    /// <summary>
    /// The ECDH object is P-256 with the Hash derivation set to SHA-256, so DeriveKeyMaterial
    /// returns a SHA-256 hash of the raw shared secret.
    /// </summary>
    static ECDiffieHellmanCng NewEcdh() { return new ECDiffieHellmanCng(256) { KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash, HashAlgorithm = CngAlgorithm.Sha256 }; }
    /// <summary>
    /// The peer key arrives in CNG EccPublicBlob format. The hashed secret is stretched through
    /// Hkdf with a fixed label to 32 bytes, and both ends must use the same label and length to
    /// arrive at the same key. ApprovePair stores this key as the device key.
    /// </summary>
    static byte[] Shared(ECDiffieHellmanCng mine, byte[] otherPub) {
        var k = mine.DeriveKeyMaterial(ECDiffieHellmanCngPublicKey.FromByteArray(otherPub, CngKeyBlobFormat.EccPublicBlob));
        return Crypto.Hkdf(k, "valdelio-pair-v1", 32);
    }
    /// <summary>
    /// Runs for each incoming machine report on a hub whose policy has autoClean on. A leftover
    /// must be seen in consecutive reports for 10 minutes and still classify as optional before it
    /// is stopped. Each machine|fid key is stopped at most once while it stays in the reports.
    /// </summary>
    void AutoCleanCheck(Dictionary<string,object> rep) {
        try {
            if (!Cfg.IsHub || !J.B(Policy, "autoClean", false)) return;
            var mid = J.S(rep, "id", null);
            if (mid == null) return;
            var live = new HashSet<string>();
            foreach (var f in J.A(rep, "findings").OfType<Dictionary<string, object>>().Where(f => J.S(f, "kind", null) == "leftover")) {
                var key = mid + "|" + J.S(f, "fid", null);
                live.Add(key);
                // GetOrAdd keeps the first sighting time. A leftover first seen, then reported
                // again 9 minutes later, is still skipped; at 10 minutes it goes on to
                // classification.
                var first = _acSeen.GetOrAdd(key, DateTime.Now);
                if ((DateTime.Now - first).TotalMinutes < 10 || _acDone.ContainsKey(key)) continue;
                // Builds a process-like row marked parentGone and session 1 so Classify judges it
                // the same way as a Watch row. Only the "optional" verdict goes on.
                var r = J.N("pid", f["pid"], "exe", J.S(f, "exe", null), "path", J.S(f, "path", null),
                    "title", J.S(f, "title", null), "key", J.S(f, "key", null), "parentGone", true, "sess", 1);
                if (Classify(r, f)[0] != "optional") continue;
                // Marked done before the stop task starts, so the next report cannot queue a
                // second stop for the same leftover while the first is still in flight.
                _acDone[key] = true;
                var body = J.N("action", "stop-process", "pid", J.L(f, "pid", 0), "name", Bare(J.S(f, "exe", null)), "startMs", J.L(f, "startMs", 0), "confirm", true, "who", "auto-clean");
                var name = J.S(rep, "name", null) ?? mid; var title = J.S(f, "title", null);
                // The stop runs in the background, so handling the report does not wait up to 30
                // seconds for a peer reply.
                Task.Run(async () => {
                    Dictionary<string, object> rr;
                    try {
                        // The hub's own machine is handled in process. Other machines go to their
                        // peer as a watch-action, and a machine with no peer entry yields "not
                        // linked".
                        if (mid == Cfg.Id) rr = WatchActionLocal(body, "auto-clean");
                        else { Peer p; rr = Peers.TryGetValue(mid, out p) ? await Send(p, "watch-action", body, 30000).ConfigureAwait(false) : J.N("error", "not linked"); }
                    } catch (Exception e) { rr = J.N("error", e.GetBaseException().Message); }
                    Log.W("AUTO-CLEAN " + name + ": " + title + " -> " + (J.S(rr, "msg", null) ?? J.S(rr, "error", null)));
                    // The alert is raised only when the result says ok; failures reach the log
                    // alone.
                    if (J.B(rr, "ok", false)) Alert("info", "WATCH: auto-clean on " + name, "Stopped the leftover " + title + " (" + J.S(f, "reason", null) + "). Mark it Important in Everything running if you need it.", mid, false, false);
                });
            }
            // Forgets keys for this machine that were absent from this report. A leftover that
            // vanishes and later returns therefore starts its 10-minute clock again and can be
            // stopped again.
            foreach (var k in _acSeen.Keys.Where(k => k.StartsWith(mid + "|") && !live.Contains(k)).ToList()) { DateTime v; _acSeen.TryRemove(k, out v); bool z; _acDone.TryRemove(k, out z); }
        } catch (Exception e) { Log.W("auto-clean: " + e.Message); }
    }

    // OPTIMIZE: stops what Watch marks Optional (the deep level also Important), never essential.
    // Runs on the hub; progress is read back through OptimizeStatus.
    public async Task<Dictionary<string,object>> OptimizeOp(Dictionary<string,object> b, string who) {
        if (!Cfg.IsHub) return J.N("error", "only the main computer runs Optimize");
        // An empty or missing machine means the hub itself.
        var mid = string.IsNullOrEmpty(J.S(b, "machine", null)) ? Cfg.Id : J.S(b, "machine", null);
        var deep = J.S(b, "level", null) == "deep";
        // Returns the running job's id, so a caller can poll it instead of starting a second run.
        var running = _optJobs.Values.FirstOrDefault(j => j.Machine == mid && j.State == "running");
        if (running != null) return J.N("ok", true, "id", running.Id, "msg", "Optimize is already running on " + running.Name);
        Tuple<DateTime,Dictionary<string,object>> _c; _fullRep.TryRemove(mid, out _c); // fresh census now
        var rep = await FullReport(mid).ConfigureAwait(false);
        if (J.S(rep, "error", null) != null) return rep;
        var rows = ClassRows(mid, rep);
        // Normal level takes only optional rows, deep also takes important ones. Anything else,
        // such as essential, is never picked.
        var pick = rows.Where(r => J.S(r, "cls", null) == "optional" || (deep && J.S(r, "cls", null) == "important")).ToList();
        // Skip any process whose parent is already picked.
        var set = new HashSet<long>(pick.Select(r => J.L(r, "pid", 0)));
        // Maps each pid to its parent pid from the full process list, so children of picked
        // processes can be recognized.
        var byPid = J.A(rep, "procs").OfType<Dictionary<string,object>>().ToDictionary(r => J.L(r,"pid",0), r => J.L(r,"ppid",0));
        // If pids 100 and 200 are both picked and 200's parent is 100, only 100 stays. The rest
        // are ordered largest memory first and capped at 60.
        pick = pick.Where(r => { long pp; return !(byPid.TryGetValue(J.L(r,"pid",0), out pp) && set.Contains(pp)); }).OrderByDescending(r => J.L(r,"mem",0)).Take(60).ToList();
        var planMem = pick.Sum(r => J.L(r, "mem", 0));
        // Without confirm, or with dry set, only the plan is returned and nothing is stopped. A
        // caller previews first, then repeats the request with confirm true.
        if (!J.B(b, "confirm", false) || J.B(b, "dry", false))
            return J.N("ok", true, "dry", true, "name", MachineName(mid), "level", deep ? "deep" : "normal", "count", pick.Count, "mem", planMem,
                "procs", pick.Select(r => J.N("title", J.S(r,"title",null),"exe", J.S(r,"exe",null),"mem", J.L(r,"mem",0),"cpu", r["cpu"],"why", J.S(r,"why",null),"cls", J.S(r,"cls",null))).ToArray());
        if (pick.Count == 0) return J.N("ok", true, "msg", "Nothing to stop on " + MachineName(mid) + " - everything left is " + (deep ? "essential." : "essential or important."));
        Dictionary<string,object> snap; _snaps.TryGetValue(mid, out snap);
        // The job id is the first 10 hex characters of a GUID. Before comes from the last stored
        // snapshot's ram.used, or 0 when there is none; 0 later suppresses the freed figure.
        var job = new OptJob { Id = Guid.NewGuid().ToString("N").Substring(0,10), Machine = mid, Name = MachineName(mid), Who = who,
            Level = deep ? "deep" : "normal", Total = pick.Count, PlanMem = planMem, Before = snap != null && J.D(snap, "ram") != null ? J.L(J.D(snap, "ram"), "used", 0) : 0 };
        // Checked again with the job stored under one lock, so two requests that both passed the
        // check above while the report was fetched do not start two jobs.
        lock (_optJobs) {
            running = _optJobs.Values.FirstOrDefault(j => j.Machine == mid && j.State == "running");
            if (running != null) return J.N("ok", true, "id", running.Id, "msg", "Optimize is already running on " + running.Name);
            _optJobs[job.Id] = job;
        }
        // Jobs whose At is more than 6 hours old are pruned here, so finished runs stay pollable
        // only for a while.
        foreach (var old in _optJobs.Values.Where(j => (DateTime.Now - j.At).TotalHours > 6).ToList()) { OptJob _oj; _optJobs.TryRemove(old.Id, out _oj); }
        Log.W("OPTIMIZE " + job.Name + " (" + job.Level + ") by " + who + ": " + pick.Count + " programs, " + Gb(planMem));
        // Started without awaiting; the caller tracks progress by passing the returned id to
        // OptimizeStatus.
        Task.Run(() => OptimizeRun(job, pick));
        return J.N("ok", true, "id", job.Id, "count", pick.Count, "msg", "Optimizing " + job.Name + ": stopping " + pick.Count + " programs one at a time.");
    }

    async Task OptimizeRun(OptJob job, List<Dictionary<string,object>> pick) {
        // Stop each one through the same action Watch uses (name + start time sent along with the pid).
        Peer peer = null; var self = job.Machine == Cfg.Id; if (!self) Peers.TryGetValue(job.Machine, out peer);
        foreach (var r in pick) {
            job.Now = J.S(r, "title", null);
            var body = J.N("action", "stop-process", "pid", J.L(r,"pid",0), "name", J.S(r,"name",null), "startMs", J.L(r,"startMs",0), "confirm", true, "who", job.Who + " (optimize)");
            Dictionary<string,object> res;
            try {
                if (self) res = WatchActionLocal(body, job.Who);
                else res = peer == null ? J.N("error", "machine not linked") : await Send(peer, "watch-action", body, 30000).ConfigureAwait(false);
            } catch (Exception e) { res = J.N("error", e.GetBaseException().Message); }
            // Done counts every attempt, so Stopped plus Failed always equals Done.
            job.Done++;
            if (J.B(res, "ok", false)) job.Stopped++; else job.Failed++;
            // Locked because OptimizeStatus copies Lines from another thread while this loop
            // appends.
            lock (job.Lines) job.Lines.Add((J.B(res,"ok",false) ? "stopped " : "skipped ") + J.S(r,"title",null) + " (" + Gb(J.L(r,"mem",0)) + ")" + (J.B(res,"ok",false) ? "" : " - " + J.S(res,"error",null)));
            // Paces stops 700 ms apart, so 60 programs take at least 42 seconds plus reply time.
            await Task.Delay(700).ConfigureAwait(false);
        }
        // One fresh census so the result carries the real RAM saving, not a guess.
        job.Now = "measuring";
        // Waits 4 seconds before measuring, letting memory from the stopped processes be released.
        await Task.Delay(4000).ConfigureAwait(false);
        // Any failure while measuring is swallowed: After keeps its value, and the job still
        // reaches "done" with its alert.
        try {
            Dictionary<string,object> snap;
            if (self) snap = WinCollector.Take(Cfg.Id, Cfg.Name);
            else snap = await Send(peer, "watch", J.N(), 20000).ConfigureAwait(false);
            if (snap != null && snap.ContainsKey("ram")) {
                job.After = J.L(J.D(snap, "ram"), "used", 0);
                // The fresh snapshot is stored, so other views see it. A remote snapshot is first
                // labelled with the peer's id and name.
                if (self) { _localSnap = snap; Store(snap); }
                else { snap["id"] = peer.Id; snap["name"] = peer.Name; Store(snap); }
            }
        } catch {}
        _fullRep.TryRemove(job.Machine, out _); // next Watch view shows the new state
        job.State = "done"; job.Now = null;
        // With Before 8 GB and After 6.5 GB, freed is 1.5 GB. If After is higher than Before,
        // freed is not positive and the message leaves the RAM figure out.
        var freed = (job.After >= 0 && job.Before > 0) ? job.Before - job.After : 0L;
        var msg = "Stopped " + job.Stopped + " of " + job.Total + " programs" + (job.Failed > 0 ? " (" + job.Failed + " skipped)" : "")
            + (freed > 0 ? ", RAM in use went down by " + Gb(freed) : "") + ". By " + job.Who + ".";
        Alert("info", "WATCH: Optimize " + job.Name + " done", msg, job.Machine, false, false);
        Log.W("OPTIMIZE " + job.Name + " done: " + msg);
    }

    public Dictionary<string,object> OptimizeStatus(string id) {
        OptJob j;
        if (id == null || !_optJobs.TryGetValue(id, out j)) return J.N("error", "no such Optimize run");
        // Null when unmeasured (negative After) or when Before is unknown (0). Unlike the final
        // message, a negative difference is reported as is.
        long? freed = j.After >= 0 && j.Before > 0 ? j.Before - j.After : null;
        // Copied under the same lock OptimizeRun appends with, so the array is a consistent
        // snapshot.
        string[] lines; lock (j.Lines) lines = j.Lines.ToArray();
        return J.N("ok", true, "id", j.Id, "name", j.Name, "state", j.State, "total", j.Total, "done", j.Done,
            "stopped", j.Stopped, "failed", j.Failed, "now", j.Now, "planMem", j.PlanMem,
            "before", j.Before, "after", j.After >= 0 ? j.After : null, "freed", freed,
            "lines", lines.Cast<object>().ToArray());
    }

    /// <summary>
    /// A device calls this repeatedly with the same iid and public key. The first call creates a
    /// pending request, later calls report its status, and once approved the reply carries the
    /// sealed configuration box.
    /// </summary>
    public Dictionary<string,object> HandlePair(Dictionary<string,object> req, string via) {
        if (!Cfg.IsHub) return J.N("status", "error", "error", "not a hub");
        // Requests older than 30 minutes are dropped on every call, including denied ones, so
        // their iids can start over.
        foreach (var k in _pending.Where(kv => (DateTime.Now - kv.Value.Created).TotalMinutes > 30).Select(kv => kv.Key).ToList()) { PendingPair _pp; _pending.TryRemove(k, out _pp); }
        var iid = J.S(req, "iid", null); var pub = J.S(req, "pub", null); var sys = NormCode(J.S(req, "sys", null));
        // A system-code mismatch is rejected only when both the request and the hub have a valid
        // code; if either is missing, the check is skipped.
        if (sys != null && NormCode(Cfg.SystemCode) != null && sys != NormCode(Cfg.SystemCode)) return J.N("status", "error", "error", "different ValdeLio system");
        if (string.IsNullOrEmpty(iid) || string.IsNullOrEmpty(pub)) return J.N("status", "error", "error", "bad request");
        byte[] devPub;
        try { devPub = Convert.FromBase64String(pub); } catch { return J.N("status", "error", "error", "bad key"); }
        PendingPair p;
        // A known iid presenting a different public key gets a fresh request, with a new hub key,
        // code and status, replacing the old one.
        if (!_pending.TryGetValue(iid, out p) || !p.DevPub.SequenceEqual(devPub)) {
            // Once more than 20 requests are pending, new ones are refused, while existing ones
            // are still answered.
            if (_pending.Count > 20) return J.N("status", "error", "error", "too many pending requests");
            var ecdh = NewEcdh();
            p = new PendingPair { Iid = iid, Name = Clean(J.S(req, "name", null) ?? J.S(req, "machine", null) ?? "device"), Machine = Clean(J.S(req, "machine", null)),
                Os = Clean(J.S(req, "os", null)), Kind = Clean(J.S(req, "kind", null) ?? "pc"), Via = via, DevPub = devPub, Ecdh = ecdh, HubPub = ecdh.PublicKey.ToByteArray() };
            // The code is computed from both public keys. The device can compute the same code
            // from hubPub, and a person compares the two before approving.
            p.Code = Crypto.PairCode(p.HubPub, p.DevPub);
            _pending[iid] = p;
            Log.W("PAIR request from '" + p.Name + "' (" + p.Machine + ") via " + via + " code " + p.Code);
            Alert("warn", "Pairing request: " + p.Name, "Code " + p.Code + " - approve in ValdeLio on " + Cfg.Name + " only if the device shows the same code.", null, false, false);
        }
        // hubPub goes out on every reply, so the device can derive both the shared key and the
        // code.
        var res = J.N("status", p.Status, "hubId", Cfg.Id, "hubName", Cfg.Name, "hubPub", Convert.ToBase64String(p.HubPub));
        if (p.Status == "approved") {
            var dev = Cfg.Dev(p.DeviceId);
            // An approved request whose device record has since been removed is reported as
            // denied.
            if (dev == null) { res["status"] = "denied"; return res; }
            var payload = J.Str(J.N("sys", NormCode(Cfg.SystemCode), "relayToken", dev.RelayToken, "relayHost", Cfg.RelayHost, "relayPort", Cfg.RelayPort,
                "hubAddrs", Addrs.Lan.Concat(Addrs.Ts).ToArray(), "name", dev.Name));
            res["deviceId"] = dev.Id;
            // Sealed with the ECDH-derived device key and both ids, so only the device holding its
            // private key can read the relay token and addresses.
            res["box"] = Crypto.Seal(Convert.FromBase64String(dev.Key), Cfg.Id, dev.Id, payload);
        }
        return res;
    }

    static string Clean(string s) {
        if (s == null) return null;
        // Removes everything except word characters, whitespace, dot, dash and parentheses, then
        // trims and cuts to 40 characters: "My PC <x>" becomes "My PC x". Null passes through as
        // null.
        var t = Regex.Replace(s, @"[^\w\s\.\-\(\)]", "").Trim();
        return t.Substring(0, Math.Min(40, t.Length));
    }

    public object PairingJ() {
        if (Cfg.IsHub)
            return _pending.Values.OrderBy(p => p.Created).Select(p => J.N("iid", p.Iid, "name", p.Name, "machine", p.Machine, "os", p.Os, "kind", p.Kind,
                "via", p.Via, "code", p.Code, "status", p.Status, "ageSec", (int)(DateTime.Now - p.Created).TotalSeconds)).ToArray();
        // A device not yet paired reports its own side of pairing: the code, hub name, status and
        // route. Any other role gets null.
        if (Cfg.Role == "unpaired") return J.N("code", _myCode, "hubName", _myHubName, "status", _myPairStatus, "via", _myPairVia);
        return null;
    }

    public Dictionary<string,object> ApprovePair(string iid, string name) {
        PendingPair p;
        if (!_pending.TryGetValue(iid ?? "", out p)) return J.N("ok", false, "error", "no such request (expired?)");
        // A repeated approval returns the same device id without creating a second record.
        if (p.Status == "approved") return J.N("ok", true, "deviceId", p.DeviceId);
        // Uses the hub's ECDH key kept in the request, which gives the same key the device derives
        // from hubPub.
        var key = Shared(p.Ecdh, p.DevPub);
        var nm = Clean(string.IsNullOrWhiteSpace(name) ? p.Name : name);
        var dev = new DeviceRec { Id = NewDeviceId(nm), Name = nm, Kind = p.Kind ?? "pc", Key = Convert.ToBase64String(key), RelayToken = Crypto.Token(32),
            InstallId = p.Iid, Added = Util.Iso(DateTime.Now), FirstContact = Util.Iso(DateTime.Now) };
        Cfg.Devices.Add(dev);
        Cfg.Save();
        RebuildPeers();
        Relay.PushDevices();
        // Status changes only after the record is saved and peers rebuilt, so the next poll in
        // HandlePair finds the device and can seal the box.
        p.Status = "approved"; p.DeviceId = dev.Id;
        Log.W("PAIR approved: " + dev.Name + " -> " + dev.Id);
        Alert("info", "Paired: " + dev.Name, "Device id " + dev.Id, dev.Id, false, false);
        var did = dev.Id;
        // The link test runs 75 seconds later in the background; its errors are only logged.
        Task.Run(async () => {
            await Task.Delay(75000).ConfigureAwait(false);
            try { await LinkTest(did).ConfigureAwait(false); } catch (Exception e) { Log.W("auto link test: " + e.Message); }
        });
        return J.N("ok", true, "deviceId", dev.Id);
    }

    public Dictionary<string,object> DenyPair(string iid) {
        PendingPair p;
        if (!_pending.TryGetValue(iid ?? "", out p)) return J.N("ok", false, "error", "no such request");
        // The request stays pending as "denied" until the 30-minute expiry, so the polling device
        // sees the refusal.
        p.Status = "denied";
        Log.W("PAIR denied: " + p.Name);
        return J.N("ok", true);
    }

    string NewDeviceId(string name) {
        // "My PC!" becomes "my-pc". A name with no letters or digits becomes "dev".
        var stem = Regex.Replace((name ?? "dev").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (stem == "") stem = "dev";
        var id = stem; var n = 2;
        while (Cfg.Dev(id) != null || id == Cfg.Id) id = stem + "-" + (n++);
        return id;
    }

    public Dictionary<string,object> Enroll(Dictionary<string,object> b) {
        if (!Cfg.IsHub) return J.N("ok", false, "error", "only the hub can enroll devices");
        var nm = Clean(J.S(b, "name", null));
        if (string.IsNullOrEmpty(nm)) return J.N("ok", false, "error", "name required");
        // Matches a non-revoked device by name, ignoring case.
        var dev = Cfg.Devices.FirstOrDefault(x => !x.Revoked && string.Equals(x.Name, nm, StringComparison.OrdinalIgnoreCase));
        // A new record is made when none matches, or when fresh is set; in that case the old one
        // is revoked, so its key and token stop counting as a live device.
        if (dev == null || J.B(b, "fresh", false)) {
            if (dev != null) dev.Revoked = true;
            var id = J.S(b, "id", null); var key = J.S(b, "key", null); var tok = J.S(b, "relayToken", null);
            // A supplied id is kept only when no device has it. A supplied key is kept only when
            // it decodes to 32 bytes; otherwise a random 32-byte key is generated.
            dev = new DeviceRec { Id = id != null && Cfg.Dev(id) == null ? id : NewDeviceId(nm), Name = nm, Kind = J.S(b, "kind", "pc"),
                Key = key != null && Convert.FromBase64String(key).Length == 32 ? key : Convert.ToBase64String(Crypto.Rand(32)),
                RelayToken = tok ?? Crypto.Token(32), Added = Util.Iso(DateTime.Now) };
            Cfg.Devices.Add(dev);
        } else if (dev.InstallId != null && !J.B(b, "rebind", false))
            return J.N("ok", false, "error", "device '" + nm + "' is already linked; pass fresh=true to re-key it (old key revoked)");
        // Clearing InstallId unbinds the record from any pairing request, so a later Enroll by the
        // same name needs no rebind.
        dev.InstallId = null;
        dev.CableIp = J.S(b, "cableIp", null) ?? dev.CableIp;
        dev.CableMac = J.S(b, "cableMac", null) ?? dev.CableMac;
        foreach (var m in J.A(b, "maps").OfType<Dictionary<string,object>>()) {
            var letter = J.S(m, "letter", null);
            // Each drive letter keeps only the newest mapping; an earlier mapping with that letter
            // is replaced.
            Cfg.Mappings.RemoveAll(x => x.Letter == letter);
            Cfg.Mappings.Add(new MapRec { Letter = letter, Device = dev.Id, Share = J.S(m, "share", "LINK"), User = J.S(m, "user", null) });
        }
        Cfg.Save();
        RebuildPeers();
        Relay.PushDevices();
        Log.W("ENROLL: created enrollment for " + dev.Name + " (" + dev.Id + ")");
        // Mappings the other device should create, all pointing back at this hub.
        var peerMaps = J.A(b, "peerMaps").OfType<Dictionary<string,object>>()
            .Select(m => J.N("letter", J.S(m, "letter", null), "device", Cfg.Id, "share", J.S(m, "share", "LINK"), "user", J.S(m, "user", null))).ToArray();
        return J.N("ok", true, "enrollment", J.N("v", 1, "deviceId", dev.Id, "name", dev.Name, "kind", dev.Kind, "key", dev.Key, "relayToken", dev.RelayToken,
            "hubId", Cfg.Id, "hubName", Cfg.Name, "hubAddrs", Addrs.Lan.Concat(Addrs.Ts).ToArray(), "relayHost", Cfg.RelayHost, "relayPort", Cfg.RelayPort,
            "lanSubnet", Cfg.LanSubnet, "cableIp", dev.CableIp, "cableMac", dev.CableMac, "cablePeerIp", Cfg.CableIp, "cablePrefix", Cfg.CablePrefix,
            "maps", peerMaps, "created", Util.Iso(DateTime.Now)));
    }

    public Dictionary<string,object> Revoke(string id) {
        var dev = Cfg.Dev(id ?? "");
        if (dev == null) return J.N("ok", false, "error", "no such device");
        dev.Revoked = true;
        // The stored key is replaced with random bytes, so the old key no longer matches. The
        // record stays, flagged Revoked.
        dev.Key = Convert.ToBase64String(Crypto.Rand(32));
        dev.RelayToken = null;
        // Compares against the id passed in, so mappings pointing to this device are dropped along
        // with its relay token.
        Cfg.Mappings.RemoveAll(m => m.Device == id);
        Cfg.Save();
        RebuildPeers();
        Relay.PushDevices();
        Log.W("REVOKED device " + dev.Name + " (" + dev.Id + ")");
        Alert("warn", "Revoked " + dev.Name, "Its key no longer works anywhere (direct or relay).", dev.Id, false, false);
        return J.N("ok", true);
    }
}
}
