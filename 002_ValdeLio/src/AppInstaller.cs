/*
 * Polls the hub every 5 s for app-install jobs and installs each APK over adb on the device whose
 * PeerId matches the job's peer, reporting each step back to the hub. A job whose device has no
 * adb target is marked failed with the fallback flag set. The busy flag keeps ticks from
 * overlapping, since one install may run for up to 5 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ValdeLio
{
    // Phone-app updates: polls the hub for install jobs and adb-installs the APK on the
    // job's phone (no Android prompts); a phone adb can't reach falls back to Android's installer.
    public static class AppInstaller
    {
        static Timer _t;
        static int _busy;

        public static void Start()
        {
            if (!Adb.Available || _t != null) return;
            _t = new Timer(delegate { Tick(); }, null, 5000, 5000);
        }

        static void Tick()
        {
            // A tick that finds the previous one still running returns at once.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                foreach (Dictionary<string, object> j in J.A(ApiC.Post("/api/app-jobs", J.N(), 8000), "jobs").OfType<Dictionary<string, object>>())
                {
                    string id = J.S(j, "id");
                    string peer = J.S(j, "peer");
                    string apk = J.S(j, "apk");
                    ADev d = Adb.Devices.FirstOrDefault(x => x.PeerId == peer);
                    if (d == null || d.Target == null)
                    {
                        State(id, "failed", "adb can't reach " + (J.S(j, "phone") ?? peer) + " from the main computer - use Android's installer instead", true);
                        continue;
                    }
                    State(id, "installing", "installing " + J.S(j, "version") + " over adb (" + d.Via + ")", false);
                    Adb.Log("app update: adb -s " + d.Target + " install -r " + apk);
                    // preserve the foreground: relaunch only if it was foreground
                    bool was = Adb.ShOn(d, "dumpsys activity activities | grep -m1 mResumedActivity", 10000).Out.Contains("com.norlafen.valdelio");
                    Adb.Result r = Adb.CmdOn(d, "install -r " + Adb.Q(apk), 300000);
                    // Success is decided by "Success" in the output, not by the exit code.
                    if (r.Out.Contains("Success"))
                    {
                        if (was) Adb.ShOn(d, "am start -n com.norlafen.valdelio/.MainActivity --ez updated true", 15000);
                        State(id, "done", "installed " + J.S(j, "version") + " on " + d.Label + " (no prompts)", false);
                    }
                    else State(id, "failed", "adb install failed: " + r.ToString().Split('\n').Last().Trim(), true);
                }
            }
            catch (Exception e) { Adb.Log("app update: " + e.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        static void State(string id, string state, string msg, bool fallback)
        {
            // Hub errors are swallowed so one failed report does not abort the job loop; the state
            // is logged either way.
            try { ApiC.Post("/api/app-jobs/state", J.N("id", id, "state", state, "msg", msg, "fallback", fallback), 8000); }
            catch { }
            Adb.Log("app update job " + id + ": " + state + " - " + msg);
        }
    }
}
