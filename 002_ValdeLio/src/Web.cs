using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Drawing = System.Drawing;

namespace ValdeLio
{
    public static class Web
    {
        static readonly Regex Rx = new Regex(@"\bhttps?://[^\s""'<>`]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public static readonly Drawing.Color LinkColor = Th.AccentHover;
        static readonly ConditionalWeakTable<Control, object> _hooked = new ConditionalWeakTable<Control, object>();

        /// <summary>
        /// Settable so the launch step can be swapped out; Open treats the returned bool as its own
        /// result.
        /// </summary>
        public static Func<string, string, bool> Launch = (chrome, url) =>
        {
            // The URL is passed as one quoted argument; any quote inside is percent-encoded so it
            // cannot end the argument early.
            using (Process.Start(new ProcessStartInfo(chrome, "\"" + url.Replace("\"", "%22") + "\"") { UseShellExecute = false })) { }
            return true;
        };

        public static List<KeyValuePair<int, int>> Find(string text)
        {
            var r = new List<KeyValuePair<int, int>>();
            if (string.IsNullOrEmpty(text)) return r;
            foreach (Match m in Rx.Matches(text))
            {
                string u = m.Value;
                while (u.Length > 0)
                {
                    char l = u[u.Length - 1];
                    if (".,;:!?".IndexOf(l) >= 0) u = u.Substring(0, u.Length - 1);
                    else if (l == ')' && u.Count(x => x == '(') < u.Count(x => x == ')')) u = u.Substring(0, u.Length - 1);
                    else if (l == ']' && u.Count(x => x == '[') < u.Count(x => x == ']')) u = u.Substring(0, u.Length - 1);
                    else if (l == '}' && u.Count(x => x == '{') < u.Count(x => x == '}')) u = u.Substring(0, u.Length - 1);
                    else break;
                }
                // The span starts at the regex match and uses the trimmed length; trimming only
                // removes from the end, so the start never moves.
                if (IsWeb(u)) r.Add(new KeyValuePair<int, int>(m.Index, u.Length));
            }
            return r;
        }

        public static bool HasLink(string text) { return Find(text).Count > 0; }

        public static bool IsWeb(string url)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !string.IsNullOrEmpty(uri.Host);
        }

        public static string ChromePath()
        {
            // The per-user registration is checked before the machine-wide one, and a registry
            // error only moves on to the next root.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
                    {
                        string v = k == null ? null : k.GetValue("") as string;
                        // The registered path may be quoted, so quotes are stripped before both
                        // the existence check and the return.
                        if (!string.IsNullOrEmpty(v) && File.Exists(v.Trim('"'))) return v.Trim('"');
                    }
                }
                catch { }
            }
            string[] guesses = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe") };
            // Returns null when nothing is found; Open shows a message in that case instead of
            // launching.
            foreach (string p in guesses) if (File.Exists(p)) return p;
            return null;
        }

        public static bool Open(string url, IWin32Window owner = null)
        {
            if (!IsWeb(url)) return false;
            string chrome = ChromePath();
            if (chrome == null)
            {
                MessageBox.Show(owner, "Chrome is not installed on this PC, so ValdeLio can't open\n" + url, Ver.Product);
                return false;
            }
            try
            {
                // The URL is rebuilt through Uri so Chrome gets the normalized absolute form, not
                // the raw text.
                return Launch(chrome, new Uri(url.Trim()).AbsoluteUri);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "Chrome did not open: " + ex.Message, Ver.Product);
                return false;
            }
        }

        public static RichTextBox Box(bool wrap = false)
        {
            var b = new RichTextBox { ReadOnly = true, Multiline = true, WordWrap = wrap, ScrollBars = wrap ? RichTextBoxScrollBars.Vertical : RichTextBoxScrollBars.Both, DetectUrls = true, BorderStyle = BorderStyle.None, BackColor = Th.Field, ForeColor = Th.Text };
            Hook(b);
            return b;
        }

        public static void Hook(RichTextBox b)
        {
            b.DetectUrls = true;
            b.LinkClicked += (s, e) =>
            {
                // LinkText is run through Find again so only an http or https link is opened, with
                // trailing punctuation trimmed.
                string u = Find(e.LinkText).Select(x => e.LinkText.Substring(x.Key, x.Value)).FirstOrDefault();
                if (u != null) Open(u, b.FindForm());
            };
        }

        public static void Hook(Label l)
        {
            if (l == null || l is LinkLabel) return;
            object prev;
            // The table keeps one entry per label, so repeated calls do not stack handlers;
            // entries go away with the control.
            if (_hooked.TryGetValue(l, out prev)) return;
            _hooked.Add(l, l);
            Drawing.Color? own = null;
            var tip = new ToolTip();
            Action fit = () =>
            {
                string u = Find(l.Text).Select(x => l.Text.Substring(x.Key, x.Value)).FirstOrDefault();
                if (u != null)
                {
                    // The label's own colour is saved only on the first switch to link colour, so
                    // later text changes restore the original.
                    if (own == null) own = l.ForeColor;
                    l.ForeColor = LinkColor;
                    l.Cursor = Cursors.Hand;
                    tip.SetToolTip(l, "Open in Chrome: " + u);
                }
                else
                {
                    if (own != null) { l.ForeColor = own.Value; own = null; }
                    l.Cursor = Cursors.Default;
                    tip.SetToolTip(l, null);
                }
            };
            l.TextChanged += (s, e) => fit();
            fit();
            l.Click += (s, e) =>
            {
                string u = Find(l.Text).Select(x => l.Text.Substring(x.Key, x.Value)).FirstOrDefault();
                if (u != null) Open(u, l.FindForm());
            };
            l.Disposed += (s, e) => tip.Dispose();
        }

        public static void HookAll(Control root)
        {
            if (root == null) return;
            Label l = root as Label;
            // LinkLabel is left alone since it already handles its own links.
            if (l != null && !(root is LinkLabel)) Hook(l);
            foreach (Control c in root.Controls) HookAll(c);
            object prev;
            // ControlAdded is subscribed once per container; child labels are still hooked each
            // time, and Hook skips repeats itself.
            if (_hooked.TryGetValue(root, out prev)) return;
            _hooked.Add(root, root);
            root.ControlAdded += (s, e) => HookAll(e.Control);
        }

        public struct Piece
        {
            public string Text;
            public bool Link;
            public Drawing.Rectangle Rect;
        }

        const TextFormatFlags PF = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        public static List<Piece> Layout(Drawing.Graphics g, string text, Drawing.Font font, Drawing.Rectangle r)
        {
            var pieces = new List<Piece>();
            int x = r.X, p = 0;
            var runs = new List<Tuple<string, bool>>();
            foreach (var lk in Find(text).Select(f => new { S = f.Key, E = f.Key + f.Value }))
            {
                if (lk.S > p) runs.Add(Tuple.Create(text.Substring(p, lk.S - p), false));
                runs.Add(Tuple.Create(text.Substring(lk.S, lk.E - lk.S), true));
                p = lk.E;
            }
            // A null text would throw here.
            if (p < text.Length) runs.Add(Tuple.Create(text.Substring(p), false));
            foreach (var m in runs)
            {
                // Runs that start past the right edge are dropped; the last visible run is clipped
                // to the remaining width.
                if (x >= r.Right) break;
                Drawing.Size s = TextRenderer.MeasureText(g, m.Item1, font, new Drawing.Size(int.MaxValue, r.Height), PF);
                int w = s.Width;
                pieces.Add(new Piece { Text = m.Item1, Link = m.Item2, Rect = new Drawing.Rectangle(x, r.Y, Math.Min(w, r.Right - x), r.Height) });
                // x advances by the full measured width, so clipping a piece never shifts the ones
                // after it.
                x += w;
            }
            return pieces;
        }

        public static void Draw(Drawing.Graphics g, string text, Drawing.Font font, Drawing.Rectangle r, Drawing.Color c)
        {
            using (var lf = new Drawing.Font(font, font.Style | Drawing.FontStyle.Underline))
            foreach (var m in Layout(g, text, font, r))
                TextRenderer.DrawText(g, m.Text, m.Link ? lf : font, m.Rect, m.Link ? LinkColor : c, TextFormatFlags.EndEllipsis | PF);
        }

        public static string At(Drawing.Graphics g, string text, Drawing.Font font, Drawing.Rectangle r, Drawing.Point pt)
        {
            // Hit testing repeats the same layout as Draw, so the point must be in the same
            // rectangle and font that were drawn.
            return Layout(g, text, font, r).Where(p => p.Link && p.Rect.Contains(pt)).Select(p => p.Text).FirstOrDefault();
        }
    }
}
