/*
 * Every 15 seconds a WinForms timer fetches the police list on a worker thread, then back on the
 * UI thread opens an ExplainForm for each unseen id from "pending" and then "researched", with at
 * most three open at once. The static fields are shared by all ticks, so Start belongs on the UI
 * thread.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValdeLio
{
    public static class PolicePopup
    {
        static readonly HashSet<string> _shown = new HashSet<string>();
        static Timer _t; static volatile bool _busy; static int _open;
        static readonly bool[] _slotUsed = new bool[3];   // which of the three window slots are taken

        public static void Start()
        {
            // Later calls do nothing, so only one timer ever runs.
            if (_t != null) return;
            _t = new Timer { Interval = 15000 }; // 15s
            _t.Tick += (s, e) => Tick();
            _t.Start();
        }

        static void Tick()
        {
            // Skips the tick while a request is still out or all three slots are full.
            if (_busy || _open >= 3) return;
            _busy = true;
            // Failures become null, so t.Result below never throws.
            Task.Run(() => { try { return ApiC.Get("/api/police?full=0", 10000); } catch { return null; } })
                .ContinueWith(t =>
                {
                    _busy = false;
                    var r = t.Result;
                    if (r == null || J.B(r, "spoke", false) || J.S(r, "error", null) != null) return;
                    foreach (var f in J.A(r, "pending").OfType<Dictionary<string, object>>())
                    {
                        if (_open >= 3) break;
                        // Add returns false for a seen id, so each id opens once for the life of
                        // the process, even after its window closes.
                        var id = J.S(f, "id", null); if (id == null || !_shown.Add(id)) continue;
                        // The new window takes the first free slot index of 0 to 2.
                        _open++; int slot = System.Array.IndexOf(_slotUsed, false); _slotUsed[slot] = true; var w = new ExplainForm(f, true, slot);
                        // Closing frees the count and the slot for a later tick.
                        w.FormClosed += (_, __) => { _open--; _slotUsed[slot] = false; }; w.Show();
                    }
                    // Researched entries only get the slots that pending ones left free.
                    foreach (var f in J.A(r, "researched").OfType<Dictionary<string, object>>())
                    {
                        if (_open >= 3) break;
                        var id = J.S(f, "id", null); if (id == null || !_shown.Add(id)) continue;
                        _open++; int slot = System.Array.IndexOf(_slotUsed, false); _slotUsed[slot] = true; var w = new ExplainForm(f, true, slot);
                        w.FormClosed += (_, __) => { _open--; _slotUsed[slot] = false; }; w.Show();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
