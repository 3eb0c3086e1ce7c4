/*
 * Draws each device's monitors as rectangles scaled to fit the panel, and lets the left mouse drag
 * any device except this PC. Each paint recomputes the scale `_k` and offsets `_ox`/`_oy` from the
 * bounds of all monitors, except while a drag is active. Mouse down picks a device, mouse move
 * shifts it by the pixel delta divided by `_k`, and mouse up snaps its edges to the other devices
 * and calls `Roam.SaveSoon`.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace ValdeLio
{
    // The visual cross-screen model - each device becomes rectangles sized to its monitors.
    // Drag the other devices to arrange them next to this PC.
    public class RoamCanvas : Panel
    {
        /// <summary>
        /// The device being dragged, or null; while it is set, `Fit` leaves the scale alone so
        /// moves stay consistent.
        /// </summary>
        Roam.Dev _drag;
        /// <summary>
        /// `_grab` is the mouse position at press, and `_gx`/`_gy` are the device position at
        /// press; `_k` converts layout units to pixels.
        /// </summary>
        PointF _grab;
        double _gx, _gy, _ox, _oy = 0, _k = 0.10;

        public RoamCanvas()
        {
            DoubleBuffered = true;
            BackColor = Th.Panel;
            ResizeRedraw = true;
        }

        void Fit(Roam.Dev[] ds)
        {
            if (_drag != null) return;                       // never fit (and jump) while dragging
            var all = ds.SelectMany(d => d.LMons()).ToList(); if (all.Count == 0) return;
            double x0 = all.Min(r => r.X), y0 = all.Min(r => r.Y);
            double x1 = all.Max(r => r.X + r.W), y1 = all.Max(r => r.Y + r.H);
            double pad = Th.Px(30);
            // The smaller axis ratio wins so the whole layout fits inside the padding;
            // `Math.Max(1, …)` prevents division by zero on an empty extent. Example: width 800,
            // pad 30 and extent 4000 give 740/4000 = 0.185.
            _k = Math.Min((Width - 2 * pad) / Math.Max(1, x1 - x0), (Height - 2 * pad) / Math.Max(1, y1 - y0));
            // A panel narrower than twice the padding makes the ratio non-positive, so a small
            // fixed scale is used instead.
            if (_k <= 0) _k = 0.05;
            // Centres the scaled bounding box; subtracting `x0 * _k` puts the leftmost monitor at
            // the box's left edge.
            _ox = pad + (Width - 2 * pad - (x1 - x0) * _k) / 2 - x0 * _k;
            _oy = pad + (Height - 2 * pad - (y1 - y0) * _k) / 2 - y0 * _k;
        }

        RectangleF Scr(Roam.RectD r) { return new RectangleF((float)(_ox + r.X * _k), (float)(_oy + r.Y * _k), (float)(r.W * _k), (float)(r.H * _k)); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            var ds = Roam.Devs; Fit(ds);
            var focus = Roam.Current;
            using (var f = Th.MonoSafe(9f)) using (var fs = Th.MonoSafe(8f))
            {
                for (int di = 0; di < ds.Length; di++)
                {
                    var d = ds[di];
                    var c = d.Kind == "self" ? Th.Cyan : d.Kind == "pc" ? Th.Magenta : Th.Green;
                    if (d.Kind != "self" && !d.Up) c = Th.Muted;         // a device that is not linked reads muted
                    // The focused device is highlighted, and this PC is highlighted when nothing
                    // has focus.
                    bool isCur = ReferenceEquals(focus, d) || (focus == null && d.Kind == "self");
                    foreach (var m in d.LMons())
                    {
                        var r = Scr(m);
                        using (var b = new SolidBrush(Color.FromArgb(isCur ? 70 : 35, c))) g.FillRectangle(b, r);
                        using (var pen = new Pen(c, isCur ? 3f : 1.5f)) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    }
                    var lm = d.LMons(); if (lm.Count == 0) continue;
                    // Label position comes from the union of this device's monitors, so it sits at
                    // their top-left corner.
                    var o = Scr(new Roam.RectD(lm.Min(r => r.X), lm.Min(r => r.Y), lm.Max(r => r.X + r.W) - lm.Min(r => r.X), lm.Max(r => r.Y + r.H) - lm.Min(r => r.Y)));
                    var label = (di + 1) + "  " + d.Name;
                    var sub = d.Kind == "self" ? "this PC" + (isCur ? "  - mouse here" : "")
                            : (d.Up ? d.NW + "x" + d.NH : "not linked") + (isCur ? "  - mouse here" : "");
                    using (var lb = new SolidBrush(c)) g.DrawString(label, f, lb, o.X + 6, o.Y + 6);
                    using (var sb = new SolidBrush(Th.Text)) g.DrawString(sub, fs, sb, o.X + 6, o.Y + 8 + f.Height);
                }
            }
            // Shown when no other device is known yet.
            if (ds.Length <= 1)
                using (var fg = Th.MonoSafe(9f)) using (var mb = new SolidBrush(Th.Muted)) g.DrawString("Looking for TVPC and the Android devices...", fg, mb, 12, 12);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || Th.Spoke) return;
            // Reversed so the device painted last, which lies on top, is hit first.
            foreach (var d in Roam.Devs.Reverse())
            {
                if (d.Kind == "self") continue;          // this PC is never dragged
                if (d.LMons().Any(r => Scr(r).Contains(e.Location)))
                {
                    _drag = d; _grab = e.Location; _gx = d.X; _gy = d.Y;
                    // Mouse capture keeps move and up events coming when the pointer leaves the
                    // panel.
                    Capture = true; Cursor = Cursors.SizeAll; return;
                }
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag == null) return;
            // Offsets are measured from the press position, so rounding never builds up. Example:
            // with `_k` 0.1, a 20 px move shifts the device by 200 units.
            _drag.X = _gx + (e.X - _grab.X) / _k; _drag.Y = _gy + (e.Y - _grab.Y) / _k;
            _drag.Auto = false; Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_drag == null) return;
            // Snapping runs before `_drag` is cleared, while the device is still frozen against
            // refitting.
            Snap(_drag);
            _drag = null; Capture = false; Cursor = Cursors.Default;
            Roam.SaveSoon(); Invalidate();
        }

        // Snap to neighbours: pull edges together when close.
        static void Snap(Roam.Dev d)
        {
            // Snap threshold in layout units; only candidates strictly closer than this are used.
            double TH = 60.0;
            double x = d.X, y = d.Y, r = d.X + d.LW, bb = d.Y + d.LH;
            // `sx`/`sy` start at the current position, so nothing moves if no edge is within the
            // threshold.
            double bx = TH, by = TH, sx = d.X, sy = d.Y;
            foreach (var o in Roam.Devs)
            {
                if (ReferenceEquals(o, d)) continue;
                foreach (var m in o.LMons())
                {
                    var L = m.X; var T = m.Y; var R = m.X + m.W; var B = m.Y + m.H;
                    // Candidates are: left edge beside the neighbour's right, right edge beside
                    // its left, then left and right alignment. Example: `d.X` 1930 and neighbour
                    // `R` 1920 give distance 10, so `sx` becomes 1920.
                    foreach (var c in new[] { Tuple.Create(Math.Abs(x - R), R), Tuple.Create(Math.Abs(r - L), L - d.LW), Tuple.Create(Math.Abs(x - L), L), Tuple.Create(Math.Abs(r - R), R - d.LW) })
                        if (c.Item1 < bx) { bx = c.Item1; sx = c.Item2; }
                    foreach (var c in new[] { Tuple.Create(Math.Abs(y - B), B), Tuple.Create(Math.Abs(bb - T), T - d.LH), Tuple.Create(Math.Abs(y - T), T), Tuple.Create(Math.Abs(bb - B), B - d.LH) })
                        if (c.Item1 < by) { by = c.Item1; sy = c.Item2; }
                }
            }
            // X and Y are chosen independently and may snap to different monitors.
            d.X = sx; d.Y = sy;
        }
    }
}
