using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValdeLio
{
    public static class PolicePopup
    {
        /// <summary>
        /// Ids are never removed, so each finding shows at most once per process.
        /// </summary>
        static readonly HashSet<string> _shown = new HashSet<string>();
        static Timer _t; static volatile bool _busy; static int _open;

        public static void Start()
        {
            if (_t != null) return;
            _t = new Timer { Interval = 15000 }; // 15s
            _t.Tick += (s, e) => Tick();
            _t.Start();
        }

        static void Tick()
        {
            // _busy stops a slow request from overlapping the next tick, and nothing is fetched
            // while three windows are open.
            if (_busy || _open >= 3) return;
            _busy = true;
            // The continuation runs on the UI synchronization context, so _open, _shown and the
            // forms are only touched on the UI thread. The catch turns a failed request into null,
            // so t.Result never throws.
            Task.Run(() => { try { return ApiC.Get("/api/police?full=0", 10000); } catch { return null; } })
                .ContinueWith(t =>
                {
                    _busy = false;
                    var r = t.Result;
                    if (r == null || J.B(r, "spoke", false) || J.S(r, "error", null) != null) return;
                    foreach (var f in J.A(r, "pending").OfType<Dictionary<string, object>>())
                    {
                        if (_open >= 3) break;
                        var id = J.S(f, "id", null); if (id == null || !_shown.Add(id)) continue;
                        // _open - 1 gives the new window a slot index of 0 to 2.
                        _open++; var w = new ExplainForm(f, true, _open - 1);
                        w.FormClosed += (_, __) => _open--; w.Show();
                    }
                    foreach (var f in J.A(r, "researched").OfType<Dictionary<string, object>>())
                    {
                        if (_open >= 3) break;
                        var id = J.S(f, "id", null); if (id == null || !_shown.Add(id)) continue;
                        _open++; var w = new ExplainForm(f, true, _open - 1);
                        w.FormClosed += (_, __) => _open--; w.Show();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
