/*
 * Shows a window with web research about a running program and lets the user decide what happens
 * to it; it also defines plain records for network peers and their addresses. ExplainForm builds a
 * header, a read-only rich text box and a button bar. Each button, the first-show request and a
 * 5-second timer all go through Post, which sends to "/api/police/act" on a background task and
 * runs the callback back on the UI thread. Callbacks pass the returned explanation to Render,
 * which redraws only when a key built from status, timestamp, deeper-check state and problem
 * changes. The _busy and _shown fields stop the timer from overlapping requests and end polling
 * once a final report is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace ValdeLio {
public class KAddr { public string Ip, Label; }
/// <summary>
/// Holds a peer's identity, known addresses and the last state and detail for three checks; each
/// state starts as "grey" with "not checked yet".
/// </summary>
public class KPeer
{
    public string Id, Name, Host, User, Route;
    public bool NeedsLogin, WasOk;
    public KAddr Reach;
    public List<KAddr> Addrs = new List<KAddr>();
    public IEnumerable<string> AllTargets()
    {
        return Addrs.Select(delegate(KAddr a){ return a.Ip; })
                    .Concat(new string[] { Host, Name })
                    .Where(delegate(string s){ return !String.IsNullOrWhiteSpace(s) && !s.Contains(" "); })
                    .Distinct(StringComparer.OrdinalIgnoreCase);
    }
    public string Share = "LINK";
    public string State = "grey", Detail = "not checked yet";
    /// <summary>
    /// DateTime.MinValue is earlier than any real time, so a comparison against the current time
    /// sees these moments as already passed.
    /// </summary>
    public DateTime NextProbe = DateTime.MinValue, LastClear = DateTime.MinValue, LastBalloon = DateTime.MinValue;
    public string SshState = "grey", SshDetail = "not checked yet";
    public string SyncState = "grey", SyncDetail = "not checked yet";
    public DateTime NextSsh = DateTime.MinValue;
}

public class ExplainForm : Form
{
    /// <summary>
    /// The payload for the program being shown; it supplies the header text and ids, and Post
    /// copies its identifying fields into every request.
    /// </summary>
    readonly Dictionary<string, object> _p;
    readonly RichTextBox _box = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, DetectUrls = true };
    readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer { Interval = 5000 };
    volatile bool _busy;
    /// <summary>
    /// Last render key, or "done" once a final report without a pending deeper check is drawn,
    /// which ends polling; null forces the next Render to redraw.
    /// </summary>
    string _shown;

    /// <summary>
    /// ask marks a pop-up for a newly seen program, which stays on top and shows the decision
    /// buttons; stack offsets pop-ups that are open at the same time.
    /// </summary>
    public ExplainForm(Dictionary<string, object> p, bool ask, int stack = 0)
    {
        _p = p;
        bool deepNote = (J.S(p, "kind") == "researched");
        Text = "ValdeLio Police - " + (deepNote ? "deeper research is in" : ask ? "new program" : "what is this?");
        BackColor = Th.Bg; ForeColor = Th.Text; Font = Th.MonoSafe(9f);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = true; MaximizeBox = true;
        TopMost = ask; ShowInTaskbar = true;
        Size = new Size(Th.Px(820), Th.Px(660));
        if (ask)
        {
            // popup for a new program: bottom-right so it never covers what you're doing
            StartPosition = FormStartPosition.Manual;
            try { var wa = Screen.PrimaryScreen.WorkingArea;
                  // Each stacked pop-up moves 30 px further up and left, clamped to the working
                  // area, so stack 2 sits 60 px inside stack 0; if the screen lookup fails, the
                  // default location stays.
                  Location = new Point(Math.Max(wa.Left, wa.Right - Width - 12 - stack * 30), Math.Max(wa.Top, wa.Bottom - Height - 12 - stack * 30)); } catch {}
        }
        else StartPosition = FormStartPosition.CenterScreen;

        var head = new Label { Dock = DockStyle.Top, Height = Th.Px(36), ForeColor = ask ? Th.Amber : Th.Text, Font = Th.Head(12f), Padding = new Padding(Th.Px(12), Th.Px(8), 0, 0),
            Text = (deepNote ? "Deeper check on " + (J.S(p, "machineName") ?? J.S(p, "machine")) + ": " : ask ? "New on " + (J.S(p, "machineName") ?? J.S(p, "machine")) + ": " : "") + (J.S(p, "title") ?? J.S(p, "exe")) };
        _box.BackColor = Th.Field; _box.ForeColor = Th.Text; _box.Font = Th.Ui(8.5f); Web.Hook(_box);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Th.Px(12), Th.Px(4), Th.Px(12), Th.Px(4)), BackColor = Th.Bg };
        body.Controls.Add(_box);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Th.Px(48), BackColor = Th.Bg, Padding = new Padding(Th.Px(12), Th.Px(8), 0, 0) };
        // stranger is never true for a deeper-check notice; it adds the allow-once buttons, sets
        // "answer" and forces kind "stranger" in the request.
        bool stranger = !deepNote && (ask || J.S(_p, "kind") == "stranger");
        // Adds a button; a null act closes the window (first marking a deeper result as seen),
        // "again" asks for fresh research, and any other act is sent with the program's pid and
        // start time.
        Action<string, Color, string> B = delegate(string txt, Color c, string act)
        {
            var b = new NeonButton(txt, c); bar.Controls.Add(b);
            b.Click += delegate
            {
                if (act == null) {
                    if (deepNote)
                        this.Post(J.N("act", "research-seen"), delegate (Dictionary<string, object> r) { });
                    Close(); return;
                }
                if (act == "again")
                {
                    // Clearing _shown makes Render repaint even if the new key matches the old
                    // one.
                    Post(J.N("act", "explain", "again", true), delegate(Dictionary<string, object> r) { _shown = null; Render(J.D(r, "explain"), J.S(r, "claudeProblem") ?? J.S(r, "error")); });
                    return;
                }
                // Only this action asks for confirmation; answering No returns before the form is
                // disabled or anything is sent.
                if (act == "always-stop" && LinkMsg.Show(this, "Always stop " + (J.S(_p, "title") ?? J.S(_p, "exe")) + "?\n\nStopped now, its startup entries disabled, and on the never-run list for every PC.", "ValdeLio Police", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Disabling the form blocks repeated clicks while the request is pending; the
                // callback re-enables it before it checks the result.
                Enabled = false;
                Post(J.N("act", act, "pid", J.L(_p, "pid"), "startMs", J.L(_p, "startMs"), "answer", stranger, "kind", stranger ? "stranger" : J.S(_p, "kind")), delegate(Dictionary<string, object> r)
                {
                    Enabled = true;
                    if (!J.B(r, "ok")) { LinkMsg.Show(this, J.S(r, "error") ?? "failed", "ValdeLio Police"); return; }
                    // A pop-up closes without a message unless the user chose allow once with more
                    // research; other windows always confirm with the server's message.
                    if (!ask || act == "allow-once-research") LinkMsg.Show(this, J.S(r, "msg") ?? "done", "ValdeLio Police");
                    Close();
                });
            };
        };
        // STOP appears only in pop-ups or when a positive pid is known, since there may be no live
        // process to stop.
        if (ask || J.L(_p, "pid") > 0) B("STOP", Th.Red, "stop");
        if (stranger) { B("ALLOW ONCE", Th.Green, "allow-once"); B("ALLOW ONCE + KEEP RESEARCHING", Th.Cyan, "allow-once-research"); }
        // Strangers and deeper-check notices send "allow"; other kinds send "keep".
        B("ALWAYS ALLOW", Th.Green, stranger || deepNote ? "allow" : "keep");
        B("ALWAYS STOP", Th.Red, "always-stop");
        B("RESEARCH AGAIN", Th.Cyan, "again");
        B(ask || deepNote ? "LATER" : "CLOSE", Th.Muted, null);

        // The fill panel is added first so that head and bar take their edges before it fills the
        // remaining space.
        Controls.Add(body); Controls.Add(bar); Controls.Add(head);
        Web.HookAll(this);
        HandleCreated += delegate { Th.DarkTitle(this); };
        // The box gets its handle before the first text goes in: Mono's RichTextBox throws when a
        // handle is created over many differently-fonted runs at once.
        IntPtr boxHandle = _box.Handle;
        Render(J.D(p, "explain"), null);
        // Asks for research on first show unless this is a deeper-check notice or the payload
        // already holds a finished explanation.
        Shown += delegate { if (!deepNote && (J.D(_p, "explain") == null || J.S(J.D(_p, "explain"), "status") != "done")) Post(J.N("act", "explain"), delegate(Dictionary<string, object> r) { Render(J.D(r, "explain"), J.S(r, "claudeProblem") ?? J.S(r, "error")); }); };
        _t.Tick += delegate { Poll(); };
        _t.Start();
        // The timer is disposed on close, and Post's callback also returns early once the form is
        // disposed.
        FormClosed += delegate { _t.Dispose(); };
    }

    void Poll()
    {
        // Skips a tick while any request is in flight, and stops polling for good once a final
        // report is shown.
        if (_busy || _shown == "done") return;
        Post(J.N("act", "explain-get"), delegate(Dictionary<string, object> r) { Render(J.D(r, "explain"), J.S(r, "claudeProblem") ?? J.S(r, "error")); });
    }

    /// <summary>
    /// Must be called on the UI thread, because the continuation is scheduled on its
    /// synchronization context.
    /// </summary>
    void Post(Dictionary<string, object> b, Action<Dictionary<string, object>> then)
    {
        _busy = true;
        foreach (string k in new[] { "machine", "key", "exe", "title", "path", "company", "parent", "signer" })
            if (!b.ContainsKey(k)) b[k] = J.S(_p, k);
        b["from"] = "the main computer pop-up";
        // A thrown exception becomes an "error" entry, so the callback always gets a dictionary.
        System.Threading.Tasks.Task.Run(delegate { try { return ApiC.Post("/api/police/act", b, 120000); } catch (Exception e) { return J.N("error", e.Message); } })
            .ContinueWith(delegate(System.Threading.Tasks.Task<Dictionary<string, object>> t) { _busy = false; if (IsDisposed) return; then(t.Result); }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    void Render(Dictionary<string, object> e, string problem)
    {
        string status = e == null ? "none" : (J.S(e, "status") ?? "none");
        string deeperT = e == null ? null : (J.S(e, "deeper"));
        // With status "done" and deeper null the key collapses to "done", which ends polling; with
        // deeper "working" the full key stays, so polling continues until the deeper check
        // finishes.
        string key = status + "|" + (e == null ? null : J.S(e, "ts")) + "|" + deeperT + "|" + problem;
        if (key == _shown) return;
        _shown = status == "done" && deeperT == null ? "done" : key;
        _box.Clear();
        W((J.S(_p, "exe") ?? "") + (J.S(_p, "company") != null ? "   ·   " + J.S(_p, "company") : ""), Th.Muted, 9.5f, false);
        W("\n" + J.S(_p, "path") + "\n", Th.Muted, 9f, false);
        if (J.S(_p, "parent") != null) W("started by: " + J.S(_p, "parent") + "\n", Th.Muted, 9f, false);
        if (J.S(_p, "signer") != null) W("digital signature: " + J.S(_p, "signer") + "\n", Th.Muted, 9f, false);
        W("\n", Th.Text, 6f, false);

        // Until research is done, only one status line is shown: a connection problem takes
        // priority, then a failure, then the queue position or a time estimate.
        if (status != "done")
        {
            if (problem != null)
                W("Can't research right now: " + problem + "\n\nYou can still Stop / Allow once / Always allow / Always stop below.", Th.Amber, 11f, true);
            else if (status == "failed")
                W("The research didn't work this time (" + J.S(e, "error") + "). Press Research again, or decide with what's above.", Th.Amber, 11f, true);
            else
                W("Searching the web to find out what this is...  (" + (status == "queued" ? "number " + J.L(e, "position") + " in line" : "usually 1-2 minutes") + ")", Th.Muted, 11f, true);
            return;
        }

        if (deeperT != null)
            W("A deeper web check is " + (deeperT == "working" ? "running now" : "in line") + " - you'll get a notice with the new verdict. This is the first, quicker report:\n\n", Th.Cyan, 10.5f, true);
        if (J.S(e, "deeperError") != null)
            W("The deeper check didn't work (" + J.S(e, "deeperError") + ") - this is still the first report.\n\n", Th.Amber, 10.5f, true);

        if (J.B(e, "deep"))
            W("Second, deeper look" + (J.B(_p, "changed") ? " - the verdict CHANGED from the first report." : ".") + "\n", J.B(_p, "changed") ? Th.Amber : Th.Cyan, 10.5f, true);
        string verdict = J.S(e, "verdict");
        // Any verdict other than "allow" is shown in red.
        var vc = verdict == "allow" ? Th.Green : Th.Red;
        W("ValdeLio suggests: " + (verdict == "allow" ? "let it run" : verdict == "always-stop" ? "always stop" : "stop it") + "\n", vc, 13f, true);
        W(J.S(e, "why") + "\n\n", Th.Text, 10.5f, false);

        string safe = J.S(e, "safe");
        // Unknown or missing safety values fall through to muted "Not sure", just as any "needed"
        // value other than the two known ones reads "Optional".
        var sc = safe == "safe" ? Th.Green : safe == "caution" ? Th.Amber : safe == "suspicious" ? Th.Red : Th.Muted;
        W("Safe?  ", Th.Muted, 10.5f, true);
        W((safe == "safe" ? "Yes, it's safe" : safe == "caution" ? "Be careful" : safe == "suspicious" ? "Suspicious" : "Not sure") + "      ", sc, 10.5f, true);
        W("Do you need it?  ", Th.Muted, 10.5f, true);
        W(J.S(e, "needed") == "needed" ? "Yes" : J.S(e, "needed") == "not needed" ? "No" : "Optional", Th.Text, 10.5f, true);
        W("\n\n", Th.Text, 8f, false);

        Sec("What it is", (J.S(e, "name") != null ? J.S(e, "name") + (J.S(e, "maker") != null ? " (by " + J.S(e, "maker") + ")" : "") + ". " : "") + J.S(e, "what"));
        Sec("What it's doing on this PC", J.S(e, "doing"));
        Sec("What it does for you", J.S(e, "for_you"));
        List("Good", J.A(e, "positives"), Th.Green);
        List("Bad", J.A(e, "negatives"), Th.Red);
        Sec("If you stop it", J.S(e, "if_stopped"));
        var srcs = J.A(e, "sources");
        if (srcs.Length > 0) { W("Where this came from\n", Th.Text, 10f, true); foreach (var s in srcs) W((s != null ? s.ToString() : null) + "\n", Th.Muted, 9f, false); }
        W("\nResearched " + (J.S(e, "ts") ?? "").Replace("T", " ") + " by Claude on the main computer (web search). It can be wrong - if unsure, Stop is safer than Always stop.", Th.Muted, 8.5f, false);
        // Moves the caret to the start so the window opens at the top of the report rather than at
        // the last appended line.
        _box.SelectionStart = 0; _box.ScrollToCaret();
    }

    /// <summary>
    /// Skips empty sections so missing fields leave no bare headings.
    /// </summary>
    void Sec(string title, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        W(title + "\n", Th.Text, 10.5f, true);
        W(text + "\n\n", Th.Text, 10.5f, false);
    }

    /// <summary>
    /// An empty list prints nothing; each item becomes a bulleted line, and a small blank line
    /// follows the block.
    /// </summary>
    void List(string title, object[] items, Color c) { if (items.Length == 0) return; W(title + "\n", c, 10.5f, true); foreach (var it in items) W("  •  " + (it != null ? it.ToString() : null) + "\n", Th.Text, 10.5f, false); W("\n", Th.Text, 6f, false); }

    /// <summary>
    /// Appends at the end with its own color and font; sizes are scaled by 0.8, so 10.5 becomes 8.4
    /// and 13 becomes 10.4.
    /// </summary>
    void W(string s, Color c, float size, bool bold)
    {
        _box.SelectionStart = _box.TextLength; _box.SelectionLength = 0;
        _box.SelectionColor = c; _box.SelectionFont = bold ? Th.Label(size * 0.8f) : Th.Ui(size * 0.8f);
        _box.AppendText(s ?? "");
    }
}
}
