using System.Collections.Generic;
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
}
