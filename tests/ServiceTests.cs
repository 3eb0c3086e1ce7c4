using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ValdeLio;
using Xunit;

public class ServiceTests : IClassFixture<Two> {
    readonly Two _t;
    public ServiceTests(Two t) { _t = t; }

    [Fact]
    public void WrongTokenIsRefused() {
        var r = _t.Call(1, "/api/status", null, "not-the-token");
        Assert.Equal(401, (int)r["http"]);
        Assert.Null(J.D(r, "node"));
    }

    [Fact]
    public void JoinPairPingThenReachThroughTheRelay() {
        // a code of no system reaches no main computer; a malformed one is refused at once
        Assert.NotNull(J.S(_t.Post(2, "/api/system", J.N("action", "join", "code", "12")), "error"));
        _t.Pair();
        Two.Until(() => J.S(_t.PeerOf(1), "state") == "green" && J.S(_t.PeerOf(2), "state") == "green", 60, "both see each other");
        Assert.Equal("PC-2", J.S(_t.PeerOf(1), "name"));
        Assert.Equal("lan", J.S(_t.PeerOf(2), "best"));
        Assert.NotNull(J.S(_t.Post(2, "/api/system", J.N("action", "main")), "error"));

        foreach (int n in new[] { 1, 2 }) {      // close the direct path both ways
            var c = _t.Config(n); c["PeerPort"] = 9;
            File.WriteAllText(_t.Data[n] + "/node.json", J.Str(c));
            _t.Restart(n);
        }
        Two.Until(() => J.S(_t.PeerOf(1), "best") == "relay" && J.S(_t.PeerOf(2), "best") == "relay", 60, "the relay path");
    }

    [Fact]
    public void TrayStartsReportsToItsServiceAndASecondStartShowsTheFirstOnesWindow() {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValdeLio.exe");
        var tray = Two.Start("mono", exe, _t.Data[1]);
        try {
            Two.Until(() => J.D(J.D(_t.Get(1, "/api/status"), "keeper"), "claudeTray") != null, 60, "the tray's keeper report");
            Assert.DoesNotContain("ValdeLio 1.25.2", Windows());
            var second = Two.Start("mono", exe, _t.Data[1]);
            Assert.True(second.WaitForExit(30000));
            Two.Until(() => Windows().Contains("\"ValdeLio 1.25.2\""), 30, "the dashboard of the first tray");
            Assert.False(tray.HasExited);
        } finally { tray.Kill(); }
    }
    static string Windows() {
        var p = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
        string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o;
    }
}
