/*
 * Decides whether the tray offers an update, and shows the offer window. Check builds a result
 * dictionary, either from the running service's update-check endpoint or, when DevFeed holds, from
 * a local http feed. Decide turns that result, the manual flag and the stored skip version into
 * offline, uptodate, skipped or prompt, and Words gives the matching text. Settings live in one
 * per-user file: Load reads it fresh on every AutoOn or Skip access, and Set rewrites it whole.
 * UpdateForm only raises Install, Later or Skipped and then closes; the subscriber decides what
 * each means, as RunTest does when it drives the window from a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ValdeLio {
public static class TrayUpd {

    // Dev only: an http feed on this PC, and only with NORLAFEN_UPDATE_DEV=1.
    // It is unset on every user's machine.
    public static bool DevFeed() {
        string v = Environment.GetEnvironmentVariable("NORLAFEN_UPDATE_FEED");
        Uri u;
        return Environment.GetEnvironmentVariable("NORLAFEN_UPDATE_DEV") == "1" && v != null
            && Uri.TryCreate(v, UriKind.Absolute, out u) && u.Scheme == "http"
            && (u.Host == "127.0.0.1" || u.Host == "localhost");
    }

    static string SettingsFile {
        get {
            string o = Environment.GetEnvironmentVariable("VALDELIO_TRAY_SETTINGS");
            // The override applies only with the dev feed on and a rooted path. Otherwise, even
            // when the variable is set, the per-user LocalApplicationData file is used.
            if (DevFeed() && !string.IsNullOrEmpty(o) && Path.IsPathRooted(o)) return o;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "ValdeLio", "tray-settings.json");
        }
    }
    public static Dictionary<string, object> Load() {
        // Any exception while reading, including a missing file, yields an empty dictionary, so
        // every reader falls back to its default.
        try { return J.Obj(File.ReadAllText(SettingsFile)); } catch { return new Dictionary<string, object>(); }
    }
    public static void Set(string k, object v) {
        // Read-modify-write of the whole file: one key is replaced and everything is written back.
        // If Load failed, the file is rewritten holding only this key, and write errors are
        // swallowed silently.
        try { Dictionary<string, object> o = Load(); o[k] = v;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, J.Str(o)); } catch { }
    }

    /// <summary>
    /// Defaults to true when the key is absent.
    /// </summary>
    public static bool AutoOn { get { return J.B(Load(), "autoUpdate", true); } }
    /// <summary>
    /// An empty default means no version is skipped, which Decide treats as no skip.
    /// </summary>
    public static string Skip { get { return J.S(Load(), "skipVersion", ""); } }

    // Numeric per segment: "1.25.10" is newer than "1.25.9". String compare also
    // gets the last segment wrong - "1.25.12".CompareTo("1.25.2") < 0.
    // 1.25.2 outranks 1.25.2-alpha.1 (the release doing the replacing).
    public static int CmpVer(string a, string b) {
        // Null becomes "", and surrounding spaces and leading v/V are removed, so "v1.2" and "1.2"
        // compare equal.
        a = (a ?? "").Trim().TrimStart('v', 'V'); b = (b ?? "").Trim().TrimStart('v', 'V');
        int pa = a.IndexOf('-'), pb = b.IndexOf('-');
        // Everything from the first '-' on is dropped before splitting, so only the dotted core is
        // compared numerically.
        string[] x = (pa < 0 ? a : a.Substring(0, pa)).Split('.'), y = (pb < 0 ? b : b.Substring(0, pb)).Split('.');
        // A missing or unparsable segment counts as 0, so "1.2" equals "1.2.0" and "1.x" equals
        // "1.0".
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
            long p = 0, q = 0;
            if (i < x.Length) long.TryParse(x[i], out p);
            if (i < y.Length) long.TryParse(y[i], out q);
            if (p != q) return p > q ? 1 : -1;
        }
        // Only reached when the cores match. For "1.25.2" against "1.25.2-alpha.1", pa < 0 and pb
        // >= 0, so the result is 1; two pre-releases of one core return 0.
        if ((pa >= 0) != (pb >= 0)) return pa < 0 ? 1 : -1;  // final release > its pre-releases
        return 0;
    }

    // Outside the dev feed, the running service answers the update check.
    public static Dictionary<string, object> Check() {
        if (!DevFeed()) {
            // A service that isn't answering is a failed check.
            try { return ApiC.Get("/api/update-check", 15000); }
            catch (Exception ex) { return J.N("ok", false, "current", Ver.Version, "error", "ValdeLio service not answering: " + ex.GetBaseException().Message); }
        }
        try {
            // Reads the variable again; DevFeed has already checked it is a loopback http URI.
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("NORLAFEN_UPDATE_FEED"));
            rq.UserAgent = "ValdeLio/" + Ver.Version + " (Windows)";
            rq.Timeout = 8000;
            rq.ReadWriteTimeout = 8000;
            rq.Proxy = null;  // never stall on a PAC lookup
            // Redirects are not followed, so the response must come from the given URL itself.
            rq.AllowAutoRedirect = false;
            string body;
            using (HttpWebResponse rp = (HttpWebResponse)rq.GetResponse())
            using (StreamReader sr = new StreamReader(rp.GetResponseStream())) body = sr.ReadToEnd();
            var f = J.Obj(body);
            // A missing version becomes "", which marks the check as not ok.
            string latest = J.S(f, "version", null) ?? "";
            // newer compares the feed against the running build: latest 1.25.10 with current
            // 1.25.9 gives true.
            return J.N("ok", latest != "",
                "current", Ver.Version, "latest", latest,
                "newer", latest != "" && CmpVer(latest, Ver.Version) > 0,
                "notes", J.S(f, "notes", null),
                "error", latest == "" ? "no version in the feed" : null);
        } catch (Exception ex) {
            // Connection failures, timeouts and unreadable bodies all become ok=false, carrying
            // the innermost exception's message.
            return J.N("ok", false, "current", Ver.Version, "error", ex.GetBaseException().Message);
        }
    }

    // What the result means. "prompt" = pop the dialog.
    public static string Decide(Dictionary<string, object> v, bool manual, string skip) {
        // The failure test comes first, so an unusable result never reaches the newer or skip
        // checks.
        if (v == null || !J.B(v, "ok", false)) return "offline";
        if (!J.B(v, "newer", false)) return "uptodate";
        // A skip only silences automatic checks; a manual check always prompts. The match is exact
        // text, so "v1.3" does not skip "1.3".
        if (!manual && !string.IsNullOrEmpty(skip) && skip == J.S(v, "latest", null)) return "skipped";
        return "prompt";
    }

    /// <summary>
    /// Returns 2 unless DevFeed holds. args[1] is the log path, args[2] the button to press
    /// (install, later, skip, otherwise none) and args[3] "manual" for a manual check.
    /// </summary>
    public static int RunTest(string[] args) {
        if (!DevFeed()) return 2;
        string log = args[1]; string click = args.Length > 2 ? args[2] : "none";
        bool manual = args.Length > 3 && args[3] == "manual";
        // Appends time-stamped lines to the log and ignores write failures.
        Action<string> W = s => { try { File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n"); } catch { } };
        var v = Check();
        string d = Decide(v, manual, Skip);
        W("check: ok=" + J.B(v, "ok", false) + " current=" + J.S(v, "current", null) + " latest=" + J.S(v, "latest", null) + " newer=" + J.B(v, "newer", false) + " error=" + J.S(v, "error", null));
        W("auto=" + AutoOn + " skip='" + Skip + "' manual=" + manual + " -> decision=" + d + " | says: " + Words(d, v));
        // Any decision other than prompt ends the test without a window.
        if (d != "prompt") return 0;
        Application.EnableVisualStyles();
        UpdateForm f = new UpdateForm(v);
        string latest = J.S(v, "latest", null);
        f.Install += () => W("Install pressed: dev feed, so the service was NOT asked (normal tray: POST /api/update device=self)");
        f.Later += () => W("Later pressed: nothing stored, asks again next start");
        // Stores the offered version, so the next automatic check against the same latest decides
        // "skipped".
        f.Skipped += () => { Set("skipVersion", latest); W("Skip pressed: skipVersion now '" + Skip + "'"); };
        // With no click, the window stays 8 s and is then closed; otherwise the chosen button is
        // pressed after 2.5 s. Application.Run returns once the form closes.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer(); t.Interval = click == "none" ? 8000 : 2500;
        t.Tick += (s, e) => { t.Stop(); W("window shown: '" + f.Text + "' buttons: " + f.BInstall.Text + " / " + f.BLater.Text + " / " + f.BSkip.Text);
            if (click == "install") f.BInstall.PerformClick(); else if (click == "later") f.BLater.PerformClick(); else if (click == "skip") f.BSkip.PerformClick(); else f.Close(); };
        t.Start();
        Application.Run(f);
        W("settings now: " + J.Str(Load()));
        return 0;
    }

    /// <summary>
    /// Any other decision, skipped included, yields the update-available text.
    /// </summary>
    public static string Words(string decision, Dictionary<string, object> v) {
        if (decision == "uptodate") return "You're up to date (v" + Ver.Version + ").";
        if (decision == "offline") return "Couldn't check — are you online?";
        return "Update available: ValdeLio " + J.S(v, "latest", null);
    }
}

/// <summary>
/// Offer window placed in the bottom-right corner. Each button first raises its event, then closes
/// the form.
/// </summary>
public class UpdateForm : Form {
    public event Action Install, Later, Skipped;
    public Button BInstall, BLater, BSkip;

    public UpdateForm(Dictionary<string, object> v) {
        Text = "ValdeLio update";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        // Manual start position is required so the Location set below is kept.
        ShowInTaskbar = true; TopMost = true; StartPosition = FormStartPosition.Manual;
        BackColor = Th.Bg; ForeColor = Th.Text;
        ClientSize = new Size(420, 180);
        Font = Th.Ui(8.4f, FontStyle.Regular);
        Rectangle a = Screen.PrimaryScreen.WorkingArea;
        // Width and Height are the outer size after ClientSize is set, leaving a 16 px margin from
        // the work area's right and bottom edges.
        Location = new Point(a.Right - Width - 16, a.Bottom - Height - 16);
        Label h = new Label(); h.Text = "Update available: ValdeLio " + J.S(v, "latest", null);
            h.ForeColor = Th.Text; h.Font = Th.Head(10.8f); h.AutoSize = false; h.Bounds = new Rectangle(16, 12, 388, 26);
        // Uses the fallback sentence when the result carries no notes.
        Label b = new Label(); b.Text = (string.IsNullOrEmpty(J.S(v, "notes", null)) ? "A newer version is ready." : J.S(v, "notes", null)) + "\n\nThis PC has " + J.S(v, "current", null) + ". It installs quietly; the link drops for about 20 seconds.";
            b.ForeColor = Th.Muted; b.AutoSize = false; b.Bounds = new Rectangle(16, 44, 388, 86);
        BInstall = Mk("Install", true, 16);
        BLater = Mk("Later", false, 124);
        BSkip = Mk("Skip this version", false, 232); BSkip.Width = 172;
        // Handlers run before Close, so a subscriber sees the form still open; with no subscriber
        // the button just closes it.
        BInstall.Click += (s, e) => { if (Install != null) Install(); Close(); };
        BLater.Click += (s, e) => { if (Later != null) Later(); Close(); };
        BSkip.Click += (s, e) => { if (Skipped != null) Skipped(); Close(); };
        Controls.AddRange(new Control[] { h, b, BInstall, BLater, BSkip });
        Web.HookAll(this);
    }
    /// <summary>
    /// All buttons are 100x32 on the row at y=136, with x given by the caller; the primary one gets
    /// the accent colours.
    /// </summary>
    Button Mk(string t, bool primary, int x) {
        return new Button { Text = t, ForeColor = primary ? Th.OnAccent : Th.Text,
            BackColor = primary ? Th.Accent : Th.Surface, Font = Th.Label(8.0f), FlatStyle = FlatStyle.Flat,
            Bounds = new Rectangle(x, 136, 100, 32),
            FlatAppearance = { BorderColor = primary ? Th.Accent : Th.BorderStrong,
                MouseOverBackColor = primary ? Th.AccentHover : Th.Surface2 } };
    }
}
}
