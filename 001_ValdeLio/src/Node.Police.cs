using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValdeLio
{
    public partial class Node
    {
        private void PoliceTick()
        {
            // Fewer than 5 rows is taken as an incomplete scan; judging it could mark everything
            // missing as a closed parent or a stranger.
            List<Dictionary<string, object>> rows = WinCollector.LastRows;
            if (rows == null || rows.Count < 5) return;           // don't judge a half-done scan

            lock (_pk) PLoad();
            DateTime now = DateTime.Now;
            bool enforce = PoliceMode(Cfg.Id) == "enforce";
            bool away = PoliceAway;                               // owner said AWAY - decide strangers now
            // Cleared so the listening-port check is built at most once per tick and never reused
            // across ticks.
            _pListen = null;                                      // reset the once-per-check port list

            HashSet<string> keep  = PKeys("keep");                // NEVER touch
            // Keep-Alive targets are merged into keep, so they count as protected and are never
            // strangers or leftovers.
            keep.UnionWith(AliveKeys(Cfg.Id));                    // Keep-Alive targets are NEVER strangers
            HashSet<string> allow = PKeys("allow");
            HashSet<string> once  = PKeys("once");                // marked ONLY ONE
            HashSet<string> many  = PKeys("many");                // OK to run several copies
            // never-run list
            List<Dictionary<string, object>> never = PList("never");

            Dictionary<int, Dictionary<string, object>> byPid = new Dictionary<int, Dictionary<string, object>>();
            foreach (Dictionary<string, object> r in rows) byPid[(int)r["pid"]] = r;

            foreach (Dictionary<string, object> rw in rows)
                rw["key"] = PKey(rw);

            HashSet<int> prot = new HashSet<int>(rows.Where(r => PProtected(r, keep)).Select(r => (int)r["pid"]));

            // ---- parentage tracker (must hold across ticks) ---------------
            // protection flows DOWN the tree, one level per pass
            for (int pass = 0, grew = 1; grew > 0 && pass < 8; pass++)
            {
                grew = 0;
                foreach (Dictionary<string, object> r in rows)
                {
                    int pid = (int)r["pid"]; int ppid = Convert.ToInt32(r["ppid"]);
                    if (prot.Contains(pid) || ppid == 0 || !prot.Contains(ppid)) continue;
                    Dictionary<string, object> pr;
                    // A child inherits protection only if its parent started no later than one
                    // second after it, so a re-used parent pid does not pass protection to a
                    // stranger; an unknown (0) start time on either side passes. Each pass adds
                    // one tree level; at most 8 passes, and the loop ends early once a pass adds
                    // nothing.
                    if (byPid.TryGetValue(ppid, out pr) && 
                        (StartMs(pr) == 0 || StartMs(r) == 0 || StartMs(pr) <= StartMs(r) + 1000)) { prot.Add(pid); grew++; }
                }
            }
            // System protection is added after the downward spread, so system processes are never
            // a source of inherited protection.
            foreach (Dictionary<string, object> r in rows)
                if (SysProtected(r)) prot.Add((int)r["pid"]);

            foreach (Dictionary<string, object> r in rows)
            {
                int pid = (int)r["pid"]; int ppid = Convert.ToInt32(r["ppid"]);
                long start = StartMs(r);

                Dictionary<string, object> parent = null;
                // The parent counts as alive only if it started no more than one second after the
                // child; a pid whose owner started later has been re-used by an unrelated process.
                // A start time of 0, the parent's or the child's, means unknown and is given the
                // benefit of the doubt.
                bool parentAlive = ppid == 0 ||
                    (byPid.TryGetValue(ppid, out parent) &&
                        (StartMs(parent) == 0 || start == 0 || !(StartMs(parent) > start + 1000)));

                PInfo info;
                // A pid alone is not an identity: the stored start time must match too, so a
                // re-used pid is judged afresh and does not inherit the old process's parent data.
                if (!_pPar.TryGetValue(pid, out info) || info.Start != start)
                {
                    // first sighting, or the pid was re-used by a new process -> re-judge
                    info = new PInfo { Start = start, Ppid = ppid };
                    // Parent title, exe and protection are captured at first sighting because once
                    // the parent dies its row is gone; later ticks can only read them from here.
                    if (parentAlive && parent != null) { info.Known = true; info.ParTitle = J.S(parent, "title"); info.ParExe = J.S(parent, "exe"); info.ParProt = prot.Contains(ppid); }
                    _pPar[pid] = info;
                }

                // GoneAt is stamped only on the first tick the parent is missing and cleared as
                // soon as it is seen again, so the orphan age counts from the first absence, not
                // from the latest tick.
                if (parentAlive) info.GoneAt = DateTime.MinValue;
                else if (info.GoneAt == DateTime.MinValue) info.GoneAt = now;

                r["prot"] = prot.Contains(pid);
                r["parentGone"] = !parentAlive;
                // a genuinely orphaned child keeps the title its dead parent was last seen with
                r["parent"] = parentAlive ? (parent != null ? J.S(parent, "title") : null) : info.ParTitle;
                r["goneMin"] = (!parentAlive && info.Known)
                               ? Math.Round((now - info.GoneAt).TotalMinutes, 1)
                               : null;
            }
            // forget pids that are no longer running
            foreach (int k in _pPar.Keys.Where(k => !byPid.ContainsKey(k)).ToList()) _pPar.Remove(k);

            // ---- build the list -------------------------------------------
            List<Dictionary<string, object>> find = new List<Dictionary<string, object>>();
            HashSet<int> dupPids = new HashSet<int>();

            // ============================================================
            //  NEVER-RUN ITEMS.
            //  A program on the never-run list is stopped AND whatever starts it is disabled,
            //  so it does not simply come back. A protected program is listed but not touched.
            // ============================================================
            foreach (Dictionary<string, object> r in rows)
            {
                Dictionary<string, object> nv = never.FirstOrDefault(x =>
                    string.Equals(J.S(x, "key"), J.S(r, "key"), StringComparison.OrdinalIgnoreCase));
                if (nv == null) continue;

                bool guarded = (bool)r["prot"];
                int pid = (int)r["pid"];
                find.Add(Finding("never", r,
                    guarded
                      ? "on the never-run list, but protected - not touched"
                      : "on the never-run list" + (J.S(nv, "by") != null ? " (" + J.S(nv, "by") + ")" : ""),
                    guarded ? "nothing (protected)" : "stop + disable its startup",
                    !guarded, new[] { pid }));

                if (guarded) continue;
                // Runs automatically in enforce mode or while the owner is away; otherwise PAuto
                // is handed the action without the auto flag.
                PAuto(enforce || away, "never", r, "on the never-run list", new Func<string>(() =>
                    {
                        string stopNote = StopOne(r);
                        string startNote = DisableStartupFor(r, "police (never-run)");
                        // An empty note from DisableStartupFor means nothing was disabled and adds
                        // no text.
                        return stopNote + (startNote.Length > 0 ? "; startup disabled: " + startNote : "");
                    }));
            }

            // ============================================================
            //  DOUBLES
            // ============================================================
            List<Dictionary<string, object>> doubles = WinCollector.Dups(rows).OfType<Dictionary<string, object>>().ToList();
            // 1) copies of the SAME program - the PC should run it once, not several times
            foreach (Dictionary<string, object> d in doubles)
            {
                // Only pids still present this tick are kept; fewer than two means the double
                // already resolved itself.
                List<int> ok = J.A(d, "pids").Select(x => Convert.ToInt32(x)).Where(x => byPid.ContainsKey(x)).ToList();
                if (ok.Count < 2) continue;                  // the state changed - no verdict
                foreach (int p in ok) dupPids.Add(p);

                int keepPid = KeepOf(ok, byPid, J.S(d, "key"));   // one survives
                Dictionary<string, object> keepRow = byPid[keepPid];
                string dkey = "rule:" + J.S(d, "group") + ":" + J.S(d, "key");
                var extras = ok.Where(x => x != keepPid);
                // If every copy but the kept one is protected, nothing is stopped and the entry
                // points to STOP EXTRA instead.
                bool allProt = extras.All(prot.Contains);
                find.Add(Finding("double", keepRow,
                    J.S(d, "group") + (string.IsNullOrEmpty(J.S(d, "key")) ? "" : " :" + J.S(d, "key")) +
                    " should run once - " + ok.Count + " copies",
                    allProt ? "nothing (crew program - use STOP EXTRA)"
                            : "keep pid " + keepPid + ", stop " + (ok.Count - 1),
                    false, ok.ToArray()));
                // keepPid and fid are added after PF, which does not take them; fid is the stable
                // id the UI uses for this finding.
                find[find.Count - 1]["keepPid"] = keepPid;
                find[find.Count - 1]["fid"] = dkey;
            }
            // 2) the same program twice - the same key, running side by side
            foreach (IGrouping<string, Dictionary<string, object>> g in rows.GroupBy(r => J.S(r, "key"), StringComparer.OrdinalIgnoreCase))
            {
                List<Dictionary<string, object>> grp = g.ToList();
                if (grp.Count < 2 || many.Contains(g.Key)) continue;
                // A program already reported as a rule double is skipped, so one problem gives one
                // line.
                if (grp.Any(m => dupPids.Contains((int)m["pid"]))) continue;   // already listed - one problem, one line
                if (grp.All(m => (bool)m["prot"])) continue;
                if (grp.All(SysDir)) continue;                  // OS utilities, not a crew
                HashSet<int> settled = new HashSet<int>(grp.Select(m => (int)m["pid"]));
                // Copies whose parent is another copy of the same key are children of that
                // program, not separate runs; only the rest count. For example, a parent plus two
                // of its own children leaves one lost copy, and no double.
                List<Dictionary<string, object>> lost = grp.Where(m => !settled.Contains(Convert.ToInt32(m["ppid"]))).ToList();
                if (lost.Count < 2) continue;
                bool isOnce = once.Contains(g.Key);
                // For programs not marked ONLY ONE, a double is suggested only when at least two
                // copies older than 120 seconds share the same normalized command line; the
                // largest such group is reported.
                IGrouping<string, Dictionary<string, object>> settleG = isOnce
                    ? null
                    : lost.Where(t => Age(t) > 120)
                         .GroupBy(t => NormCmd(WinCollector.FullCmd((int)t["pid"])))
                         .Where(x => x.Key.Length > 0 && x.Count() > 1)
                         .OrderByDescending(x => x.Count()).FirstOrDefault();
                if (!isOnce && settleG == null) continue;
                List<Dictionary<string, object>> settle = isOnce ? lost : settleG.ToList();
                List<int> ok = settle.Select(m => (int)m["pid"]).ToList();
                int keepPid = KeepOf(ok, byPid, null);
                Dictionary<string, object> keepRow = byPid[keepPid];
                // Action is only taken for ONLY ONE programs, and only if at least one extra copy
                // is not protected.
                bool act = isOnce && ok.Where(x => x != keepPid).Any(x => !prot.Contains(x));
                find.Add(Finding(isOnce?"double":"double?", keepRow,
                    isOnce ? "marked ONLY ONE - " + ok.Count + " copies" : ok.Count + " copies with the same command line",
                    isOnce ? "keep pid " + keepPid + ", stop " + (ok.Count - 1) : "ask (ONLY ONE / MANY OK)",
                    act, ok.ToArray()));
                find[find.Count - 1]["keepPid"] = keepPid;
                find[find.Count - 1]["fid"] = "key:" + g.Key;
                if (act)
                {
                    // acted on only once the same double has been seen on two ticks
                    int ticks; _pDupTicks.TryGetValue(g.Key, out ticks); _pDupTicks[g.Key] = ++ticks;
                    if (ticks >= 2)
                    {
                        foreach (int ask in ok.Where(x => x != keepPid && !prot.Contains(x)))
                        {
                            Dictionary<string, object> extra = byPid[ask];
                            PAuto(enforce, "double", extra, "extra copy (kept pid " + keepPid + ")",
                                  new Func<string>(() => StopOne(extra)));
                        }
                    }
                }
            }
            // the tick count is cleared together with the double
            foreach (string dKey in _pDupTicks.Keys.Where(k => !find.Any(f => J.S(f, "fid") == "key:" + k)).ToList())
                _pDupTicks.Remove(dKey);

            // ============================================================
            //  LEFTOVERS.
            //  A live, non-protected process whose parent has been GONE for at least two
            //  minutes. A known worker that has been orphaned for five minutes and listens
            //  on no port is stopped; anything else is asked about.
            // ============================================================
            foreach (Dictionary<string, object> r in rows)
            {
                if (!(bool)r["parentGone"] || (bool)r["prot"]) continue;
                if (keep.Contains(J.S(r, "key"))) continue;
                PInfo pi;
                // Only orphans whose parent was seen alive are leftovers; a process whose parent
                // was already missing at first sighting has nothing known about it.
                if (!_pPar.TryGetValue((int)r["pid"], out pi) || !pi.Known) continue;
                double gmin = (now - pi.GoneAt).TotalMinutes;
                if (gmin < 2) continue;                       // grace - the parent may close normally
                bool worker = PoliceWorker.IsMatch(Bare(r));
                // Stopped automatically only when it matches the worker pattern, has been orphaned
                // at least 5 minutes and listens on no port; everything else is asked about.
                bool autoStop = worker && gmin >= 5 && !Listening((int)r["pid"]);
                var lo = Finding("leftover", r, "its parent " + (pi.ParTitle ?? "?") + " (" + pi.ParExe + ") closed " + Math.Round(gmin) + " min ago",
                            autoStop ? "stop" : (worker ? "ask (it listens on a port)" : "ask (STOP / KEEP)"), autoStop, new[] { (int)r["pid"] });
                // the exact title of the closed parent, for leftover entries only
                lo["parentTitle"] = pi.ParTitle;
                find.Add(lo);
                if (autoStop) PAuto(enforce, "leftover", r,
                                "parent " + pi.ParTitle + " closed " + Math.Round(gmin) + " min ago",
                                new Func<string>(() => StopOne(r)));
            }


            // ---- Remember Me + ask --------------------------------------
            lock (_pk)
            {
                // On the first run every running program is recorded as already seen, so only
                // programs appearing afterwards are treated as strangers.
                if (!_pBaselined)
                {
                    // first run: what is happening right now is the starting point
                    foreach (Dictionary<string, object> r in rows)
                        _pSeen[J.S(r, "key")] = J.N(
                            "title", J.S(r, "title"), "exe", J.S(r, "exe"),
                            "first", Util.Iso(now), "baseline", true);
                    _pBaselined = true; _pDirty = true;
                    PLog("baseline", "stranger", null,
                        rows.Count + " processes / " + _pSeen.Count + " programs on this PC are the starting point - only programs after this are strangers",
                        "police", true, null, null);
                }

                HashSet<string> present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Dictionary<string, object> r in rows)
                {
                    string key = J.S(r, "key"); present.Add(key);
                    if (_pSeen.ContainsKey(key)) continue;                 // seen before - Remember Me
                    // Protected, system-folder and allowed programs are remembered silently
                    // without ever being asked about.
                    if ((bool)r["prot"] || SysDir(r) || allow.Contains(key))
                    { _pSeen[key] = J.N("title", J.S(r, "title"), "exe", J.S(r, "exe"), "first", Util.Iso(now), "auto", true); _pDirty = true; continue; }

                    int n; _pCand.TryGetValue(key, out n); _pCand[key] = ++n;
                    // A new key must be present on two ticks in a row; _pCand is cleared for keys
                    // that vanish, so a short-lived process is never asked about.
                    if (n < 2) continue;                                    // wait 2 ticks to steady

                    if (away)
                    {
                        // the owner said AWAY - this stranger is allowed and remembered
                        _pSeen[key] = J.N("title", J.S(r, "title"), "exe", J.S(r, "exe"), "first", Util.Iso(now), "once", true, "away", true);
                        _pDirty = true;
                        PLog("allowed while away", "stranger", r,
                            "first time seen on " + Cfg.Name + " while you were away - let it run; asks again next time it starts", "police (AWAY)", true, null, null);
                    }
                    else
                    {
                        // Recording the key as seen before queuing it means the owner is asked
                        // once, even if the program stops and starts again.
                        _pSeen[key] = J.N("title", J.S(r, "title"), "exe", J.S(r, "exe"), "first", Util.Iso(now));   // queued: asked ONCE
                        _pPending[key] = J.N(
                            "id", Cfg.Id + "|" + key, "machine", Cfg.Id, "key", key,
                            "title", J.S(r, "title"), "exe", J.S(r, "exe"), "path", J.S(r, "path"),
                            "company", J.S(r, "company"), "pid", r["pid"], "startMs", StartMs(r),
                            "cmd", J.S(r, "cmd"), "parent", J.S(r, "parent"),
                            "first", Util.Iso(now),
                            "signer", J.S(r, "path") == null ? null : Signer(J.S(r, "path")));
                        _pDirty = true;

                        PLog("new program", "stranger", r, "first time seen on " + Cfg.Name
                            + " (parent " + (J.S(r, "parent") ?? "?") + ")", "police", true, "asking the owner", null);
                    }
                }
                foreach (string k in _pCand.Keys.Where(k => !present.Contains(k)).ToList()) _pCand.Remove(k);

                // AWAY switched on WHILE strangers were already waiting - let those run too and
                // ask again next time they start. They also drop out of the backlog question.
                if (away)
                {
                    foreach (var kv in _pPending.ToList())
                    {
                        Dictionary<string, object> seen;
                        // The goneAt stamp is removed so the one-minute forget timer starts fresh
                        // from when the program is next missing.
                        if (_pSeen.TryGetValue(kv.Key, out seen)) { seen["once"] = true; seen["away"] = true; seen.Remove("goneAt"); }
                        _pPending.Remove(kv.Key); _pDirty = true;
                        PLog("allowed while away", "stranger",
                            J.N("title", J.S(kv.Value, "title"), "exe", J.S(kv.Value, "exe"), "key", kv.Key),
                            "was waiting for an answer when AWAY was switched on - let it run; asks again next time it starts",
                            "police (AWAY)", true, null, null);
                    }
                }

                // a program let run once is forgotten a minute after it is gone, so it is asked about again
                foreach (var kv in _pSeen.Where(kv => J.B(kv.Value, "once")).ToList())
                {
                    // A program since allowed or kept stays remembered for good: the once flag is
                    // dropped.
                    if (allow.Contains(kv.Key) || keep.Contains(kv.Key)) { kv.Value.Remove("once"); kv.Value.Remove("goneAt"); _pDirty = true; continue; }
                    if (present.Contains(kv.Key)){ if (kv.Value.Remove("goneAt")) _pDirty = true; continue; }
                    DateTime gg;
                    // The first tick a once-allowed program is missing only stamps goneAt; it is
                    // forgotten one minute later, so it is asked about again on its next start.
                    if (J.S(kv.Value, "goneAt") == null || !DateTime.TryParse(J.S(kv.Value, "goneAt"), out gg))
                    { kv.Value["goneAt"] = Util.Iso(now); _pDirty = true; continue; }
                    if ((now - gg).TotalMinutes >= 1) { _pSeen.Remove(kv.Key); _pDirty = true; }
                }
                // Pending questions the owner has already answered through allow, never or keep
                // are withdrawn.
                foreach (string k in _pPending.Keys.Where(k => allow.Contains(k) ||
                         never.Any(n => string.Equals(J.S(n, "key"), k, StringComparison.OrdinalIgnoreCase)) ||
                         keep.Contains(k)).ToList())
                { _pPending.Remove(k); _pDirty = true; }

                // one entry per stranger, however many copies
                foreach (var p in _pPending.Values)
                {
                    // Only the first running copy supplies pid and start time, so each stranger is
                    // one entry however many copies run.
                    Dictionary<string, object> r = rows.FirstOrDefault(x => string.Equals(J.S(x, "key"), J.S(p, "key"), StringComparison.OrdinalIgnoreCase));
                    if (r != null) { p["pid"] = r["pid"]; p["startMs"] = StartMs(r); p["running"] = true; } else { p["running"] = false; }
                    find.Add(J.N("kind", "stranger", "key", J.S(p, "key"), "title", J.S(p, "title"),
                                 "exe", J.S(p, "exe"), "path", J.S(p, "path"),
                                 "pids", r == null ? new object[0] : new object[] { r["pid"] },
                                 "reason", "first time seen " + (J.S(p, "first") ?? "").Replace("T", " ") + (r == null ? " (not running now)" : ""),
                                 "would", "ask (STOP / ALLOW ONCE / ALWAYS ALLOW / ALWAYS STOP)",
                                 "auto", false, "fid", "stranger:" + J.S(p, "key"),
                                 "id", J.S(p, "id"), "startMs", p["startMs"]));
                }

                // a new startup entry waits for an answer
                foreach (Dictionary<string, object> e in _pStartupNow.Where(e => !_pStartup.ContainsKey(J.S(e, "id"))))
                    find.Add(J.N("kind", "startup", "fid", "startup:" + J.S(e,"id"), "id", J.S(e, "id"), "title", J.S(e, "name"), "exe", J.S(e, "exe"), "path", J.S(e, "cmd"),
                                 "pids", new object[0], "reason", "new startup entry: " + J.S(e, "kindName") + " - " + J.S(e, "where"), "would", "ask (ALLOW / DISABLE)", "auto", false));
            }

            // ---- the startup register, scanned every 5 minutes in the background --
            if (now >= _pNextStartup && !_pScanning)
            {
                // The flag and the next time are set before the task starts, so a slow scan cannot
                // be launched twice; finally clears the flag even if the scan throws.
                _pScanning = true;
                _pNextStartup = now.AddMinutes(5);
                Task.Run(() => { try { StartupScan(enforce); } catch (Exception e) { Log.W("police: startup scan: " + e.Message); } finally { _pScanning = false; } });
            }

            // what police saw and did
            _pFind = find; _pRows = rows;

            // ---- keep running: restart what should be running ---
            try { AliveTick(rows, now); }
            catch (Exception e) { Log.W("keep running: " + e.GetBaseException().Message); }

            // Saved under the same lock as the load at the start, so changes made this tick to
            // seen, pending and candidate data are kept.
            lock (_pk) PSave(false);
        }
    }
}
