/*
 * Carries out the owner's police actions on this machine: stopping processes, switching startup
 * entries off and back on, and relaunching stopped programs in the right session. It also builds
 * the report the police panel reads, and the input-channel key and firewall rule. PoliceLocal
 * dispatches on the request's act field and looks processes up in the latest WinCollector rows. It
 * records each outcome through PLog, storing undo data that the undo action later replays.
 * DisableEntry keeps everything needed to reverse a change in _pDisabled, and EnableEntry consumes
 * and removes it. The shared police state is changed under the _pk lock and marked dirty, mostly
 * followed by PSave(true).
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValdeLio
{
    public partial class Node
    {
        // switch one startup entry off BUT HIDE IT SOMEWHERE REVERSIBLE
        private Dictionary<string, object> DisableEntry(Dictionary<string, object> e)
        {
            try
            {
                string id = J.S(e, "id"), kind = J.S(e, "kind");
                // The undo record starts as a copy of the whole entry, so kind, where, name and id
                // are already there for EnableEntry; each case below adds only the data specific
                // to its kind.
                var undo = new Dictionary<string, object>(e);      // keep how to put it back
                undo["disabledAt"] = Util.Iso(DateTime.Now);

                switch (kind)
                {
                    case "run":                                    // Run-key value -> delete it
                        using (RegistryKey hive = OpenHive(J.S(e, "where"), out string subk))
                        using (RegistryKey k = hive != null ? hive.OpenSubKey(subk, true) : null)
                        {
                            if (k == null) return J.N("error", "key not found");
                            // The (default) label stands for the key's unnamed value, which the
                            // registry API addresses with an empty name.
                            string nm = J.S(e, "name") == "(default)" ? "" : J.S(e, "name");
                            // DoNotExpandEnvironmentNames keeps %VAR% text literal, so the saved
                            // string is exactly what was stored rather than the expanded path.
                            object v = k.GetValue(nm, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                            // A missing value counts as success but returns before the record
                            // step, so nothing goes into _pDisabled and there is nothing to
                            // re-enable later.
                            if (v == null) return J.N("ok", true, "msg", "already gone");
                            undo["value"] = Convert.ToString(v);
                            undo["vkind"] = k.GetValueKind(nm).ToString();  // so it re-enables as the SAME kind (a REG_EXPAND_SZ path must stay expandable)
                            k.DeleteValue(nm, false);
                        }
                        break;

                    case "folder":                                 // Startup-folder file -> move it away
                        string src = Path.Combine(J.S(e, "where"), J.S(e, "name"));
                        if (!File.Exists(src)) return J.N("ok", true, "msg", "already gone");
                        // Each entry gets its own holder folder named from the first 16 hex
                        // characters of the SHA-256 of its id. Same-named files from different
                        // startup folders therefore never share a folder, and one id always maps
                        // to the same folder.
                        string holder = Path.Combine(DisabledDir, Crypto.Sha256Hex(id).Substring(0, 16));
                        Directory.CreateDirectory(holder);
                        string dest = Path.Combine(holder, J.S(e, "name"));
                        // File.Move throws when the target exists, so a copy left from an earlier
                        // disable of the same entry is deleted first.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(src, dest);
                        undo["movedTo"] = dest;
                        break;

                    case "task":                                   // scheduled task -> /DISABLE it
                        // Quotes are stripped from the task name so it cannot end the quoted /TN
                        // argument early; success is judged only by SUCCESS appearing in the
                        // schtasks output.
                        string r = Run("schtasks.exe", "/Change /TN \"" + (J.S(e, "name") ?? "").Replace("\"", "") + "\" /DISABLE");
                        if (r.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) < 0) return J.N("error", r.Trim());
                        break;

                    default: return J.N("error", "unknown entry kind");
                }

                // The undo record is stored only after the change worked. The entry also goes into
                // _pStartup so it counts as known, and PSave(true) writes it at once.
                lock (_pk) { _pDisabled[id] = undo; _pStartup[id] = e; _pDirty = true; PSave(true); }
                return J.N("ok", true,
                    "msg", "disabled " + J.S(e, "kindName") + " " + J.S(e, "name") + " (undo: ENABLE in the POLICE log)");
            }
            catch (Exception ex) { return J.N("error", ex.GetBaseException().Message); }
        }

        // put an entry back the way it was
        private Dictionary<string, object> EnableEntry(string id)
        {
            // Only entries that DisableEntry recorded can be restored; a null id is looked up as
            // the empty string and finds nothing.
            Dictionary<string, object> u; lock (_pk) { _pDisabled.TryGetValue(id ?? "", out u); }
            if (u == null) return J.N("error", "ValdeLio did not disable that entry (or it was already re-enabled)");
            try
            {
                string kind = J.S(u, "kind");
                switch (kind)
                {
                    case "run":
                        string subk;
                        // CreateSubKey opens the key, or recreates it if it vanished while the
                        // entry was disabled.
                        using (RegistryKey hive = OpenHive(J.S(u, "where"), out subk))
                        using (RegistryKey k = hive != null ? hive.CreateSubKey(subk) : null)
                        {
                            string nm = J.S(u, "name") == "(default)" ? "" : J.S(u, "name");
                            // Only ExpandString is restored as that kind; every other saved kind
                            // is written back as a plain String value.
                            k.SetValue(nm, J.S(u, "value") ?? "",
                                J.S(u, "vkind") == "ExpandString" ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                        }
                        break;
                    case "folder":
                        string dest = Path.Combine(J.S(u, "where"), J.S(u, "name"));
                        // The file is moved back only when nothing with that name already sits in
                        // the startup folder; otherwise it stays in the holder folder, while the
                        // record is still removed below.
                        if (!File.Exists(dest)) File.Move(J.S(u, "movedTo"), dest);
                        break;
                    case "task":
                        string r = Run("schtasks.exe", "/Change /TN \"" + (J.S(u, "name") ?? "").Replace("\"", "") + "\" /ENABLE");
                        if (r.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) < 0) return J.N("error", r.Trim());
                        break;
                }
                // Removing the record means a second ENABLE for the same id gets the not-disabled
                // error.
                lock (_pk) { _pDisabled.Remove(id); _pDirty = true; PSave(true); }
                return J.N("ok", true, "msg", "re-enabled " + J.S(u, "kindName") + " " + J.S(u, "name"));
            }
            catch (Exception e) { return J.N("error", e.GetBaseException().Message); }
        }

        // ---- launch as the signed-in USER (SYSTEM is session 0 - invisible) ----
        // run path+cmdline in a given session (0 = SYSTEM session, else the user's
        // interactive session). Returns the new PID.
        public static int LaunchAs(int sess, string path, string cmdline, bool hidden)
        {
            // The program always comes from path; cmdline only supplies the arguments.
            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(cmdline)) cmdline = "\"" + path + "\"";
            // The regex takes the first token (a quoted string or a run of non-spaces) and keeps
            // the rest, e.g. "C:\A B\x.exe" -q -n gives args -q -n. An empty cmdline became the
            // quoted path above, which leaves args empty.
            var m = Regex.Match(cmdline, "^(\"[^\"]*\"|\\S+)\\s*(.*)$");
            string args = m.Success ? m.Groups[2].Value : "";

            // Session 0 means this process's own session, so a plain Process.Start is enough and
            // the child inherits this process's identity.
            if (sess == 0)
            {
                var psi = new ProcessStartInfo(path, args);
                psi.UseShellExecute = false; psi.WorkingDirectory = dir; psi.CreateNoWindow = hidden;
                using (var p = Process.Start(psi)) return p.Id;
            }

            // CreateProcessAsUser hands the command line to the child unchanged, so it is rebuilt
            // with the quoted real path as its first token.
            cmdline = "\"" + path + "\"" + (args.Length > 0 ? " " + args : "");
            IntPtr utoken;
            // If the requested session yields no user token, the active console session is tried
            // before giving up.
            if (!WTSQueryUserToken(sess, out utoken) && !WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out utoken))
                throw new Exception("nobody is signed in to start it for (error " + Marshal.GetLastWin32Error() + ")");
            IntPtr env = IntPtr.Zero;
            try
            {
                // The user's environment block is built from the token so the child sees that
                // user's variables; it is Unicode, hence CREATE_UNICODE_ENVIRONMENT in the flags
                // below.
                CreateEnvironmentBlock(out env, utoken, false);
                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // winsta0\default is the interactive desktop, so windows appear for the signed-in
                // user.
                si.lpDesktop = "winsta0\\default";
                // When hidden, STARTF_USESHOWWINDOW makes wShowWindow 0 (hide) take effect;
                // otherwise the flag is off and the program picks its own window state.
                si.dwFlags = hidden ? 1 : 0;                // STARTF_USESHOWWINDOW
                si.wShowWindow = 0;
                PROCESS_INFORMATION pi;
                // 0x08000000 is CREATE_NO_WINDOW, added only for hidden launches so console
                // programs get no console window.
                int flags = 0x00000400 /*CREATE_UNICODE_ENVIRONMENT*/ | (hidden ? 0x08000000 : 0);
                // The StringBuilder gives the API a writable buffer, sized to the 32768-character
                // command-line limit.
                if (!CreateProcessAsUser(utoken, path, new StringBuilder(cmdline, 32768),
                        IntPtr.Zero, IntPtr.Zero, false, flags, env, dir, ref si, out pi))
                    throw new Exception("could not start it (error " + Marshal.GetLastWin32Error() + ")");
                // Only the PID is returned, so both handles are closed at once; closing them does
                // not end the process.
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
                return pi.dwProcessId;
            }
            finally { if (env != IntPtr.Zero) DestroyEnvironmentBlock(env); CloseHandle(utoken); }
        }

        // apply an owner action locally (police panel buttons and answers)
        public Dictionary<string, object> PoliceLocal(Dictionary<string, object> b, string who)
        {
            // Police state is loaded under the lock before any action reads it.
            lock (_pk) PLoad();
            try
            {
            // Processes come from the last collector snapshot rather than a live query, so a PID
            // may already belong to a different process; the stop action checks start times for
            // that.
            var rows = WinCollector.LastRows ?? new List<Dictionary<string, object>>();
            Func<int, Dictionary<string, object>> find = pid => rows.FirstOrDefault(r => (int)r["pid"] == pid);

            switch (J.S(b, "act"))
            {
                case "stop":
                {
                    var tgt = find((int)J.L(b, "pid", 0));
                    // stopping as an answer clears the pending question
                    if (J.B(b, "answer", false)) lock (_pk) { _pPending.Remove(J.S(b, "key") ?? ""); _pDirty = true; }
                    // A target that is no longer running is reported as success. With
                    // disableStartup set, its startup entry is still switched off, using the key,
                    // exe and title from the request.
                    if (tgt == null)
                    {
                        string dis = J.B(b, "disableStartup", false)
                            ? DisableStartupFor(J.N("key", J.S(b, "key"), "exe", J.S(b, "exe"), "title", J.S(b, "title")), who) : "";
                        return J.N("ok", true, "msg", (J.S(b, "title") ?? "it") + " is not running" + (dis.Length > 0 ? "; startup disabled: " + dis : ""));
                    }
                    // If both the request and the snapshot carry a start time and these differ by
                    // more than 5 seconds, the PID is treated as reused. For example, 1000000
                    // against 1009000 is 9000 ms apart and is refused; a zero on either side skips
                    // the check.
                    if (J.L(b, "startMs", 0) > 0 && StartMs(tgt) > 0 && Math.Abs(StartMs(tgt) - J.L(b, "startMs", 0)) > 5000)
                        return J.N("error", "pid " + J.L(b, "pid", 0) + " is a different process now - refresh and try again");
                    // protected processes are never stopped
                    if (tgt.ContainsKey("prot") && (bool)tgt["prot"])
                        return J.N("error", J.S(tgt, "title") + " is protected (Windows / ValdeLio / Claude / Dog Pack / Qin / MWB / RustDesk / sshd / KEEP) - not stopped");
                    // Restart info is captured before StopOne, so the log entry holds what the
                    // undo restart action needs.
                    var rinfo = RestartInfo(tgt);
                    string r = StopOne(tgt);
                    if (J.B(b, "disableStartup", false))
                    {
                        string d = DisableStartupFor(tgt, who);
                        if (d.Length > 0) r += "; startup disabled: " + d;
                    }
                    // rinfo becomes the log entry's undo data; the undo case reads its restart
                    // part.
                    PLog("stopped", J.S(b, "kind") ?? "owner", tgt, J.S(b, "reason") ?? "owner pressed STOP", who, true, r, rinfo);
                    return J.N("ok", true, "msg", J.S(tgt, "title") + ": " + r);
                }

                case "stop-extra":                           // resolve the extras from the current findings
                {
                    // The finding is matched by fid first, then by key among findings whose kind
                    // starts with double, so a request still resolves after findings were rebuilt
                    // with new fids.
                    Dictionary<string, object> f = _pFind.FirstOrDefault(x => J.S(x, "fid") == J.S(b, "fid"))
                        ?? _pFind.FirstOrDefault(x => (J.S(x, "kind") ?? "").StartsWith("double") && J.S(x, "key") == J.S(b, "key"));
                    if (f == null) return J.N("ok", true, "msg", "no extra copies any more - nothing to do");
                    int keep = (int)J.L(f, "keepPid", 0);
                    var res = new List<string>();
                    // Every listed PID except keepPid is stopped; PIDs missing from the snapshot
                    // are skipped without a message.
                    foreach (int pid in J.A(f, "pids").Select(x => Convert.ToInt32(x)).Where(pid => pid != keep))
                    {
                        var tgt = find(pid); if (tgt == null) continue;
                        // A protected copy is stopped only when the request sets crew; otherwise
                        // it is reported as protected and left running.
                        if ((bool)tgt["prot"] && !J.B(b, "crew", false)) { res.Add(pid + " protected"); continue; }
                        var rinfo = RestartInfo(tgt);
                        string r = StopOne(tgt);
                        res.Add(r);
                        PLog("stopped", "double", tgt, "extra copy (kept pid " + keep + ")", who, true, r, rinfo);
                    }
                    return J.N("ok", true, "msg", "kept pid " + keep + "; " + string.Join("; ", res));
                }

                case "clear-pending":                        // the owner answered - drop the pending question
                    // Only the pending question is dropped here; the log note defaults to allowed.
                    lock (_pk) { _pPending.Remove(J.S(b, "key") ?? ""); _pDirty = true; PSave(true); }
                    PLog(J.S(b, "note") ?? "allowed", "stranger",
                        J.N("title", J.S(b, "title"), "exe", J.S(b, "exe"), "key", J.S(b, "key")),
                        J.S(b, "reason") ?? "owner answered", who, true, null, null);
                    return J.N("ok", true, "msg", "ok");

                case "allow-once":                           // ALLOW ONCE - run it, ask again next launch
                {
                    lock (_pk)
                    {
                        var k = J.S(b, "key") ?? "";
                        _pPending.Remove(k);
                        // A key with no seen record only loses its pending question; an existing
                        // one is flagged once and its goneAt cleared.
                        Dictionary<string, object> s; if (_pSeen.TryGetValue(k, out s)) { s["once"] = true; s.Remove("goneAt"); }
                        _pDirty = true; PSave(true);
                    }
                    PLog("allowed once", "stranger",
                        J.N("title", J.S(b, "title"), "exe", J.S(b, "exe"), "key", J.S(b, "key")),
                        "owner pressed ALLOW ONCE - asks again next time it starts", who, true, null, null);
                    return J.N("ok", true, "msg", "ok");
                }

                case "ack-startup":                          // mark a startup entry as allowed
                {
                    // Entries come from the current scan in _pStartupNow, so an id no longer found
                    // there is refused.
                    var e = _pStartupNow.FirstOrDefault(x => J.S(x, "id") == J.S(b, "id"));
                    if (e == null) return J.N("error", "that startup entry is gone");
                    // Storing the entry under its id in _pStartup is what PoliceReport reads as
                    // known.
                    lock (_pk) { _pStartup[J.S(e, "id")] = e; _pDirty = true; PSave(true); }
                    PLog("allowed startup", "startup", J.N("title", J.S(e, "name"), "exe", J.S(e, "exe"), "key", J.S(e, "id")),
                        J.S(e, "kindName") + ": " + J.S(e, "cmd"), who, true, null, null);
                    return J.N("ok", true, "msg", J.S(e, "name") + " is allowed to start with Windows");
                }

                case "disable-startup":                      // switch a startup entry OFF (reversible)
                {
                    var e = _pStartupNow.FirstOrDefault(x => J.S(x, "id") == J.S(b, "id"));
                    if (e == null) return J.N("error", "that startup entry is gone");
                    // The log entry's undo data holds only the startup id, which the undo case
                    // passes to EnableEntry; success and message are taken from DisableEntry's
                    // result.
                    var r = DisableEntry(e);
                    PLog("disabled startup", "startup", J.N("title", J.S(e, "name"), "exe", J.S(e, "exe"), "key", J.S(e, "id")),
                        J.S(e, "kindName") + ": " + J.S(e, "cmd"), who, J.B(r, "ok", false), J.S(r, "msg") ?? J.S(r, "error"),
                        J.N("startup", J.S(e, "id")));
                    return r;
                }

                case "undo":
                {
                    // logId names the log entry whose undo data is replayed; _pLog is searched
                    // under the lock.
                    Dictionary<string, object> ent; lock (_pk) ent = _pLog.FirstOrDefault(x => J.S(x, "id") == J.S(b, "logId"));
                    if (ent == null) return J.N("error", "log entry not found");
                    var u = J.D(ent, "undo");
                    string how = J.S(b, "how");
                    var res = new List<string>();
                    // put the startup entry back (Run key / Startup folder file / task)
                    if (u != null && J.S(u, "startup") != null && how != "restart")
                    {
                        // A how of restart skips re-enabling; any other how, including none,
                        // restores the startup entry when the log entry recorded one.
                        var er = EnableEntry(J.S(u, "startup"));
                        res.Add(J.S(er, "msg") ?? J.S(er, "error"));
                    }
                    if (how == "restart")
                    {
                        var ri = u != null ? J.D(u, "restart") : null;
                        if (ri == null) return J.N("error", "nothing to restart for this entry");
                        // The program is relaunched visibly in the session it was stopped from,
                        // with its old command line supplying the arguments.
                        int np = LaunchAs((int)J.L(ri, "sess", 0), J.S(ri, "path"), J.S(ri, "cmd"), false);
                        res.Add("restarted " + J.S(ent, "title") + " (new pid " + np + ")");
                    }
                    // The original log entry is marked undone with how, or allow when none was
                    // given, and a separate undo line is logged after it.
                    PMarkUndone(J.S(ent, "id"), how ?? "allow");
                    PLog("undo", J.S(ent, "kind"), J.N("title", J.S(ent, "title"), "exe", J.S(ent, "exe"), "key", J.S(ent, "key")),
                        "undo of " + J.S(ent, "act") + " at " + (J.S(ent, "ts") ?? "").Replace("T", " ") + " (" + (how ?? "allow") + ")", who, true,
                        string.Join("; ", res), null);
                    return J.N("ok", true, "msg", res.Count == 0 ? "done" : string.Join("; ", res));
                }

                case "alive-retry":                          // start the alive check again NOW
                    return AliveRetry(J.S(b, "key"));

                case "note":
                    // Writes a free-form log line; note and kind both default to rule.
                    PLog(J.S(b, "note") ?? "rule", J.S(b, "kind") ?? "rule",
                        J.N("title", J.S(b, "title"), "exe", J.S(b, "exe"), "key", J.S(b, "key")),
                        J.S(b, "reason"), who, true, null, null);
                    return J.N("ok", true);

                default:
                    return J.N("error", "unknown police action " + J.S(b, "act"));
            }
            }
            catch (Exception e) { return J.N("error", e.GetBaseException().Message); }
        }

        public Dictionary<string, object> PoliceReport(bool full)
        {
            lock (_pk) PLoad();
            object[] log, pend;
            lock (_pk)
            {
                // The newest 60 entries, or 300 for a full report, are taken from the end and
                // reversed so the newest comes first; e.g. with 500 entries and full, Skip(200)
                // keeps the last 300.
                log = _pLog.Skip(Math.Max(0, _pLog.Count - (full ? 300 : 60))).Reverse().Cast<object>().ToArray();
                pend = _pPending.Values.Cast<object>().ToArray();
            }
            // Every report carries mode, findings, pending questions, the log slice, unknown
            // names, process and seen counts, disabled records and alive status.
            var d = J.N("id", Cfg.Id, "name", Cfg.Name, "ts", Util.Iso(DateTime.Now), "version", Ver.Version,
                "mode", PoliceMode(Cfg.Id), "findings", _pFind.Cast<object>().ToArray(), "pending", pend, "log", log,
                "unknown", Names.Unknown.ToDictionary(kv => kv.Key, kv => (object)kv.Value), "nproc", _pRows.Count, "seen", (_pSeen != null ? _pSeen.Count : 0),
                "disabled", _pDisabled != null ? _pDisabled.Values.Cast<object>().ToArray() : new object[0],
                "alive", AliveReport());
            // Only full reports add the per-process table and the startup list.
            if (full)
            {
                // every process it can see - this is what powers the editable table
                d["procs"] = _pRows.Select(r => J.N(
                    "pid", r["pid"], "ppid", r["ppid"], "title", J.S(r,"title"), "exe", J.S(r,"exe"), "company", J.S(r,"company"),
                    "path", J.S(r,"path"), "cpu", r["cpu"], "mem", r["mem"], "ageSec", r["ageSec"], "startMs", r["startMs"],
                    "parent", J.S(r,"parent"), "parentGone", r.ContainsKey("parentGone") && (bool)r["parentGone"],
                    "goneMin", r.ContainsKey("goneMin") ? r["goneMin"] : null,
                    "prot", r.ContainsKey("prot") && (bool)r["prot"], "key", J.S(r,"key"), "sess", r["sess"], "named", r["named"], "cmd", J.S(r,"cmd"))).ToArray();
                // startup entries, and whether each one is already handled. Disabled entries are
                // ALSO listed (marked enabled:false) so even a half-broken one can be RE-ENABLED from
                // this same list - otherwise turning one off would remove its only way back.
                d["startup"] = _pStartupNow.Select(e => new Dictionary<string, object>(e) { ["known"] = _pStartup.ContainsKey(J.S(e, "id")), ["disabledByValdeLio"] = false })
                    .Concat(_pDisabled.Values.Select(e => { var x = new Dictionary<string, object>(e); x["known"] = true; x["disabledByValdeLio"] = true; return x; })).ToArray();
            }
            return d;
        }

        // which PC (or "" = pool) to drive the mouse on, and the session key for it.
        // The key is HMAC(pairing key), so it changes with the pairing and protects nothing
        // against the owner - it stops one peer driving another without its knowledge.
        public Dictionary<string, object> InputKey(string device)
        {
            Peer peer;
            // On the hub the device id picks the peer; an empty device returns the list of PCs
            // instead, with each one's best direct IP and whether it has a best path.
            if (Cfg.IsHub)
            {
                if (string.IsNullOrEmpty(device))
                    return J.N("ok", true, "devices", Pcs.Select(x => J.N("id", x.Id, "name", x.Name, "ip", x.BestDirectIp(), "online", x.Best != null)).ToArray());
                // Peers of kind phone are refused along with unknown ids.
                if (!Peers.TryGetValue(device, out peer) || peer.Kind == "phone") return J.N("error", "no such PC " + device);
            }
            else
            {
                // A node that is not the hub takes whichever peer comes first in Peers.
                peer = Peers.Values.FirstOrDefault();
                if (peer == null) return J.N("error", "not paired");
            }
            if (peer.Key == null) return J.N("error", "no pairing key");
            byte[] k;
            // The key is HMAC-SHA256 of a fixed label keyed with the pairing key, so both sides
            // holding the same pairing key compute the same 32 bytes without sending the pairing
            // key itself.
            using (var h = new HMACSHA256(peer.Key)) k = h.ComputeHash(Encoding.UTF8.GetBytes("valdelio-input-v1"));
            var ips = new List<string>();
            // Addresses are gathered from the cable, lan and ts paths in that order, skipping
            // nulls and duplicates.
            foreach (string p in new[] { "cable", "lan", "ts" })
            {
                string ip = peer.Paths[p].Ip;
                if (ip != null && !ips.Contains(ip)) ips.Add(ip);
            }
            return J.N("ok", true, "key", Convert.ToBase64String(k), "peer", peer.Id, "name", peer.Name, "ips", ips.Cast<object>().ToArray(), "port", InputPort);
        }

        // Windows Firewall inbound rule for the input channel - a headless service needs it pre-made.
        private void EnsureInputFirewall()
        {
            try
            {
                // The configured LAN subnet is used only if it holds nothing but letters, digits
                // and . / : , -, because it is pasted into the PowerShell text; otherwise the
                // LocalSubnet keyword is used.
                string subnet = string.IsNullOrEmpty(Cfg.LanSubnet) || !Regex.IsMatch(Cfg.LanSubnet, "^[A-Za-z0-9./:,-]+$") ? "LocalSubnet" : Cfg.LanSubnet;
                // The rule is created only when no rule with that name exists, and the script
                // prints added or present. An existing rule is left untouched even if the port or
                // subnet has since changed.
                var r = Healer.RunScript("$r = Get-NetFirewallRule -Name 'ValdeLio-Input' -EA SilentlyContinue; if (-not $r) "
                    + "{ New-NetFirewallRule -Name 'ValdeLio-Input' -DisplayName 'ValdeLio input (mouse/keyboard roaming)' -Direction Inbound -Action Allow -Protocol TCP -LocalPort "
                    + InputPort + " -RemoteAddress 10.77.0.0/24," + subnet + ",100.64.0.0/10 -Profile Any | Out-Null; 'added' } else { 'present' }", 60);
                // Failures are logged and not passed on to the caller.
                Log.W("input firewall rule: " + (J.S(r, "output") ?? "").Trim());
            }
            catch (Exception e) { Log.W("input firewall rule: " + e.Message); }
        }
    }
}
