/*
 * Carries out an owner's action on a program and lists or turns off the PC's autostart entries.
 * PoliceAct checks that actions aimed at a program have a key, then edits the shared policy
 * through PolicyEdit, sends a command to Police.HandleLocal on a worker thread, queues research or
 * renames an exe. Actions that break out of its switch are logged, and some mark the research
 * verdict as answered. StartupEntries reads Run registry subkeys, Startup folders and
 * non-Microsoft scheduled tasks into dictionaries keyed by a lowercase "kind|where|name" id. Under
 * the _pk lock, StartupScan takes its first result as a baseline and logs later additions once. It
 * then turns off, or in report mode only logs, entries that match never-run rules, and
 * DisableStartupFor does the same on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ValdeLio
{
public partial class Node
{
    /// <summary>
    /// Returns a result dictionary that holds "ok" and "msg" on success or "error" on failure; who
    /// is recorded as the actor in logs and policy items.
    /// </summary>
    public async Task<Dictionary<string, object>> PoliceAct(Dictionary<string, object> b, string who)
    {
        // A missing or empty "machine" falls back to this PC's Cfg.Id, so every later message and
        // local call has a target.
        string act = J.S(b, "act", null), machine = string.IsNullOrEmpty(J.S(b, "machine", null)) ? Cfg.Id : J.S(b, "machine", null), key = J.S(b, "key", null);
        // The display title prefers the title, then the exe name, then the raw key; it is used
        // only in messages and the log line.
        string title = J.S(b, "title", null) ?? J.S(b, "exe", null) ?? key;
        // Builds a fresh policy entry on each call, stamped with the current time and the caller;
        // here only keep-running uses it, and it overwrites "machine".
        Func<Dictionary<string, object>> item = () => new Dictionary<string, object> {{"key", key}, {"exe", J.S(b, "exe", null)}, {"title", J.S(b, "title", null)}, {"ts", Util.Iso(DateTime.Now)}, {"by", who}, {"machine", machine}};
        // Runs the local handler on the thread pool so its work does not block this async method;
        // its dictionary becomes h in several cases.
        Func<Dictionary<string, object>, Task<Dictionary<string, object>>> local = x => Task.Run(() => Police.HandleLocal(x, machine, who));
        // The list and logAction arguments are not read in the body; the only effect is the
        // note-seen call to the cleaner engine.
        Func<string, string, Task> note = async (list, logAction) =>
        {
            // a decision is the owner saying it to us - in the active engine. The cleaner
            // engine is NEVER asked a question - it only learns what this engine decided.
            if (J.S(Policy, "engine", null) != "cleaner")
            {
                // A failed call to the cleaner is swallowed, so the owner's action still succeeds
                // without that notice.
                try { await Cleaner.Call("note-seen", J.N("key", key)).ConfigureAwait(false); } catch { }
            }
        };
        // every action on a program needs a program id
        if (key == null && (act == "allow" || act == "allow-once" || act == "allow-once-research" || act == "always-stop" || act == "keep" || act == "once" || act == "many" || act == "unrule" || act == "keep-running" || act == "keep-running-off" || act == "keep-running-retry"))
            return J.N("error", "no program given");
        // Every case that breaks must assign h; cases that return directly skip the DeepAnswered
        // step and the final log line.
        Dictionary<string, object> h;
        switch (act)
        {
            case "away":
            {
                bool on = J.B(b, "on", false);
                // Read before the edit because switching away mode off removes awaySince, and
                // AwaySummary needs that start time.
                string since = J.S(Policy, "awaySince", null);
                // When the request matches the current state, nothing is written, so a repeated
                // "on" keeps the first awaySince.
                if (on == PoliceAway)
                    return J.N("ok", true, "away", on, "msg", on ? "Away mode is already on." : "Away mode is already off.");
                // Turning away mode on stamps the start time, and turning it off deletes it, so
                // the next on starts a fresh summary window.
                PolicyEdit(d => { d["away"] = on; if (on) d["awaySince"] = Util.Iso(DateTime.Now); else d.Remove("awaySince"); });
                if (on)
                {
                    Alert("info", "POLICE: AWAY mode on", "Set by " + who + ". New programs run without asking (they're asked about next time they start); programs on the never-run list are still stopped on every PC.", Cfg.Id, false, false);
                    h = J.N("ok", true, "away", true, "msg", "Away mode is on. Nothing pops up; new programs just run. Programs you told it to ALWAYS STOP are still stopped.");
                    break;
                }
                string summary = AwaySummary(since);
                Alert("info", "POLICE: back from AWAY", summary, Cfg.Id, false, false);
                h = J.N("ok", true, "away", false, "msg", "Welcome back. " + summary);
                break;
            }
            case "mode":
            {
                // Any value other than exactly "enforce", including null or a typo, selects
                // report-only.
                string md = J.S(b, "mode", null) == "enforce" ? "enforce" : "report";
                PolicyEdit(d => d["mode"] = md);
                await note("mode", "POLICE set to " + (md == "enforce" ? "ENFORCE" : "REPORT-ONLY")).ConfigureAwait(false);
                h = J.N("ok", true, "msg", "POLICE on " + MachineName(machine) + " is now " + (md == "enforce" ? "ENFORCE - automatic stops are on" : "REPORT-ONLY - it only shows what it would stop"));
                break;
            }
            case "allow":
                // Allow passes null as the target list, where keep passes "allowed"; both also
                // take the key out of the once and many lists.
                PolicyEdit(d => Police.MoveKey(d, key, null, "once", "many"));
                // Clears the pending question for this program through the local handler, with
                // "allowed" as the note.
                await local(J.N("act", "clear-pending", "key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null), "note", "allowed", "reason", "owner pressed ALLOW")).ConfigureAwait(false);
                h = J.N("ok", true, "msg", title + " is ALWAYS ALLOWED - POLICE will not ask about it again (on any PC)");
                break;
            case "allow-once":
            {
                // Allow-once changes no policy; the local handler decides, and the message is
                // replaced only when it reports ok.
                h = await local(J.N("act", "allow-once", "key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null))).ConfigureAwait(false);
                if (J.B(h, "ok", false)) h["msg"] = title + " may run this time - POLICE asks again the next time it starts";
                break;
            }
            case "allow-once-research":
            {
                // Same local allow-once as above; research is queued only if that succeeds.
                h = await local(J.N("act", "allow-once", "key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null))).ConfigureAwait(false);
                if (J.B(h, "ok", false))
                {
                    // Queues deep research with the process details from the request; a missing
                    // pid or startMs is sent as 0.
                    ExplainQueue(J.N("key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null), "path", J.S(b, "path", null), "company", J.S(b, "company", null), "parent", J.S(b, "parent", null), "signer", J.S(b, "signer", null), "machine", machine, "pid", J.L(b, "pid", 0L), "startMs", J.L(b, "startMs", 0L), "deep", true), MachineName(machine), true);
                    // When ClaudeProblem is set, the reason research may be delayed is added to
                    // the message.
                    h["msg"] = title + " may run this time, and ValdeLio is looking into it more deeply on the web" + (ClaudeProblem != null ? " (as soon as it can: " + ClaudeProblem + ")" : "") + ". You'll get a notice with the new verdict when the report is in (usually a few minutes).";
                    h["explain"] = ExplainGet(key, J.S(b, "exe", null));
                }
                break;
            }
            case "always-stop":
                // The policy edit happens before the stop, so the never rule stays even if
                // stopping the process fails.
                PolicyEdit(d => Police.MoveKey(d, key, "never", "once", "many"));
                {
                    // answer and disableStartup are forced to true and kind to "never", unlike a
                    // plain stop, which takes them from the request.
                    h = await local(J.N("act", "stop", "pid", J.L(b, "pid", 0L), "startMs", J.L(b, "startMs", 0L), "key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null), "answer", true, "disableStartup", true, "kind", "never", "reason", "owner pressed ALWAYS STOP")).ConfigureAwait(false);
                    if (J.B(h, "ok", false)) h["msg"] = J.S(h, "msg", null) + " - and it is on the never-run list now";
                    break;
                }
            case "stop":
                h = await local(J.N("act", "stop", "pid", J.L(b, "pid", 0L), "startMs", J.L(b, "startMs", 0L), "key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null), "answer", J.B(b, "answer", false), "kind", J.S(b, "kind", null), "reason", "owner pressed STOP")).ConfigureAwait(false);
                break;
            case "stop-extra":
                // stop-extra works on fid and crew rather than on a program, so it is not in the
                // list that requires a key.
                h = await local(J.N("act", "stop-extra", "fid", J.S(b, "fid", null), "key", key, "crew", J.B(b, "crew", false))).ConfigureAwait(false);
                break;
            case "keep":
                PolicyEdit(d => Police.MoveKey(d, key, "allowed", "once", "many"));
                await local(J.N("act", "clear-pending", "key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null), "note", "keep", "reason", "owner pressed KEEP (never touched)")).ConfigureAwait(false);
                h = J.N("ok", true, "msg", title + " is marked KEEP - POLICE will never touch it");
                break;
            case "once":
                // Only-one moves the key to the once list and out of never, allowed and many, so a
                // program is in at most one of these.
                PolicyEdit(d => Police.MoveKey(d, key, "once", "never", "allowed", "many"));
                await note("only one", "owner pressed ONLY ONE").ConfigureAwait(false);
                h = J.N("ok", true, "msg", title + " should run once - extra copies are stopped (in ENFORCE)");
                break;
            case "many":
                // Many-ok is the mirror of once: the key goes to many and out of once, never and
                // allowed.
                PolicyEdit(d => Police.MoveKey(d, key, "many", "once", "never", "allowed"));
                await note("many ok", "owner pressed MANY OK").ConfigureAwait(false);
                h = J.N("ok", true, "msg", title + " may run more than once");
                break;
            case "keep-running":
            {
                // put a program on the keep-running list: ValdeLio starts it again if it stops, and
                // the owner is told. for every PC (all) or just the one it was asked on
                string where = J.B(b, "all", false) ? "*" : machine;
                var it = item();
                it["machine"] = where;
                PolicyEdit(d => KeepRunningSet(d, key, it));
                await local(J.N("act", "clear-pending", "key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null), "note", "keep running", "reason", "owner put it on the keep-running list (" + (where == "*" ? "every PC" : MachineName(machine)) + ")")).ConfigureAwait(false);
                h = J.N("ok", true, "msg", title + " is on the keep-running list for " + (where == "*" ? "every PC" : MachineName(machine)) + ". If it stops, ValdeLio starts it again after 30 seconds (up to 3 tries, then it tells you). Police, Optimize and auto-clean never stop it.");
                // A null machine makes PeerVersionOld check every peer, which matches the "*"
                // case.
                string old = PeerVersionOld(where == "*" ? null : machine);
                // The older-version note is appended after a blank line only when some peer still
                // lacks support.
                if (old != null) h["msg"] = J.S(h, "msg", null) + "\n\n" + old;
                break;
            }
            case "keep-running-off":
            {
                bool all = J.B(b, "all", false);
                // The all flag decides whether the mark is removed for every PC or only for this
                // machine.
                PolicyEdit(d => KeepRunningOff(d, key, all));
                await note("keep running off", "taken off the keep-running list").ConfigureAwait(false);
                h = J.N("ok", true, "msg", title + " is off the keep-running list" + (all ? "" : " for " + MachineName(machine)) + " - ValdeLio won't restart it any more (it is still never stopped by Police or Optimize; use Change colour to change that).");
                break;
            }
            case "keep-running-retry":
            {
                // The retry is done by the local handler; the message changes only when it reports
                // ok.
                h = await local(J.N("act", "alive-retry", "key", key)).ConfigureAwait(false);
                if (J.B(h, "ok", false)) h["msg"] = "ValdeLio tries to start " + title + " again within 15 seconds.";
                break;
            }
            case "unrule":
            {
                string list = J.S(b, "list", null);
                // The list name is checked against PoliceLists, but RemoveKeyEverywhere clears the
                // key from every list; the name only appears in the reply.
                if (!PoliceLists.Contains(list)) return J.N("error", "unknown list " + list);
                PolicyEdit(d => Police.RemoveKeyEverywhere(d, key));
                await note("rule removed", "removed from the " + list + " list").ConfigureAwait(false);
                h = J.N("ok", true, "msg", title + " removed from the " + list + " list");
                break;
            }
            case "ack-startup":
            case "disable-startup":
                // These two take a startup entry id rather than a program key, and the act name is
                // passed through to the local handler unchanged.
                h = await local(J.N("act", act, "id", J.S(b, "id", null))).ConfigureAwait(false);
                break;
            case "undo":
            {
                // Looks up the logged action by logId in the last report stored for this machine;
                // with no report or no match, e stays null.
                _polRep.TryGetValue(machine, out var rep);
                Dictionary<string, object> e = rep == null ? null : J.A(rep, "log").OfType<Dictionary<string, object>>().FirstOrDefault(x => J.S(x, "id", null) == J.S(b, "logId", null));
                // The never rule is dropped only for a non-restart undo of a logged action that
                // has a key and is not a startup entry.
                if (J.S(b, "how", null) != "restart" && e != null && J.S(e, "key", null) != null && J.S(e, "kind", null) != "startup")
                {
                    string k = J.S(e, "key", null);
                    var it = J.N("key", k, "exe", J.S(e, "exe", null), "title", J.S(e, "title", null), "ts", Util.Iso(DateTime.Now), "by", who + " (undo)", "machine", machine);
                    PolicyEdit(d => Police.RemoveKeyEverywhere(d, k, "never"));
                }
                // The local undo runs in every case, whether or not the policy was edited above.
                h = await local(J.N("act", "undo", "logId", J.S(b, "logId", null), "how", J.S(b, "how", null))).ConfigureAwait(false);
                break;
            }
            // the owner: explain (think harder) / name (their name for a program)
            case "explain":
                // With "again", the stored explanation is forgotten first, so the queued research
                // starts from scratch.
                if (J.B(b, "again", false)) ExplainForget(key, J.S(b, "exe", null));   // ask once more, from scratch
                {
                    var explItem = J.N("key", key, "exe", J.S(b, "exe", null), "title", J.S(b, "title", null), "path", J.S(b, "path", null), "company", J.S(b, "company", null), "parent", J.S(b, "parent", null), "signer", J.S(b, "signer", null), "machine", machine);
                    ExplainQueue(explItem, MachineName(machine), true);
                    // Returns right away with the current explanation, so explain is neither
                    // logged nor marked answered.
                    return J.N("ok", true, "msg", "researching " + title, "explain", ExplainGet(key, J.S(b, "exe", null)), "claudeProblem", ClaudeProblem);
                }
            case "explain-get":
                return J.N("ok", true, "explain", ExplainGet(key, J.S(b, "exe", null)), "claudeProblem", ClaudeProblem);
            case "research-seen":
                // the owner saw the new verdict - forget it
                DeepAnswered(key, J.S(b, "exe", null));
                // research-seen returns without logging; DeepAnswered above is its only effect.
                return J.N("ok", true, "msg", "ok");
            case "name":
            {
                string exe = J.S(b, "exe", null), nm = (J.S(b, "title", null) ?? "").Trim();
                // The new name travels in the "title" field and must have at least two characters
                // after trimming; "A " is rejected.
                if (string.IsNullOrEmpty(exe) || nm.Length < 2) return J.N("error", "give the exe and a name");
                Names.Set(exe, nm);
                h = J.N("ok", true, "msg", exe + " is now called " + nm + " everywhere");
                break;
            }
            default:
                return J.N("error", "unknown police action " + act);
        }
        // Only these four actions settle a pending research verdict, and only when they succeeded.
        if (J.B(h, "ok", false) && (act == "allow" || act == "always-stop" || act == "stop" || act == "keep"))
            DeepAnswered(key, J.S(b, "exe", null));
        // Logs the message or, failing that, the error text, so failed actions are recorded too.
        Log.W("POLICE action by " + who + " on " + machine + ": " + act + " " + title + " -> " + (J.S(h, "msg", null) ?? J.S(h, "error", null)));
        return h;
    }
        // a keep-running mark that several PCs should treat as their own gets asked so: the
        // PCs on an older version don't look at it at all, so we say "older version on PC X"
        string PeerVersionOld(string machine)
        {
            // A peer whose report has no "alive" field is counted as running an older ValdeLio.
            // This PC is always left out. A null machine checks every peer, which is the "every
            // PC" case.
            var names = _polRep.Where(kv => kv.Key != Cfg.Id && (machine == null || kv.Key == machine) && !kv.Value.ContainsKey("alive")).Select(kv => J.S(kv.Value, "name", null) ?? kv.Key).ToList();
            // Builds singular or plural wording: one peer gives "X runs ... on it", and two give
            // "X, Y run ... on them".
            if (names.Count > 0) return "Note: " + string.Join(", ", names) + (names.Count == 1 ? " runs" : " run") + " an older ValdeLio, so the restarting starts there after ValdeLio is updated on " + (names.Count == 1 ? "it" : "them") + " (publish).";
            return null;
        }

    /// <summary>
    /// Resolves a machine id to a name: this PC's Cfg.Name, then a known peer's name, else the id
    /// itself.
    /// </summary>
    string MachineName(string id) { return id == Cfg.Id ? Cfg.Name : (Peers.TryGetValue(id, out var p) ? p.Name : id); }
    // ================= startup / logon entries =================
    static string DisabledDir { get { return Path.Combine(Paths.Data, "police", "startup-disabled"); } }

    /// <summary>
    /// The id is case-insensitive by lowercasing: kind "run", where "HKLM\Run", name "App" gives
    /// "run|hklm\run|app". Any kind other than run or folder is shown as a scheduled task.
    /// </summary>
    static Dictionary<string, object> StartupEntry(string kind, string where, string name, string cmd, string state = null)
    {
        string exe = ExeOf(cmd);
        return J.N("id", kind + "|" + where.ToLowerInvariant() + "|" + name.ToLowerInvariant(), "kind", kind, "kindName", kind == "run" ? "Run key" : (kind == "folder" ? "Startup folder" : "scheduled task"), "where", where, "name", name, "cmd", cmd, "exe", exe == null ? null : Path.GetFileName(exe), "exePath", exe, "state", state);
    }
    /// <summary>
    /// Extracts the program path from a command line after expanding environment variables: a
    /// quoted first token wins, then a known script or exe extension, then the first
    /// space-separated word.
    /// </summary>
    static string ExeOf(string cmd)
    {
        if (string.IsNullOrWhiteSpace(cmd)) return null;
        cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
        var m = Regex.Match(cmd, "^\"([^\"]+)\""); if (m.Success) return m.Groups[1].Value;
        // The lazy match stops at the first listed extension followed by whitespace or the end, so
        // "C:\Program Files\a.exe /s" gives "C:\Program Files\a.exe".
        m = Regex.Match(cmd, @"^(.+?\.(exe|bat|cmd|ps1|vbs|lnk|com))(\s|$)", RegexOptions.IgnoreCase); if (m.Success) return m.Groups[1].Value;
        // Without quotes or a known extension, the path is cut at the first space, so paths with
        // spaces are truncated here.
        return cmd.Split(' ')[0];
    }
    /// <summary>
    /// Non-shortcut files are returned unchanged; shortcuts are resolved through the WScript.Shell
    /// COM object, and any failure falls back to the .lnk path.
    /// </summary>
    static string LnkTarget(string file)
    {
        if (!file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return file;
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            try
            {
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { file });
                string target = Convert.ToString(sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null));
                string arg = Convert.ToString(sc.GetType().InvokeMember("Arguments", BindingFlags.GetProperty, null, sc, null));
                Marshal.ReleaseComObject(sc);
                // The target is quoted so that ExeOf's quoted branch picks it out even when
                // arguments follow.
                return string.IsNullOrEmpty(target) ? file : ("\"" + target + "\"" + (string.IsNullOrEmpty(arg) ? "" : " " + arg));
            }
            finally { Marshal.ReleaseComObject(sh); }
        }
        catch { return file; }
    }
    /// <summary>
    /// Splits one CSV line: a quote toggles quoted mode and is dropped, so "a,b","c" gives [a,b]
    /// and [c]. A doubled quote toggles twice and adds nothing.
    /// </summary>
    static List<string> Csv(string line)
    {
        var r = new List<string>(); var cur = new StringBuilder(); bool q = false; string s = line.TrimEnd('\r');
        for (int i = 0; i < s.Length; i++) { char c = s[i]; if (c == '"') q = !q; else if (c == ',' && !q) { r.Add(cur.ToString()); cur.Clear(); } else cur.Append(c); }
        r.Add(cur.ToString()); return r;
    }
    /// <summary>
    /// The folder and registry parts of the scan are wrapped in try blocks, so a hive, key or
    /// folder that cannot be read is skipped rather than failing the scan.
    /// </summary>
    public static List<Dictionary<string, object>> StartupEntries()
    {
        var res = new List<Dictionary<string, object>>();
        // Values are read without expanding environment names, so cmd keeps the raw text, and
        // ExeOf expands it when deriving the path.
        Action<RegistryKey, string> reg = (root, rootName) =>
        {
            foreach (string s in RunSubs)
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey(s))
                    {
                        // A Run subkey that does not exist is skipped.
                        if (k == null) continue;
                        foreach (string n in k.GetValueNames())
                            res.Add(StartupEntry("run", rootName + "\\" + s, n == "" ? "(default)" : n, Convert.ToString(k.GetValue(n, "", RegistryValueOptions.DoNotExpandEnvironmentNames))));
                    }
                }
                catch { }
            }
        };
        // The 64-bit view is opened explicitly, so the same keys are read whatever the bitness of
        // this process.
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) reg(root, "HKLM");
        // Only hives whose names start with S-1-5-21- and do not end in _Classes are scanned for
        // Run keys.
        using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            foreach (string sid in users.GetSubKeyNames().Where(x => x.StartsWith("S-1-5-21-") && !x.EndsWith("_Classes")))
                try { using (RegistryKey k = users.OpenSubKey(sid)) if (k != null) reg(k, "HKU\\" + sid); } catch { }
        var folders = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) };
        // Per-user Startup folders are built from every directory under C:\Users; folders that do
        // not exist are dropped below.
        try { foreach (string d in Directory.GetDirectories(@"C:\Users")) folders.Add(Path.Combine(d, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup")); } catch { }
        foreach (string folder in folders.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)))
        {
            try
            {
                // desktop.ini is skipped; every other file in a Startup folder counts as an entry.
                foreach (string f in Directory.GetFiles(folder).Where(x => !Path.GetFileName(x).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    res.Add(StartupEntry("folder", folder, Path.GetFileName(f), LnkTarget(f)));
            }
            catch { }
        }
        try
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Verbose, header-less CSV from schtasks; by position, column 1 is taken as the task
            // name, 8 as the command and 11 as the state.
            foreach (string line in Run("schtasks.exe", "/Query /FO CSV /V /NH").Split('\n'))
            {
                var p = Csv(line); if (p.Count < 12) continue;
                string task = p[1];
                // Rows whose name does not start with a backslash are ignored, and tasks under
                // \Microsoft\ are left out.
                if (!task.StartsWith(@"\")) continue;
                if (task.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                // A task name that appears on several rows is added only once, case-insensitively.
                if (!seen.Add(task)) continue;
                res.Add(StartupEntry("task", "Task Scheduler", task, p[8], p[11]));
            }
        }
        catch { }
        return res;
    }
    void StartupScan(bool enforce)
    {
        var now = StartupEntries();
        lock (_pk)
        {
            // On the first scan everything present becomes the baseline, so nothing already
            // installed is reported as new.
            if (!_pStartupBaselined)
            {
                foreach (var e in now) _pStartup[J.S(e, "id", null)] = e;
                _pStartupBaselined = true; _pDirty = true;
                PLog("baseline", "startup", null, now.Count + " startup entries on this PC are the starting point", "police", true);
            }
            // Cached so that DisableStartupFor can work without scanning again.
            _pStartupNow = now;
            // _pStartup is not updated with new entries, so the "startup|id" mark in _pWould keeps
            // each new entry from being logged on every scan.
            foreach (var e in now.Where(e => !_pStartup.ContainsKey(J.S(e, "id", null)) && !_pWould.Contains("startup|" + J.S(e, "id", null))))
            {
                _pWould.Add("startup|" + J.S(e, "id", null));
                PLog("new startup entry", "startup", J.N("title", J.S(e, "name", null), "exe", J.S(e, "exe", null), "key", J.S(e, "id", null)), J.S(e, "kindName", null) + ": " + J.S(e, "cmd", null), "police", true, "asking the owner");
            }
        }
        // The never rules are applied outside the lock, against the list just read.
        foreach (var rule in PList("never"))
            foreach (var e in now.Where(e => StartupMatches(e, J.S(rule, "key", null), J.S(rule, "exe", null))))
            {
                var it = J.N("title", J.S(rule, "title", null), "exe", J.S(rule, "exe", null), "key", J.S(rule, "key", null));
                // The seen mark includes the enforce flag, so an entry logged as "would disable"
                // in report mode is handled again once enforce is on.
                string seen = "never-startup|" + J.S(e, "id", null) + "|" + enforce;
                if (!_pWould.Add(seen)) continue;
                // Report-only mode logs what it would do and leaves the entry untouched.
                if (!enforce) { PLog("would disable", "never", it, "startup entry of a never-run program: " + J.S(e, "kindName", null) + " " + J.S(e, "name", null), "police (REPORT-ONLY)", true, "not changed - REPORT-ONLY mode"); continue; }
                var r = DisableEntry(e);
                PLog("disabled startup", "never", it, "startup entry of a never-run program: " + J.S(e, "kindName", null) + " " + J.S(e, "name", null), "police (ENFORCE)", J.B(r, "ok", false), J.S(r, "msg", null) ?? J.S(r, "error", null), J.N("startup", J.S(e, "id", null)));
            }
    }

    /// <summary>
    /// Matches by the program key computed from the entry's path. It also matches by exe name
    /// appearing in the command, unless that name matches Names.Runtime or the path lies under
    /// WinDir. A rule for "foo.exe" matches a cmd of "C:\Apps\foo.exe /tray".
    /// </summary>
    static bool StartupMatches(Dictionary<string, object> e, string key, string exe)
    {
        string path = J.S(e, "exePath", null);
        if (path == null) return false;
        string k = PKey(J.N("path", path, "name", Path.GetFileNameWithoutExtension(path)));
        if (key != null && string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return true;
        if (exe != null && !Names.Runtime.IsMatch(Path.GetFileNameWithoutExtension(exe)) && (J.S(e, "cmd", null) ?? "").IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0 && !path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    // turn off a never-run program's startup entries
    string DisableStartupFor(Dictionary<string, object> r, string who)
    {
        var done = new List<string>();
        // Prefers the list cached by the last scan and reads the entries fresh only when that list
        // is empty.
        var entries = _pStartupNow.Count > 0 ? _pStartupNow : StartupEntries();
        // The matches are collected into a list first, so disabling entries does not change what
        // is being enumerated.
        foreach (var e in entries.Where(e => StartupMatches(e, J.S(r, "key", null), J.S(r, "exe", null))).ToList())
        {
            var res = DisableEntry(e);
            if (J.B(res, "ok", false)) done.Add(J.S(e, "kindName", null) + " " + J.S(e, "name", null));
            PLog("disabled startup", "startup", r, J.S(e, "kindName", null) + " " + J.S(e, "name", null) + ": " + J.S(e, "cmd", null), who, J.B(res, "ok", false), J.S(res, "msg", null) ?? J.S(res, "error", null), J.N("startup", J.S(e, "id", null)));
        }
        // Joins only the entries that were turned off successfully; when none were, the result is
        // an empty string.
        return string.Join(", ", done);
    }
    /// <summary>
    /// Splits a "where" value produced above: "HKLM\X" gives the 64-bit LocalMachine base and sub
    /// "X", and "HKU\S-1-5-21-...\X" gives Users with the SID kept in sub. Folder and task
    /// locations give null with a null sub, and the caller must dispose the key it gets.
    /// </summary>
    static RegistryKey OpenHive(string where, out string sub)
    {
        sub = null;
        if (where.StartsWith("HKLM\\")) { sub = where.Substring(5); return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }
        if (where.StartsWith("HKU\\")) { sub = where.Substring(4); return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64); }
        return null;
    }
}
}
