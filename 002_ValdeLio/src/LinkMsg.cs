using System.Drawing;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace ValdeLio
{
    public static class LinkMsg
    {
        public static DialogResult Show(string text) { return Show(null, text, "", MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(string text, string caption) { return Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(string text, string caption, MessageBoxButtons b) { return Show(null, text, caption, b, MessageBoxIcon.None); }
        public static DialogResult Show(string text, string caption, MessageBoxButtons b, MessageBoxIcon i) { return Show(null, text, caption, b, i); }
        public static DialogResult Show(IWin32Window owner, string text) { return Show(owner, text, "", MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(IWin32Window owner, string text, string caption) { return Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons b) { return Show(owner, text, caption, b, MessageBoxIcon.None); }
        /// <summary>
        /// The default-button argument is ignored; the custom dialog has no default-button setting.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons b, MessageBoxIcon i, MessageBoxDefaultButton d) { return Show(owner, text, caption, b, i); }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons b, MessageBoxIcon i)
        {
            // Text without a link goes to the stock MessageBox, so only linked messages use the
            // custom dialog.
            if (!Web.HasLink(text)) return owner == null ? MessageBox.Show(text, caption, b, i) : MessageBox.Show(owner, text, caption, b, i);
            using (Form f = Make(text, caption, b))
                return owner == null ? f.ShowDialog() : f.ShowDialog(owner);
        }

        public static Form Make(string text, string caption, MessageBoxButtons b)
        {
            var f = new Form
            {
                Text = caption, BackColor = Th.Bg, ForeColor = Th.Text,
                Font = Th.Ui(9f), FormBorderStyle = FormBorderStyle.Sizable, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(Th.Px(480), Th.Px(200))
            };
            var box = Web.Box(true);
            box.Dock = DockStyle.Fill;
            box.Font = Th.Ui(9f);
            // Line breaks are normalized to CRLF: lone LF is first made from CRLF, then every LF
            // becomes CRLF, so "a\r\nb" and "a\nb" both end as "a\r\nb".
            box.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Th.Px(14), Th.Px(12), Th.Px(14), Th.Px(4)), BackColor = Th.Bg };
            pad.Controls.Add(box);
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = Th.Px(48), FlowDirection = FlowDirection.RightToLeft,
                BackColor = Th.Bg, Padding = new Padding(0, Th.Px(8), Th.Px(10), 0)
            };
            System.Action<string, DialogResult, bool> add = (t, r, main) =>
            {
                var k = new NeonButton(t, main ? Th.Cyan : Th.Muted);
                if (main) k.Primary();
                k.Click += (s, e) => { f.DialogResult = r; f.Close(); };
                bar.Controls.Add(k);
            };
            switch (b)
            {
                // The bar flows right to left, so buttons are added rightmost first; the primary
                // button is added last and sits leftmost.
                case MessageBoxButtons.YesNo: add("NO", DialogResult.No, false); add("YES", DialogResult.Yes, true); break;
                case MessageBoxButtons.YesNoCancel: add("CANCEL", DialogResult.Cancel, false); add("NO", DialogResult.No, false); add("YES", DialogResult.Yes, true); break;
                case MessageBoxButtons.OKCancel: add("CANCEL", DialogResult.Cancel, false); add("OK", DialogResult.OK, true); break;
                case MessageBoxButtons.RetryCancel: add("CANCEL", DialogResult.Cancel, false); add("RETRY", DialogResult.Retry, true); break;
                default: add("OK", DialogResult.OK, true); break;
            }
            // Escape is handled by the key handler below instead of a cancel button, so its result
            // can depend on the button set.
            f.CancelButton = null;
            f.KeyPreview = true;
            // Escape gives No for YesNo, OK for OK alone, and Cancel for every other set, matching
            // the sets that offer a cancel choice.
            f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { f.DialogResult = b == MessageBoxButtons.YesNo ? DialogResult.No : (b == MessageBoxButtons.OK ? DialogResult.OK : DialogResult.Cancel); f.Close(); } };
            // The fill panel is added before the bottom bar, so docking gives the bar its strip
            // first and the text box fills the rest.
            f.Controls.Add(pad);
            f.Controls.Add(bar);
            // The dark title bar is set once a window handle exists, since it needs the window.
            f.HandleCreated += (s, e) => Th.DarkTitle(f);
            return f;
        }
    }
}
