using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ValdeLio {

public partial class Node {

    // ===================== THE FULL LIST (Optimize tab, main computer only) =====================
    // Every process comes back with who it is, why it sits where it does, and what it is.
    // The owner's own tag wins, then the keep-running list, then the machine's own rules.

    /// <summary>
    /// The owner tags (optimize-tags.json): key -> { cls, title, exe, by, ts }.
    /// cls is essential | important | optional. Cached in memory - the tags only change when
    /// someone taps a colour, and Classify runs for every row of every Optimize redraw.
    /// </summary>
    private Dictionary<string, object> OptTags {
        get {
            lock (_otLk) {
                if (_optTags == null) {
                    try {
                        // A file that can't be read right now gives an empty set that is not
                        // cached, so the next look reads it again and a tap does not write over
                        // it. A parse failure leaves _optTags null; the next line then replaces it
                        // with an empty set, which is cached.
                        if (File.Exists(OptTagsFile)) _optTags = J.Obj(File.ReadAllText(OptTagsFile));
                    } catch (IOException) { return J.N(); } catch (UnauthorizedAccessException) { return J.N(); } catch { }
                    if (_optTags == null) _optTags = J.N();
                }
                return _optTags;
            }
        }
    }

    /// <summary>
    /// The file name without its extension, falling back to a plain split when the name holds
    /// characters Path.GetFileNameWithoutExtension rejects.
    /// </summary>
    private static string Bare(string exe) {
        try { return Path.GetFileNameWithoutExtension(exe ?? "") ?? ""; }
        catch (ArgumentException) {
            // Fallback for names Path rejects. Forward slashes are treated as backslashes, and
            // only the last segment is kept. A leading dot is not treated as an extension:
            // ".hidden" stays whole because d must be greater than 0.
            string s = (exe ?? "").Replace('/', '\\'); s = s.Substring(s.LastIndexOf('\\') + 1);
            int d = s.LastIndexOf('.'); return d > 0 ? s.Substring(0, d) : s;
        }
    }

    /// <returns>[cls, why] - cls is essential | important | optional; why is the line under the tap colour.</returns>
    private string[] Classify(Dictionary<string, object> r, Dictionary<string, object> finding) {
        string key = J.S(r, "key") ?? "";
        string bare = Bare(J.S(r, "exe"));
        string path = J.S(r, "path") ?? "", cmd = J.S(r, "cmd") ?? "";
        string par = J.S(r, "parent");
        string owner;
        lock (_otLk) { var t = J.D(OptTags, key); owner = t == null ? null : J.S(t, "cls"); }
        // The order of the checks sets the priority. An owner tag wins only when it holds a known
        // class; an unknown stored value falls through to the rules below.
        if (owner != null && OptClasses.Contains(owner)) return new[] { owner, "you marked it " + ClsWord(owner) };
        if (_clsAlive != null && _clsAlive.Contains(key))
            return new[] { "essential", "on your keep-running list - ValdeLio restarts it if it stops" };
        // A protected process always comes back essential. The branches below only choose the
        // reason shown. A protected process with no path counts as part of Windows.
        if (J.B(r, "prot")) {
            if (path.Length == 0 || path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase))
                return new[] { "essential", "part of Windows - it has to run" };
            if (PoliceProtName.IsMatch(bare) || PoliceProtPath.IsMatch(path) || PoliceProtCmd.IsMatch(cmd))
                return new[] { "essential", "one of your always-kept programs (never stopped)" };
            if (WinCollector.DupRules.Any(d => d.Name.IsMatch(bare) && (d.Cmd == null || d.Cmd.IsMatch(cmd))))
                return new[] { "essential", "part of your crew (" + WinCollector.DupRules.First(d => d.Name.IsMatch(bare) && (d.Cmd == null || d.Cmd.IsMatch(cmd))).Group + ")" };
            return new[] { "essential", "belongs to " + (par ?? "a kept program") + " - kept with it" };
        }
        if (OptEssName.IsMatch(bare)) return new[] { "essential", EssWhy(bare) };
        // A file under the Windows folder is essential unless its name matches PoliceWorker. Those
        // workers drop through, so the leftover, double and helper rules can still apply to them.
        if (path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase) && !PoliceWorker.IsMatch(bare))
            return new[] { "essential", "part of Windows - it has to run" };
        bool own = OptOwnPath.IsMatch(path) || OptOwnPath.IsMatch(cmd);
        if (finding != null) {
            string kind = J.S(finding, "kind") ?? "";
            if (kind == "never") return new[] { "optional", "on your never-run list" };
            // A second copy that is MEANT to be two things is not a double: the shell pair
            // (OpenConsole alongside conhost), and a helper whose own name earns the pair.
            bool pairOk = OptUseName.IsMatch(bare)
                || Regex.IsMatch(bare, @"^(OpenConsole|conhost|WindowsTerminal)$", RegexOptions.IgnoreCase);
            // An extra copy is optional only when the finding names a copy to keep (keepPid is not
            // 0) and this row is not that copy. A "double?" (an uncertain double) is skipped when
            // the name is a known pair or a program the owner uses.
            if (kind.StartsWith("double") && J.L(finding, "keepPid") != J.L(r, "pid") && J.L(finding, "keepPid") != 0
                && !(kind == "double?" && pairOk))
                return new[] { "optional", "an extra copy - the same program is already running" };
            if (kind == "leftover") {
                string ptitle = J.S(finding, "parentTitle") ?? "";
                // Explorer restarts CLOSE their windows but KEEP their tray icons, so what looks like a
                // leftover here is normally something the owner opened - call it that, not a helper.
                if (ptitle.IndexOf("Explorer", StringComparison.OrdinalIgnoreCase) >= 0)
                    return new[] { "important", "you opened it (Windows Explorer restarted since, so it looks like a leftover)" };
                if (own) return new[] { "important", "one of your own programs - its starter (" + ptitle + ") closed, but it may be a server" };
                return new[] { "optional", "leftover - what started it (" + (ptitle.Length > 0 ? ptitle : "?") + ") closed" };
            }
        }
        if (own) return new[] { "important", "one of your own programs" };
        if (OptHelperName.IsMatch(bare)) return new[] { "optional", "a background helper - not needed right now (it starts again with its program or at sign-in)" };
        if (OptUseName.IsMatch(bare)) return new[] { "important", "a program you use - stopping it closes it (unsaved work is lost)" };
        // A missing or null "sess" counts as 1, which is not a service. Only session 0 is read as
        // a background service.
        if (Convert.ToInt32(r.ContainsKey("sess") && r["sess"] != null ? r["sess"] : 1) == 0) return new[] { "important", "a background service" };
        if (PoliceWorker.IsMatch(bare) && !J.B(r, "parentGone")) return new[] { "important", "working for " + (par ?? "another program") + " right now" };
        return new[] { "important", "Optimize leaves it alone - mark it Can go if you don't need it" };
    }

    private static string ClsWord(string c) { return c == "essential" ? "Essential" : (c == "important" ? "Important" : "Can go"); }

    private static string EssWhy(string bare) {
        string b = bare.ToLowerInvariant();
        if (b.StartsWith("tailscale")) return "your Tailscale link between devices (ValdeLio uses it)";
        if (b.StartsWith("surfshark")) return "your VPN + antivirus (you keep it on)";
        if (b == "endpointprotection" || b == "msmpeng" || b == "nissrv" || b.StartsWith("securityhealth")) return "antivirus protection";
        if (b.StartsWith("nv") || b.StartsWith("igfx") || b.StartsWith("amd") || b.StartsWith("atie") || b == "wudfhost") return "a graphics / device driver helper";
        if (b.StartsWith("rtkaud") || b == "audiodg") return "sound";
        if (b.StartsWith("mousewithoutborders") || b.StartsWith("powertoys")) return "Mouse Without Borders (mouse between your PCs)";
        // This is the default for any essential name not matched above, so every other OptEssName
        // match gets this line.
        return "remote access between your PCs";
    }

    /// <summary>What a program is - from cached help when we have it, else the blank that tells
    /// the owner to tap Explain.</summary>
    private string WhatSafe(Dictionary<string, object> r) {
        try { return What(r); } catch (Exception ex) { Log.W("control list: what-it-is for " + J.S(r, "exe") + ": " + ex.Message); return ""; }
    }
    private string What(Dictionary<string, object> r) {
        // Cached Explain help is checked first. One sentence - what Optimize shows under the name,
        // where three paragraphs would bury its own table.
        var ent = ExplainGet(J.S(r, "key"), J.S(r, "exe"));
        // Cached help is used only when its status is "done" and the text is not empty. Pending or
        // failed lookups fall back to the word table, then the title and company.
        if (ent != null && J.S(ent, "status") == "done" && !string.IsNullOrEmpty(J.S(ent, "what"))) return FirstSentence(J.S(ent, "what"), 170);
        string bare = Bare(J.S(r, "exe"));
        string known;
        if (OptWords.TryGetValue(bare, out known)) {
            if (Names.Runtime.IsMatch(bare)) { string a = Names.Script(J.S(r, "cmd")); if (!string.IsNullOrEmpty(a)) known += " (" + a + ")"; }
            return known;
        }
        string title = J.S(r, "title"), co = J.S(r, "company");
        // A title that only repeats the file name, with or without its extension, says nothing new
        // and is skipped.
        if (!string.IsNullOrEmpty(title) && !title.Equals(bare, StringComparison.OrdinalIgnoreCase) && !title.Equals(J.S(r, "exe"), StringComparison.OrdinalIgnoreCase))
            return title + (string.IsNullOrEmpty(co) ? "" : " (made by " + co + ")");
        if (!string.IsNullOrEmpty(co)) return "a program made by " + co;
        return "not looked up yet - tap it, then Explain";
    }
    /// <summary>The first real sentence - at least 20 chars before the first stop, so an abbreviation
    /// ("a VPN.") never ends a line early, and a 60-word description never lands in a list row.</summary>
    private static string FirstSentence(string s, int max) {
        s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
        // The lazy .{20,}? finds the first stop that has at least 20 characters before it and is
        // followed by a space or the end. Example: in "Runs a VPN. It also ...", the stop after
        // "VPN" is only 10 characters in, so it is skipped. If no stop qualifies, the whole text
        // is kept, then cut to fit.
        var m = Regex.Match(s, @"^.{20,}?[.!?](\s|$)");
        if (m.Success) s = m.Value.Trim();
        // Cutting keeps max-1 characters plus "…", so the result never exceeds max characters.
        // With max 170 that is at most 169 characters and the ellipsis.
        return s.Length <= max ? s : s.Substring(0, max - 1).TrimEnd() + "…";
    }

    // ---- the manual sweep ----
    // The Optimize tab asks for a full sweep of every process, reported back with who-it-is / why / what,
    // cached 8 seconds per PC so a double tap costs one pass.

    /// <summary>One machine's full sweep: everything, classified for the tap colours.</summary>
    private async Task<Dictionary<string, object>> FullReport(string mid) {
        Tuple<DateTime, Dictionary<string, object>> cached;
        // A cached report younger than 8 seconds is returned as is. Error reports are never cached
        // (see the store at the end), so a failed sweep is retried on the next call.
        if (_fullRep.TryGetValue(mid, out cached) && (DateTime.Now - cached.Item1).TotalSeconds < 8) return cached.Item2;
        Dictionary<string, object> rep;
        if (mid == Cfg.Id) rep = await Task.Run(() => PoliceReport(true)).ConfigureAwait(false);
        else {
            Peer p;
            // A phone, or an unknown id, gets an error reply and makes no network call.
            if (!Peers.TryGetValue(mid, out p) || p.Kind == "phone") return J.N("error", "the full list works on the PCs only");
            // Peers get the hub's policy and name list with the request. The reply is stored only
            // when it has no error and carries findings.
            rep = await Send(p, "police", J.N("policy", Policy, "names", Names.Snapshot(), "namesVer", Names.SharedVer, "full", true), 30000).ConfigureAwait(false);
            if (J.S(rep, "error") == null && rep.ContainsKey("findings")) {
                rep["id"] = p.Id;
                rep["name"] = p.Name;
                PoliceStore(rep);
            }
        }
        if (J.S(rep, "error") == null) _fullRep[mid] = Tuple.Create(DateTime.Now, rep);
        return rep;
    }

    /// <summary>Classify every process row for one machine - the tap colours with their why/what.</summary>
    private List<Dictionary<string, object>> ClassRows(string mid, Dictionary<string, object> rep) {
        var findings = J.A(rep, "findings").OfType<Dictionary<string, object>>().ToList();
        var fByPid = new Dictionary<long, Dictionary<string, object>>();
        foreach (var f in findings) foreach (var x in J.A(f, "pids")) {
            long pid = Convert.ToInt64(x);
            // A pid named by several findings keeps the first one, except that a leftover finding
            // always replaces what was there. A pid that is both a double and a leftover therefore
            // reads as a leftover.
            if (!fByPid.ContainsKey(pid) || J.S(f, "kind") == "leftover") fByPid[pid] = f;   // prefer the leftover story
        }
        // GPU memory lives in the snapshot - join it by pid.
        Dictionary<string, object> snap;
        _snaps.TryGetValue(mid, out snap);
        var vby = snap == null ? null :
            J.A(snap, "procs").OfType<Dictionary<string, object>>().ToDictionary(p => J.L(p, "pid"), p => J.L(p, "vram"));
        if (vby == null) vby = new Dictionary<long, long>();
        var rows = new List<Dictionary<string, object>>();
        // _clsAlive is a field and not a parameter because Classify reads it. It is only set for
        // the length of this loop and is cleared in the finally. Classify called from outside this
        // loop sees null and skips the keep-running check.
        _clsAlive = AliveKeys(mid);
        try {
            foreach (var x in J.A(rep, "procs").OfType<Dictionary<string, object>>()) {
                long pid = J.L(x, "pid");
                Dictionary<string, object> f; fByPid.TryGetValue(pid, out f);
                string[] cl = Classify(x, f);
                long vram; vby.TryGetValue(pid, out vram);
                string par = J.S(x, "parent"), pgs = J.B(x, "parentGone") ? "what started it has closed" : (string.IsNullOrEmpty(par) ? null : "started by " + par);
                rows.Add(J.N("pid", pid, "startMs", x["startMs"],
                    "name", Bare(J.S(x, "exe")), "exe", J.S(x, "exe"), "title", J.S(x, "title") ?? Bare(J.S(x, "exe")), "key", J.S(x, "key"),
                    "cls", cl[0], "why", cl[1], "what", WhatSafe(x),
                    "started", pgs, "cpu", x["cpu"], "mem", J.L(x, "mem"), "vram", vram, "ageSec", x["ageSec"],
                    "company", J.S(x, "company"), "path", J.S(x, "path"), "cmd", J.S(x, "cmd"),
                    "problem", f == null ? null : PoliceKindWord(J.S(f, "kind")) + ": " + J.S(f, "reason"),
                    "fid", f != null ? J.S(f, "fid") : null,
                    "alive", _clsAlive.Contains(J.S(x, "key") ?? "")));
            }
        } finally { _clsAlive = null; }
        return rows;
    }

    /// <summary>The kind word for the row's problem line - newly-seen entries get their own name.</summary>
    private static string PoliceKindWord(string k) {
        if (k == "leftover") return "Leftover";
        if (k == "never") return "Never-run";
        if (k == "stranger") return "New program";
        if (k == "startup") return "New startup entry";
        if ((k ?? "").StartsWith("double")) return "Double";
        return k;
    }

    /// <summary>The full, classified process list of one PC, sorted by memory or CPU, with group totals
    /// and the keep-running list.</summary>
    public async Task<Dictionary<string, object>> ProcsFull(string mid, string sort) {
        if (!Cfg.IsHub) return J.N("error", "only the main computer has the full lists");
        // An empty machine id means this computer.
        mid = string.IsNullOrEmpty(mid) ? Cfg.Id : mid;
        var rep = await FullReport(mid).ConfigureAwait(false);
        if (J.S(rep, "error") != null) return rep;
        var rows = ClassRows(mid, rep);
        IEnumerable<Dictionary<string, object>> ord = sort == "cpu"
            ? rows.OrderByDescending(x => Dbl(x, "cpu")).ThenByDescending(x => J.L(x, "mem"))
            : rows.OrderByDescending(x => J.L(x, "mem"));
        List<Dictionary<string, object>> list = ord.ToList();
        Func<string, Dictionary<string, object>> grp = c => {
            var g = list.Where(x => J.S(x, "cls") == c).ToList();
            // Group totals are taken from the already classified rows. The CPU sum is rounded to
            // one decimal place, for example 12.34 + 0.5 gives 12.8.
            return J.N("count", g.Count, "mem", g.Sum(x => J.L(x, "mem")), "cpu", Math.Round(g.Sum(x => Dbl(x, "cpu")), 1));
        };
        Dictionary<string, object> snap;
        _snaps.TryGetValue(mid, out snap);
        return J.N("ok", true, "id", mid, "name", MachineName(mid), "ts", Util.Iso(DateTime.Now),
            "count", list.Count, "procs", list.Cast<object>().ToArray(),
            "groups", J.N("essential", grp("essential"), "important", grp("important"), "optional", grp("optional")),
            "ram", snap != null ? J.D(snap, "ram") : null, "cpu", snap == null ? 0.0 : Dbl(snap, "cpu"),
            "gpus", snap != null ? J.A(snap, "gpus") : null,
            "autoClean", J.B(Policy, "autoClean"),
            "alive", AliveView(mid, rep, list),
            "aliveWorks", rep.ContainsKey("alive"));
    }

    /// <summary>The machine's own keep-running list, with each program's state RIGHT NOW - so the
    /// Optimize tab shows what will come back and what ValdeLio has had to restart lately, not just the
    /// edit box. Old-ValdeLio PCs get their edit list with an honest "does not restart" state.</summary>
    private object[] AliveView(string mid, Dictionary<string, object> rep, List<Dictionary<string, object>> rows) {
        var st = J.A(rep, "alive").OfType<Dictionary<string, object>>().ToList();
        return AliveFor(mid).Select(it => {
            var s = st.FirstOrDefault(x => string.Equals(J.S(x, "key"), J.S(it, "key"), StringComparison.OrdinalIgnoreCase));
            // Keys are compared ignoring case, while AliveKeys is looked up with Contains. Their
            // case rules may differ.
            var live = rows.Where(x => string.Equals(J.S(x, "key"), J.S(it, "key"), StringComparison.OrdinalIgnoreCase)).ToList();
            return J.N("key", J.S(it, "key"), "exe", J.S(it, "exe"), "title", J.S(it, "title") ?? Bare(J.S(it, "exe")),
                       "machine", J.S(it, "machine"), "all", J.S(it, "machine") == "*",
                       "by", J.S(it, "by"), "ts", J.S(it, "ts"),
                       "state", (s != null ? J.S(s, "state") : null) ?? (rep.ContainsKey("alive") ? (live.Count > 0 ? "running" : "starting") : (live.Count > 0 ? "running (old ValdeLio)" : "old ValdeLio")),
                       "detail", (s != null ? J.S(s, "detail") : null) ?? (rep.ContainsKey("alive") ? "" : "this PC runs an older ValdeLio - it restarts things after ValdeLio is updated there"),
                       "restarts", s != null ? J.L(s, "restarts") : 0L, "lastRestart", s != null ? J.S(s, "lastRestart") : null,
                       "mem", live.Sum(x => J.L(x, "mem")), "cpu", Math.Round(live.Sum(x => Dbl(x, "cpu")), 1), "count", live.Count);
        }).ToArray();
    }

    /// <summary>The owner tapped a colour - one tag for every PC (same program, same colour).</summary>
    public Dictionary<string, object> ProcsTag(Dictionary<string, object> b, string who) {
        string key = J.S(b, "key");
        if (string.IsNullOrEmpty(key)) return J.N("error", "no program given");
        string cls = J.S(b, "cls"), title = J.S(b, "title") ?? J.S(b, "exe") ?? key;   // auto | essential | important | optional
        lock (_otLk) {
            var tags = OptTags;
            if (_optTags == null) return J.N("error", "the saved colours can't be read right now - try again");
            // Removing the tag, or setting it to "auto", hands the program back to the rules. Any
            // class not in OptClasses is rejected before the file is touched.
            if (string.IsNullOrEmpty(cls) || cls == "auto") tags.Remove(key);
            else {
                if (!OptClasses.Contains(cls)) return J.N("error", "unknown colour " + cls);
                tags[key] = J.N("cls", cls, "title", title, "exe", J.S(b, "exe"), "by", who, "ts", Util.Iso(DateTime.Now));
            }
            // The file is written while the lock is still held, so two taps that land together
            // cannot interleave their writes. If the write fails, the tag stays changed in memory
            // but not on disk.
            try { Util.AtomicWrite(OptTagsFile, J.Str(tags)); }
            catch (Exception ex) { return J.N("error", ex.Message); }
        }
        // The classifier is asked for every row of the full list - last sweep's colours must not stick.
        foreach (var k in _fullRep.Keys.ToList()) _fullRep.TryRemove(k, out _);
        Log.W("OPTIMIZE: " + title + " marked " + (cls ?? "auto") + " by " + who);
        return J.N("ok", true, "msg", string.IsNullOrEmpty(cls) || cls == "auto"
            ? title + " goes back to ValdeLio's own colour"
            : title + " is now " + ClsWord(cls) + " on every PC");
    }

    /// <summary>Auto-clean on/off for "marked Can go = automatically stopped" - main computer only.</summary>
    public Dictionary<string, object> AutoCleanSet(bool on, string who) {
        PolicyEdit(p => p["autoClean"] = on);
        Log.W("OPTIMIZE: auto-clean " + (on ? "ON" : "OFF") + " by " + who);
        return J.N("ok", true, "autoClean", on,
            "msg", on ? "Auto-clean is on: leftovers marked Can go (green) are stopped by themselves after 10 minutes, on every PC. Your own programs and anything you opened are never auto-stopped."
                     : "Auto-clean is off: leftovers are only reported.");
    }
}
}
