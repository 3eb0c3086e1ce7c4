using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValdeLio {
    public partial class Node {

        public static Dictionary<string, object> FilesLocal(Dictionary<string, object> b) {
            string root = ShareRoot();
            if (root == null)
                return J.N("error", "this PC has no LINK share");
            // Forward slashes from the phone become backslashes, and leading separators are
            // stripped so that Path.Combine treats the request as relative to the share and not as
            // a rooted path.
            string req = (J.S(b, "path", null) ?? "").Replace('/', '\\').TrimStart('\\');
            string full;
            try { full = Path.GetFullPath(Path.Combine(root, req)); }
            catch { return J.N("error", "bad path"); }
            // Adding the trailing separator lets a request for the share root itself pass, while a
            // sibling folder whose name merely starts with the root's name does not, provided
            // ShareRoot ends in a backslash. The check runs on the fully resolved path, so ".."
            // segments are already collapsed before it.
            if (!(full + "\\").StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return J.N("error", "outside the LINK share");   // no ..-escape
            try {
                switch (J.S(b, "fop", null)) {
                case "list":
                    if (!Directory.Exists(full))
                        return J.N("error", "folder not found");
                    DirectoryInfo di = new DirectoryInfo(full);
                    object[] items = di.GetDirectories()
                        .Where(d => (d.Attributes & FileAttributes.Hidden) == 0)
                        .OrderBy(d => d.Name)
                        .Select(d => (object)J.N("name", d.Name, "dir", true, "mtime", Util.Iso(d.LastWriteTime)))
                        .Concat(
                    di.GetFiles().Where(f => (f.Attributes & FileAttributes.Hidden) == 0
                                          && !f.Name.EndsWith(".valdelio-part"))
                        .OrderBy(f => f.Name)
                        .Select(f => (object)J.N("name", f.Name, "dir", false,
                              "size", f.Length, "mtime", Util.Iso(f.LastWriteTime))))
                        .ToArray();
                    return J.N("ok", true,
                               "path", req.Replace('\\', '/'), "items", items);

                case "get": {
                    if (!File.Exists(full))
                        return J.N("error", "file not found");
                    long offset = J.L(b, "offset", 0);
                    // The chunk size defaults to 1 MiB and is capped at 4 MiB. For example,
                    // len=10,000,000 is cut to 4,194,304.
                    int len = (int)Math.Min(J.L(b, "len", 1 << 20), 4 << 20);
                    using (FileStream fs = new FileStream(full, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite)) {
                        if (offset > fs.Length) offset = fs.Length;
                        fs.Position = offset;
                        // The buffer is the smaller of the requested length and what is left after
                        // the offset. An offset at or past the end gives an empty read with eof
                        // true, never an exception.
                        byte[] buf = new byte[(int)Math.Min(len, fs.Length - offset)];
                        int got = 0;
                        // A single Read may return fewer bytes than asked, so this loops until the
                        // buffer is full or the stream ends.
                        while (got < buf.Length) {
                            int r = fs.Read(buf, got, buf.Length - got);
                            if (r <= 0) break;
                            got += r;
                        }
                        return J.N("ok", true, "size", fs.Length, "offset", offset,
                                   "data", Convert.ToBase64String(buf, 0, got),
                                   "eof", offset + got >= fs.Length);
                    }
                }

                case "put": {
                    // upload into a .valdelio-part, rename on the last chunk — a
                    // half-sent file never lands under its real name.
                    string part = full + ".valdelio-part";
                    long offset = J.L(b, "offset", 0);
                    byte[] buf = Convert.FromBase64String(J.S(b, "data", null) ?? "");
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    using (FileStream fs = new FileStream(part,
                                            offset == 0 ? FileMode.Create : FileMode.OpenOrCreate,
                                            FileAccess.Write, FileShare.None)) {
                        // Chunks must arrive in order. A resent or skipped offset is refused, and
                        // the reply gives the current part length so the phone can resume from
                        // there. An offset of zero always starts a fresh part file.
                        if (fs.Length != offset)
                            return J.N("error", "upload out of order (have " +
                                        fs.Length + ", got offset " + offset + ")");
                        fs.Position = offset;
                        fs.Write(buf, 0, buf.Length);
                    }
                    if (J.B(b, "final", false)) {
                        string dest = full;
                        // An existing file keeps its name and the upload gets a numbered name
                        // instead. For example, "a.txt" becomes "a (2).txt", then "a (3).txt", and
                        // so on until a free name is found.
                        if (File.Exists(dest)) {             // never clobber silently
                            string stem = Path.GetFileNameWithoutExtension(full);
                            string ext = Path.GetExtension(full);
                            int n = 2;
                            do dest = Path.Combine(Path.GetDirectoryName(full),
                                                   stem + " (" + (n++) + ")" + ext);
                            while (File.Exists(dest));
                        }
                        File.Move(part, dest);
                        Log.W("file received from phone: " + dest);
                        return J.N("ok", true, "saved",
                            dest.Substring(root.Length).Replace('\\', '/'));
                    }
                    return J.N("ok", true, "have", offset + buf.Length);
                }

                default:
                    return J.N("error", "unknown file op");
                }
            } catch (Exception e) {
                return J.N("error", e.Message);
            }
        }

        // ---------------------------------------------------- the process police

        static string WinDir {
            get { return (Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows")
                       .TrimEnd('\\') + "\\"; }
        }

        // the standing policy, travels from the hub like a sheet does. Held
        // whole, and a machine only ever keeps one that is newer (by "ver",
        // the hub's stamp) than the one it has.
        static string PolicyFile { get { return Path.Combine(Paths.Data, "police-policy.json"); } }

        Dictionary<string, object> Policy {
            // The policy is loaded lazily on first use. A missing or unreadable file falls back to
            // version 0 with no modes, and every police list and the modes map are always present
            // afterwards, so readers need no null checks.
            get { lock (_plk) { if (_policy == null) {
                try { if (File.Exists(PolicyFile)) _policy = J.Obj(File.ReadAllText(PolicyFile)); }
                catch { } }
                if (_policy == null || !_policy.ContainsKey("ver"))
                    _policy = J.N("ver", 0L, "modes", J.N());
                foreach (string n in PoliceLists)
                    if (!_policy.ContainsKey(n)) _policy[n] = new object[0];
                if (J.D(_policy, "modes") == null) _policy["modes"] = J.N();
                return _policy; } }
        }
        List<Dictionary<string, object>> PList(string name) {
            lock (_plk) { return J.A(Policy, name).OfType<Dictionary<string, object>>().ToList(); }
        }
        HashSet<string> PKeys(string name) {
            return new HashSet<string>(PList(name).Select(x => J.S(x, "key", null))
                                                  .Where(k => k != null), StringComparer.OrdinalIgnoreCase);
        }
        public bool PoliceAway {
            get { lock (_plk) { return J.B(Policy, "away", false); } }
        }
        public string PoliceMode(string machine) {
            lock (_plk) {
                Dictionary<string, object> m = J.D(Policy, "modes");
                // Any machine without a mode, or with an unrecognised mode, defaults to report.
                return (m != null ? J.S(m, machine, null) : null) == "enforce" ? "enforce" : "report";
            }
        }
        void PolicyEdit(Action<Dictionary<string, object>> f) {
            lock (_plk) {
                Dictionary<string, object> p = Policy;
                f(p);
                // Every local edit restamps the version with the current time. This makes an
                // edited policy count as newer when it is sent to other machines.
                p["ver"] = Util.NowMs;
                try { Util.AtomicWrite(PolicyFile, J.Str(p)); }
                catch (Exception e) { Log.W("police: save policy: " + e.Message); }
            }
        }
        static void PAdd(Dictionary<string, object> p, string list, Dictionary<string, object> item) {
            // An existing entry with the same key, compared case-insensitively, is replaced, so a
            // list never holds duplicate keys.
            var l = J.A(p, list).OfType<Dictionary<string, object>>().Where(
                x => !string.Equals(J.S(x, "key", null),
                                    J.S(item, "key", null), StringComparison.OrdinalIgnoreCase)).Cast<object>().ToList();
            l.Add(item); p[list] = l.ToArray();
        }
        static void PRemove(Dictionary<string, object> p, string list, string key) {
            p[list] = J.A(p, list).OfType<Dictionary<string, object>>().Where(
                x => !string.Equals(J.S(x, "key", null),
                                    key, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToArray();
        }

        // Another machine's policy only lands if it is NEWER.
        void PolicyApply(Dictionary<string, object> p) {
            if (p == null || Cfg.IsHub) return;
            lock (_plk) {
                // An equal or older version is ignored, so a repeated or stale broadcast never
                // overwrites a newer policy. The hub never takes a policy from elsewhere.
                if (J.L(p, "ver", 0) <= J.L(Policy, "ver", 0)) return;
                _policy = p;
                try { Util.AtomicWrite(PolicyFile, J.Str(p)); } catch { }
            }
        }

        static string PStateFile { get { return Path.Combine(Paths.Data, "police-state.json"); } }
        static string PLogFile { get { return Path.Combine(Paths.Logs, "police.log"); } }

        static Dictionary<string, Dictionary<string, object>> Dicts(Dictionary<string, object> d) {
            return (d ?? new Dictionary<string, object>()).Where(
                kv => kv.Value is Dictionary<string, object>).ToDictionary(
                    kv => kv.Key, kv => (Dictionary<string, object>)kv.Value,
                    StringComparer.OrdinalIgnoreCase);
        }

        void PLoad() {
            if (_pSeen != null) return;
            Dictionary<string, object> d = null;
            try { if (File.Exists(PStateFile)) d = J.Obj(File.ReadAllText(PStateFile)); }
            catch (Exception e) { Log.W("police: state file: " + e.Message); }
            _pSeen = Dicts(d != null ? J.D(d, "seen") : null);
            _pPending = Dicts(d != null ? J.D(d, "pending") : null);
            _pStartup = Dicts(d != null ? J.D(d, "startup") : null);
            _pDisabled = Dicts(d != null ? J.D(d, "disabled") : null);
            _pBaselined = d != null && J.B(d, "baselined", false);
            _pStartupBaselined = d != null && J.B(d, "startupBaselined", false);
            _pLogSeq = d != null ? J.L(d, "logSeq", 0) : 0;
            // the log: the recent ones show, and the "what was undone" marks
            // are applied so a second Undo cannot do it twice.
            try {
                if (File.Exists(PLogFile)) {
                    // Only the last 500 log lines are loaded, which matches the in-memory cap that
                    // PLog applies.
                    foreach (string l in File.ReadAllLines(PLogFile).Reverse().Take(500).Reverse()) {
                        try { Dictionary<string, object> e = J.Obj(l); if (J.S(e, "id", null) != null)
                                  _pLog.Add(e); }
                        catch { }
                    }
                    // Undo marks are read from the whole file. This catches marks whose target
                    // entry was loaded, even though each mark is its own line.
                    foreach (string l in File.Exists(PLogFile)
                        ? File.ReadLines(PLogFile).Where(s => s.Contains("\"undoneId\"")) : Enumerable.Empty<string>()) {
                        // A corrupt mark line is skipped, as in the loop above, so the marks after
                        // it are still applied.
                        Dictionary<string, object> u;
                        try { u = J.Obj(l); } catch { continue; }
                        Dictionary<string, object> tgt = _pLog.FirstOrDefault(
                            x => J.S(x, "id", null) == J.S(u, "undoneId", null));
                        if (tgt != null) tgt["undone"] = J.S(u, "how", null) ?? "yes";
                    }
                    // This drops anything without an id, such as undo-mark lines that may have
                    // been parsed as entries.
                    _pLog.RemoveAll(e => J.S(e, "id", null) == null);
                }
            } catch { }
            Names.Load();
        }

        void PSave(bool force) {
            // Without force, a clean state is written at most once every five minutes. A dirty
            // state is written on every call.
            if (!_pDirty && !force && (DateTime.Now - _pSaved).TotalMinutes < 5) return;
            try {
                lock (_pk)
                    Util.AtomicWrite(PStateFile, J.Str(J.N(
                        "seen", _pSeen.ToDictionary(k => k.Key, k => (object)k.Value),
                        "pending", _pPending.ToDictionary(k => k.Key, k => (object)k.Value),
                        "startup", _pStartup.ToDictionary(k => k.Key, k => (object)k.Value),
                        "disabled", _pDisabled.ToDictionary(k => k.Key, k => (object)k.Value),
                        "baselined", _pBaselined,
                        "startupBaselined", _pStartupBaselined,
                        "logSeq", _pLogSeq)));
                _pDirty = false; _pSaved = DateTime.Now;
            } catch (Exception e) { Log.W("police: save state: " + e.Message); }
        }

        Dictionary<string, object> PLog(string act, string kind, Dictionary<string, object> r,
                                        string reason, string who, bool ok, string msg = null,
                                        Dictionary<string, object> undo = null) {
            Dictionary<string, object> e;
            lock (_pk) {
                // Entry ids combine the machine id with a per-machine sequence, which is persisted
                // in the state file so ids stay unique across restarts.
                e = J.N("id", Cfg.Id + "-" + (++_pLogSeq), "ts", Util.Iso(DateTime.Now),
                    "machine", Cfg.Id, "act", act, "kind", kind,
                    "title", r != null ? J.S(r, "title", null) : null,
                    "exe", r != null ? J.S(r, "exe", null) : null,
                    "key", r != null ? J.S(r, "key", null) : null,
                    "pid", r != null && r.ContainsKey("pid") ? r["pid"] : null,
                    "reason", reason, "who", who, "ok", ok, "msg", msg, "undo", undo);
                _pLog.Add(e);
                if (_pLog.Count > 500) _pLog.RemoveAt(0);
                _pDirty = true;
            }
            try {
                Directory.CreateDirectory(Paths.Logs);
                File.AppendAllText(PLogFile, J.Str(e) + Environment.NewLine);
            } catch { }
            // Report-only and "seen" entries stay out of the service log. Only real actions are
            // written there.
            if (act != "would stop" && act != "seen")           // what the svc did
                Log.W("POLICE " + act + " " + kind + " " + (r != null ? J.S(r, "title", null) : null) +
                      " (" + (r != null ? J.S(r, "exe", null) : null) + ", pid " +
                      (r != null && r.ContainsKey("pid") ? r["pid"] : "-") + "): " + reason +
                      (msg != null ? " -> " + msg : "") + " [" + who + "]");
            return e;
        }

        void PMarkUndone(string id, string how) {
            lock (_pk) {
                Dictionary<string, object> e = _pLog.FirstOrDefault(x => J.S(x, "id", null) == id);
                if (e != null) e["undone"] = how;
            }
            // The undo mark is appended as its own line rather than rewriting the log, and PLoad
            // reapplies it on the next start.
            try { File.AppendAllText(PLogFile, J.Str(J.N("undoneId", id, "how", how,
                   "ts", Util.Iso(DateTime.Now))) + Environment.NewLine); }
            catch { }
        }

        static string PKey(Dictionary<string, object> r) {
            string path = J.S(r, "path", null);
            // Processes without a path are keyed by their lowercased name.
            if (string.IsNullOrEmpty(path))
                return "name:" + (J.S(r, "name", null) ?? "?").ToLowerInvariant();
            return Regex.Replace(Regex.Replace(path.ToLowerInvariant(),
                @"^c:\\users\\[^\\]+\\", @"%user%\"), @"\d+", "#");   // _2, _3: the same UPDATE.EXE
        }
        static long StartMs(Dictionary<string, object> r) {
            object v; return r != null && r.TryGetValue("startMs", out v) && v != null ? Convert.ToInt64(v) : 0;
        }
        static long Age(Dictionary<string, object> r) {
            object v; return r != null && r.TryGetValue("ageSec", out v) && v != null ? Convert.ToInt64(v) : 0;
        }
        static double Cpu(Dictionary<string, object> r) {
            object v; return r != null && r.TryGetValue("cpu", out v) && v != null ? Convert.ToDouble(v) : 0;
        }
        static bool SysDir(Dictionary<string, object> r) {
            string path = J.S(r, "path", null);
            string name = J.S(r, "name", null) ?? "";
            if (path == null)                       // no path of its own: [System Process], Registry ...
                return (int)r["pid"] <= 4 || name == "Registry" || name == "Memory Compression" ||
                       name == "Secure System" || name.StartsWith("svchost") || NeverStop.IsMatch(name);
            return path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase);
        }
        static string Bare(Dictionary<string, object> r) {
            return Path.GetFileNameWithoutExtension(J.S(r, "exe", null) ?? J.S(r, "name", null) ?? "");
        }
        static bool SysProtected(Dictionary<string, object> r) {
            string name = J.S(r, "name", null) ?? "";
            string bare = Bare(r);
            // Anything in the Windows folder is protected unless it matches PoliceWorker. A
            // NeverStop name protects a process wherever it lives.
            return (SysDir(r) && !PoliceWorker.IsMatch(bare)) || NeverStop.IsMatch(name) || NeverStop.IsMatch(bare);
        }
        bool PProtected(Dictionary<string, object> r, HashSet<string> keep) {
            string name = J.S(r, "name", null) ?? "";
            string bare = Bare(r);
            string path = J.S(r, "path", null) ?? "";
            string cmd = WinCollector.FullCmd((int)r["pid"]) ?? "";
            // The explorer and Everything processes are left out of the name rule, so they can
            // still be stopped unless another rule keeps them.
            if (PoliceProtName.IsMatch(bare) &&
                !bare.Equals("explorer", StringComparison.OrdinalIgnoreCase) &&
                !bare.Equals("Everything", StringComparison.OrdinalIgnoreCase))
                return true;
            if (PoliceProtPath.IsMatch(path) || PoliceProtCmd.IsMatch(cmd))
                return true;
            if (keep.Contains(J.S(r, "key", null)))
                return true;
            // A process matching a coexistence rule, by name and by command line where the rule
            // gives one, is always protected.
            foreach (WinCollector.DupRule d in WinCollector.DupRules)   // the coexistence map
                if (d.Name.IsMatch(name) && (d.Cmd == null || d.Cmd.IsMatch(cmd)))
                    return true;
            return false;
        }
    }
}
