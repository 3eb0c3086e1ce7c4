using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using ValdeLio;
using Xunit;

// PC-1 the main computer, PC-2 linked to it; a program new to both is running.
public class Paired : Two {
    public readonly Process Stranger;
    public readonly string Mail = Path.Combine(Path.GetTempPath(), "valdelio-test-mail-" + Guid.NewGuid().ToString("N"));
    readonly Process _smtp;
    public Paired() {
        Pair();
        Until(() => Log(2).Contains("baseline stranger"), 60, "PC-2's first look at its programs");
        string exe = Path.Combine(Path.GetTempPath(), "vlstranger" + new Random().Next(1000, 9999));
        File.Copy("/bin/sleep", exe, true);
        Stranger = Process.Start(exe, "600");
        _smtp = Start("python3", Path.Combine(Root, "stubs", "smtp.py") + " " + (ApiPort[1] + 20) + " " + Mail, null);
        Until(() => File.Exists(Path.Combine(Mail, "cert.pem")), 20, "the mail stand-in");
        Trust(Mail);
        var c = Config(1); var a = J.D(c, "Alerts");
        a["SmtpHost"] = "localhost"; a["SmtpPort"] = ApiPort[1] + 20; a["MailTo"] = "owner@home.example"; a["MailFrom"] = "valdelio@home.example";
        File.WriteAllText(Data[1] + "/node.json", J.Str(c));
        Restart(1);
    }
    // Mono trusts a stand-in's certificate beside the system's own roots
    public static void Trust(string folder) {
        File.WriteAllText(Path.Combine(folder, "roots.pem"), File.ReadAllText("/etc/ssl/certs/ca-certificates.crt") + File.ReadAllText(Path.Combine(folder, "cert.pem")));
        Start("cert-sync", Path.Combine(folder, "roots.pem"), null).WaitForExit();
    }
    public override void Dispose() { try { Stranger.Kill(); } catch { } try { _smtp.Kill(); } catch { } base.Dispose(); }
}

public class PairedTests : IClassFixture<Paired> {
    readonly Paired _t;
    public PairedTests(Paired t) { _t = t; }
    Dictionary<string, object> StrangerOn(string machine) {
        var board = _t.Get(1, "/api/police?full=0");
        return J.A(board, "pending").OfType<Dictionary<string, object>>().FirstOrDefault(p => J.S(p, "machine") == machine && J.L(p, "pid") == _t.Stranger.Id);
    }

    [Fact]
    public void PoliceAsksAboutANewProgramAndStopsItOnTheLinkedPc() {
        Dictionary<string, object> p = null;
        Two.Until(() => (p = StrangerOn("pc-2")) != null, 120, "the new program in PC-2's report");
        Assert.NotNull(J.S(_t.Post(1, "/api/police/act", J.N("act", "dance", "key", "x")), "error"));
        Assert.NotNull(J.S(_t.Post(1, "/api/police/act", J.N("act", "stop", "machine", "pc-9", "pid", 1)), "error"));
        var r = _t.Post(1, "/api/police/act", J.N("act", "stop", "machine", "pc-2", "key", J.S(p, "key"), "pid", J.L(p, "pid"), "startMs", J.L(p, "startMs"), "answer", true));
        Assert.True(J.B(r, "ok"), J.S(r, "error"));
        Assert.True(_t.Stranger.WaitForExit(10000));
        Assert.Contains("stopped", J.S(r, "msg"));
    }

    [Fact]
    public void KeepRunningAwayAndTheColourOfAProgram() {
        var r = _t.Post(1, "/api/police/act", J.N("act", "keep-running", "machine", "pc-2", "key", "%user%\\tools\\keep.exe", "exe", "keep.exe", "title", "Keep"));
        Assert.True(J.B(r, "ok"));
        var procs = _t.Post(1, "/api/procs", J.N("machine", "pc-2", "sort", "mem"));
        Assert.Contains(J.A(procs, "alive").OfType<Dictionary<string, object>>(), a => J.S(a, "key") == "%user%\\tools\\keep.exe");
        Assert.True(J.B(_t.Post(1, "/api/police/act", J.N("act", "keep-running-off", "machine", "pc-2", "key", "%user%\\tools\\keep.exe")), "ok"));
        Assert.True(J.B(_t.Post(1, "/api/police/act", J.N("act", "away", "on", true)), "away"));
        Assert.False(J.B(_t.Post(1, "/api/police/act", J.N("act", "away", "on", false)), "away"));
        Assert.NotNull(J.S(_t.Post(1, "/api/procs/tag", J.N("key", "x", "cls", "purple")), "error"));
        Assert.True(J.B(_t.Post(1, "/api/autoclean", J.N("on", true)), "autoClean"));
        Assert.False(J.B(_t.Post(1, "/api/autoclean", J.N("on", false)), "autoClean"));
        // a colour file that can't be read at the service's first look is not taken for an empty one
        Assert.True(J.B(_t.Post(1, "/api/procs/tag", J.N("key", "%user%\\kept.exe", "cls", "essential")), "ok"));
        string tags = _t.Data[1] + "/optimize-tags.json";
        File.Move(tags, tags + ".held");
        Two.Start("ln", "-s /proc/self/mem " + tags, null).WaitForExit();
        _t.Restart(1);
        _t.Post(1, "/api/procs/tag", J.N("key", "%user%\\other.exe", "cls", "optional"));
        File.Delete(tags); File.Move(tags + ".held", tags);
        Assert.True(J.B(_t.Post(1, "/api/procs/tag", J.N("key", "%user%\\third.exe", "cls", "optional")), "ok"));
        Assert.Contains("kept.exe", File.ReadAllText(tags));
        Two.Until(() => J.S(_t.PeerOf(1), "best") != null, 60, "PC-2 linked again");
    }

    [Fact]
    public void OptimizeShowsItsPlanThenRunsIt() {
        string exe = Path.Combine(Path.GetTempPath(), "vlcango" + new Random().Next(1000, 9999));
        File.Copy("/bin/sleep", exe, true);
        var p = Process.Start(exe, "600");
        Dictionary<string, object> row = null;
        Two.Until(() => (row = J.A(_t.Post(1, "/api/procs", J.N("machine", "pc-2")), "procs").OfType<Dictionary<string, object>>().FirstOrDefault(x => J.L(x, "pid") == p.Id)) != null, 90, "the program in PC-2's list");
        Assert.True(J.B(_t.Post(1, "/api/procs/tag", J.N("key", J.S(row, "key"), "cls", "optional", "title", "can go", "exe", J.S(row, "exe"))), "ok"));
        var plan = _t.Post(1, "/api/optimize", J.N("machine", "pc-2", "dry", true));
        Assert.Contains(J.A(plan, "procs").OfType<Dictionary<string, object>>(), x => J.S(x, "exe") == J.S(row, "exe"));
        var run = _t.Post(1, "/api/optimize", J.N("machine", "pc-2", "confirm", true));
        Two.Until(() => J.S(_t.Post(1, "/api/optimize/status", J.N("id", J.S(run, "id"))), "state") == "done", 60, "optimize done");
        Assert.True(p.WaitForExit(5000));
        Assert.NotNull(J.S(_t.Post(1, "/api/optimize/status", J.N("id", "nope")), "error"));
    }

    [Fact]
    public void WatchBoardShowsBothPcsAndThePhoneAndStopsAProcessThere() {
        Assert.True(J.B(_t.Post(1, "/api/watch/push", J.N("v", 1, "id", "phone-1", "name", "Phone", "os", "android", "procs", new object[0], "disks", new object[] { J.N("mount", "/data", "free", 1, "total", 100) })), "ok"));
        Assert.NotNull(J.S(_t.Post(1, "/api/watch/push", J.N("id", "phone-1")), "error"));
        Two.Until(() => J.A(_t.Get(1, "/api/watch"), "machines").Length == 3, 60, "PC-1, PC-2 and the phone on the board");
        Two.Until(() => J.A(_t.Get(1, "/api/watch"), "crew").OfType<Dictionary<string, object>>().Any(c => J.S(c, "name") == "PC-2" && J.S(c, "state") == "green"), 60, "PC-2 green on the crew grid");
        var p = Process.Start("sleep", "600");
        Two.Until(() => J.A(J.A(_t.Get(1, "/api/watch"), "machines").OfType<Dictionary<string, object>>().First(m => J.S(m, "id") == "pc-2"), "procs").Length > 0, 60, "PC-2's processes");
        System.Threading.Thread.Sleep(16000);
        var r = _t.Post(1, "/api/watch/action", J.N("machine", "pc-2", "action", "stop-process", "pid", p.Id, "name", "sleep", "confirm", true));
        Assert.True(J.B(r, "ok"), J.S(r, "error"));
        Assert.True(p.WaitForExit(5000));
        // the phone's nearly full disk becomes an alert, kept in the list and mailed
        Two.Until(() => Directory.GetFiles(_t.Mail, "*.eml").Any(f => File.ReadAllText(f).Contains("almost full")), 90, "the alert mail");
        Assert.Contains(J.A(_t.Get(1, "/api/status"), "alerts").OfType<Dictionary<string, object>>(), x => J.S(x, "title").Contains("Phone disk /data almost full"));
    }

    [Fact]
    public void RepairHereAndOnTheLinkedPc() {
        var own = _t.Post(1, "/api/repair", J.N("device", "self"));
        Assert.Contains(J.A(own, "checks").OfType<Dictionary<string, object>>(), c => J.S(c, "id") == "peers");
        var theirs = _t.Post(1, "/api/repair", J.N("device", "pc-2"));
        Assert.True(J.B(theirs, "ok"), J.S(theirs, "error"));
        Assert.Contains(J.A(theirs, "checks").OfType<Dictionary<string, object>>(), c => J.S(c, "id") == "relay");
        Assert.NotNull(J.S(_t.Post(1, "/api/repair", J.N("device", "pc-9")), "error"));
    }

    [Fact]
    public void UpdateCheckReadsTheFeedAndTheUpdateGoesToTheLinkedPc() {
        string site = Path.Combine(_t.Mail, "site");
        Directory.CreateDirectory(Path.Combine(site, "downloads", "valdelio"));
        File.WriteAllText(Path.Combine(site, "downloads", "valdelio", "latest.json"), J.Str(J.N("version", "9.9.9", "url", "https://downloads.vendor.example/downloads/valdelio/ValdeLio-Setup.exe", "size", 4)));
        var feed = Two.Start("python3", Path.Combine(Two.Root, "stubs", "feed.py") + " 443 " + site, null);
        try {
            Two.Until(() => File.Exists(Path.Combine(site, "cert.pem")), 20, "the feed stand-in");
            Paired.Trust(site);
            var c = _t.Post(1, "/api/update-check", null);
            Assert.True(J.B(c, "newer"), J.S(c, "error"));
            Assert.Equal("9.9.9", J.S(c, "latest"));
            // PC-2 gets the update script; running it is Windows' part
            Two.Until(() => J.S(_t.Post(1, "/api/update", J.N("device", "pc-2")), "error") == "PowerShell is not on this computer", 60, "PC-2 running the update");
        } finally { feed.Kill(); }
    }

    [Fact]
    public void DogPackJobIsQueuedHandedOutAndReported() {
        var q = _t.Post(1, "/api/dogpack", J.N("title", "WATCH: disk full", "text", "C: is full", "machine", "pc-2"));
        Assert.True(J.B(q, "ok"));
        Assert.Contains("Already", J.S(_t.Post(1, "/api/dogpack", J.N("title", "WATCH: disk full", "machine", "pc-2")), "msg"));
        var jobs = J.A(_t.Post(1, "/api/dogpack/jobs", null), "jobs").OfType<Dictionary<string, object>>().ToList();
        Assert.Contains(jobs, j => J.S(j, "id") == J.S(q, "id") && J.S(j, "text").Contains("PC-2"));
        Assert.Empty(J.A(_t.Post(1, "/api/dogpack/jobs", null), "jobs"));
        Assert.True(J.B(_t.Post(1, "/api/dogpack/state", J.N("id", J.S(q, "id"), "state", "done", "msg", "fixed")), "ok"));
        Assert.Contains(J.A(_t.Get(1, "/api/status"), "alerts").OfType<Dictionary<string, object>>(), a => J.S(a, "title") == "WATCH: sent to The Dog Pack");
        Assert.NotNull(J.S(_t.Post(2, "/api/dogpack", J.N("title", "x")), "error"));
    }

    [Fact]
    public void KeeperReportShowsInTheStatus() {
        Assert.True(J.B(_t.Post(1, "/api/keeper", J.N("files", new object[] { J.N("peer", "PC-2", "state", "green", "detail", "share reachable") }, "paused", false)), "ok"));
        var k = J.D(_t.Get(1, "/api/status"), "keeper");
        Assert.Equal("PC-2", J.S(J.A(k, "files").OfType<Dictionary<string, object>>().Single(), "peer"));
        Assert.True(J.L(k, "trayAgeSec") < 60);
    }

    [Fact]
    public void RoamingKeysReachTheInputAgentOfTheLinkedPcAndAWrongKeyIsRefused() {
        Environment.SetEnvironmentVariable("VALDELIO_DATA", _t.Data[2]);
        InputAgent.Start();
        Two.Until(() => { using (var c = new TcpClient()) { c.Connect("127.0.0.1", InSess.Port); return true; } }, 40, "PC-2's input agent");
        Environment.SetEnvironmentVariable("VALDELIO_DATA", _t.Data[1]);
        Two.Until(() => J.A(_t.Post(1, "/api/input-key", J.N("pc", "pc-2")), "ips").Length > 0, 60, "a direct path to PC-2");
        var d = new Roam.Dev { Id = "pc-2", Name = "PC-2", Kind = "pc" };
        var link = new PcLink(d);
        link.Ensure();
        Assert.True(d.Up, d.Info);
        Assert.True(d.NW > 0);
        link.Key(0x41, 0x1E, false, true);
        Two.Until(() => (InputAgent.LastKey ?? "").StartsWith("65 down"), 10, "the key at the agent");
        using (var c = new TcpClient("127.0.0.1", InSess.Port)) Assert.Throws<IOException>(() => InSess.Client(c, new byte[32]));
        link.Drop();
    }
}
