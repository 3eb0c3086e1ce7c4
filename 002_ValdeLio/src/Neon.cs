using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValdeLio {
    // The dark "neon" theme: colours, fonts, DPI scaling and the tray icons drawn in code.
    public static class Th {
        public static readonly Color Bg = Color.FromArgb(14, 16, 22), Panel = Color.FromArgb(20, 23, 31), Surface = Color.FromArgb(28, 32, 42),
            Surface2 = Color.FromArgb(36, 41, 54), Field = Color.FromArgb(22, 26, 34), Border = Color.FromArgb(48, 54, 70), BorderStrong = Color.FromArgb(80, 90, 112),
            Text = Color.FromArgb(226, 232, 240), Muted = Color.FromArgb(130, 140, 160), Cyan = Color.FromArgb(0, 220, 255), Green = Color.FromArgb(60, 230, 130),
            Red = Color.FromArgb(255, 80, 100), Amber = Color.FromArgb(255, 190, 60), Magenta = Color.FromArgb(240, 90, 240),
            Accent = Color.FromArgb(0, 170, 210), AccentHover = Color.FromArgb(90, 215, 255), OnAccent = Color.FromArgb(8, 12, 18);
        // True on a PC that is not the main computer: its icons are drawn as rings.
        public static bool Spoke;
        static float? _scale;
        static float Scale { get { if (_scale == null) { try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) _scale = g.DpiX / 96f; } catch { _scale = 1f; } } return _scale.Value; } }
        public static int Px(int v) { return (int)Math.Round(v * Scale); }
        public static Font MonoSafe(float size, FontStyle style = FontStyle.Regular) { return Pick(size, style, "Consolas", FontFamily.GenericMonospace.Name); }
        public static Font Ui(float size, FontStyle style = FontStyle.Regular) { return Pick(size, style, "Segoe UI", FontFamily.GenericSansSerif.Name); }
        public static Font Label(float size) { return Ui(size, FontStyle.Bold); }
        public static Font Head(float size) { return Ui(size, FontStyle.Bold); }
        static Font Pick(float size, FontStyle style, string want, string fallback) {
            var f = new Font(want, size, style);
            return f.Name == want ? f : new Font(fallback, size, style);
        }
        public static Color StateColor(string s) {
            switch (s) { case "green": return Green; case "yellow": case "amber": return Amber; case "red": return Red; default: return Muted; }
        }
        public static string StateWord(string s) {
            switch (s) { case "green": return "all good"; case "yellow": return "needs a look"; case "red": return "problem"; default: return "starting"; }
        }
        public static Icon TrayIcon(string state) {
            using (var b = new Bitmap(16, 16)) {
                using (var g = Graphics.FromImage(b)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    if (Spoke) using (var p = new Pen(StateColor(state), 3)) g.DrawEllipse(p, 2, 2, 11, 11);
                    else using (var br = new SolidBrush(StateColor(state))) g.FillEllipse(br, 1, 1, 14, 14);
                }
                return Icon.FromHandle(b.GetHicon());
            }
        }
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        // Asks Windows for a dark title bar; elsewhere the call fails and the title bar stays as it is.
        public static void DarkTitle(Form f) { try { int on = 1; DwmSetWindowAttribute(f.Handle, 20, ref on, 4); } catch { } }
    }

    public class NeonButton : Button {
        readonly Color _c;
        bool _primary;
        public NeonButton(string text, Color? accent = null) {
            _c = accent ?? Th.Cyan;
            Text = text; AutoSize = true; FlatStyle = FlatStyle.Flat; Font = Th.Label(8.5f); Cursor = Cursors.Hand;
            Margin = new Padding(Th.Px(3)); Padding = new Padding(Th.Px(6), Th.Px(2), Th.Px(6), Th.Px(2));
            FlatAppearance.BorderColor = _c;
            Selected(false);
        }
        public NeonButton Primary() { _primary = true; Selected(false); return this; }
        public void Selected(bool on) {
            bool fill = on || _primary;
            BackColor = fill ? _c : Th.Surface; ForeColor = fill ? Th.OnAccent : _c;
            FlatAppearance.MouseOverBackColor = fill ? Th.AccentHover : Th.Surface2;
        }
    }

    // A details list drawn in the theme. CellColor picks a cell's text colour; Small gives a second,
    // smaller line shown under a cell's text.
    public class NeonList : ListView {
        public Func<ListViewItem, int, Color?> CellColor;
        Func<ListViewItem, int, string> _small;
        // rows get room for the second line
        public Func<ListViewItem, int, string> Small { get { return _small; } set { _small = value; SmallImageList = new ImageList { ImageSize = new Size(1, Th.Px(30)) }; } }
        public NeonList() {
            View = View.Details; FullRowSelect = true; MultiSelect = false; HideSelection = false; OwnerDraw = true;
            Dock = DockStyle.Fill; BorderStyle = BorderStyle.None; BackColor = Th.Field; ForeColor = Th.Text; Font = Th.MonoSafe(8.5f);
            DrawColumnHeader += (s, e) => {
                using (var b = new SolidBrush(Th.Surface2)) e.Graphics.FillRectangle(b, e.Bounds);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, e.Bounds, Th.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            DrawItem += (s, e) => { };
            DrawSubItem += (s, e) => {
                using (var b = new SolidBrush(e.Item.Selected ? Th.Surface2 : Th.Field)) e.Graphics.FillRectangle(b, e.Bounds);
                var c = (CellColor == null ? null : CellColor(e.Item, e.ColumnIndex)) ?? Th.Text;
                string small = Small == null ? null : Small(e.Item, e.ColumnIndex);
                var r = e.Bounds;
                if (small != null) {
                    TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, new Rectangle(r.X, r.Y, r.Width, r.Height / 2 + 2), c, TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                    using (var f = Th.MonoSafe(Font.Size * 0.8f)) TextRenderer.DrawText(e.Graphics, small, f, new Rectangle(r.X, r.Y + r.Height / 2, r.Width, r.Height / 2), Th.Muted, TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
                } else TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, r, c, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
        }
    }

    // Menus in the theme's colours.
    public class NeonRenderer : ToolStripProfessionalRenderer {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { using (var b = new SolidBrush(Th.Surface2)) e.Graphics.FillRectangle(b, e.AffectedBounds); }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
            using (var b = new SolidBrush(e.Item.Selected && e.Item.Enabled ? Th.Border : Th.Surface2)) e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.Enabled ? Th.Text : Th.Muted; base.OnRenderItemText(e); }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) { using (var p = new Pen(Th.Border)) e.Graphics.DrawLine(p, 4, e.Item.Height / 2, e.Item.Width - 4, e.Item.Height / 2); }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { using (var p = new Pen(Th.Border)) e.Graphics.DrawRectangle(p, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1); }
    }

    // One computer's card on the Control page: name, state colour, CPU and RAM.
    public class MachineCard : Control {
        public const int BaseW = 170;
        public readonly string Id;
        Dictionary<string, object> _m;
        bool _sel;
        public bool Selected { get { return _sel; } set { _sel = value; Invalidate(); } }
        public MachineCard(string id) {
            Id = id; Width = Th.Px(BaseW); Height = Th.Px(96); Margin = new Padding(Th.Px(3)); Cursor = Cursors.Hand;
            DoubleBuffered = true; BackColor = Th.Surface;
        }
        public void Set(Dictionary<string, object> m, bool sel) { _m = m; _sel = sel; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            string state = _m == null || !J.B(_m, "online") ? "red" : "green";
            using (var p = new Pen(_sel ? Th.Cyan : Th.Border, _sel ? 2 : 1)) g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
            using (var b = new SolidBrush(Th.StateColor(state))) g.FillEllipse(b, Th.Px(8), Th.Px(10), Th.Px(10), Th.Px(10));
            var ram = J.D(_m, "ram");
            using (var f = Th.Label(9f)) TextRenderer.DrawText(g, J.S(_m, "name") ?? Id, f, new Point(Th.Px(24), Th.Px(6)), Th.Text);
            using (var f = Th.MonoSafe(8f)) TextRenderer.DrawText(g, (J.S(_m, "os") ?? "") + "\nCPU " + (_m != null && _m.ContainsKey("cpu") ? Math.Round(Convert.ToDouble(_m["cpu"])) + "%" : "-")
                + "\nRAM " + (ram == null ? "-" : ControlTab.Gb(J.L(ram, "used")) + " / " + ControlTab.Gb(J.L(ram, "total"))), f, new Rectangle(Th.Px(8), Th.Px(30), Width - Th.Px(12), Height - Th.Px(34)), Th.Muted, TextFormatFlags.WordBreak);
        }
    }

    // A one-line question box. Returns null when cancelled.
    public static class Prompt {
        public static string Ask(string title, string text, string def) {
            using (var f = new Form { Text = title, BackColor = Th.Bg, ForeColor = Th.Text, Font = Th.Ui(9f), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(Th.Px(420), Th.Px(150)) }) {
                var l = new Label { Text = text, Location = new Point(Th.Px(12), Th.Px(12)), Size = new Size(Th.Px(396), Th.Px(50)) };
                var t = new TextBox { Text = def ?? "", Location = new Point(Th.Px(12), Th.Px(66)), Width = Th.Px(396), BackColor = Th.Field, ForeColor = Th.Text };
                var ok = new NeonButton("OK", Th.Green).Primary(); ok.DialogResult = DialogResult.OK; ok.Location = new Point(Th.Px(240), Th.Px(104));
                var no = new NeonButton("Cancel", Th.Muted); no.DialogResult = DialogResult.Cancel; no.Location = new Point(Th.Px(320), Th.Px(104));
                f.Controls.AddRange(new Control[] { l, t, ok, no }); f.AcceptButton = ok; f.CancelButton = no;
                f.HandleCreated += (s, e) => Th.DarkTitle(f);
                return f.ShowDialog() == DialogResult.OK ? t.Text : null;
            }
        }
    }
}
