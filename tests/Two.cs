using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ValdeLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Two services on this machine, as a user runs them: the relay stand-in, then ValdeLioSvc.exe
// installed into two data folders with their own ports and started under mono-service.
public class Two : IDisposable {
    public static readonly string Root = FindRoot();
    readonly Process _relay;
    readonly Process[] _svc = new Process[3];
    public readonly string[] Data = new string[3];
    public readonly int[] ApiPort = new int[3];
    readonly int _base;

    // the tray's adb is the stand-in phone's, whichever test first wakes Adb
    static Two() { Environment.SetEnvironmentVariable("VALDELIO_ADB", Path.Combine(Root, "stubs", "phone", "adb")); }

    static string FindRoot() {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "stubs", "relay.py"))) d = d.Parent;
        return d.FullName;
    }
    static string Svc { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValdeLioSvc.exe"); } }

    public Two() {
        _base = 48000 + new Random().Next(0, 90) * 10;
        _relay = Start("python3", Path.Combine(Root, "stubs", "relay.py") + " " + (_base + 9), null);
        for (int n = 1; n <= 2; n++) {
            Data[n] = Path.Combine(Path.GetTempPath(), "valdelio-test-" + _base + "-" + n);
            if (Directory.Exists(Data[n])) Directory.Delete(Data[n], true);
            ApiPort[n] = _base + n * 3;
            var inst = Start("mono", Svc + " install Name PC-" + n + " Port " + (_base + n * 3 + 1) + " PeerPort " + (_base + (3 - n) * 3 + 1)
                + " ApiPort " + ApiPort[n] + " BeaconPort " + (_base + 8) + " RelayHost 127.0.0.1 RelayPort " + (_base + 9), Data[n]);
            inst.WaitForExit(30000);
            Up(n);
        }
        Until(() => Get(1, "/api/status") != null && Get(2, "/api/status") != null, 40, "both services answer");
    }

    public static Process Start(string exe, string args, string data) {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (data != null) psi.EnvironmentVariables["VALDELIO_DATA"] = data;
        psi.EnvironmentVariables["VALDELIO_NOHEAL"] = "1";
        psi.EnvironmentVariables["VALDELIO_CLAUDE"] = Path.Combine(Root, "stubs", "claude");
        var p = Process.Start(psi);
        p.OutputDataReceived += (s, e) => { }; p.ErrorDataReceived += (s, e) => { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        return p;
    }

    public void Up(int n) { _svc[n] = Start("mono", "/usr/lib/mono/4.5/mono-service.exe -l:" + Data[n] + "/svc.lock " + Svc, Data[n]); }
    public void Restart(int n) { Down(n); Up(n); Until(() => Get(n, "/api/status") != null, 40, "service " + n + " back"); }
    public void Down(int n) { try { _svc[n].Kill(); _svc[n].WaitForExit(10000); } catch { } try { File.Delete(Data[n] + "/svc.lock"); } catch { } }

    public Dictionary<string, object> Get(int n, string path) { try { return Call(n, path, null, File.ReadAllText(Data[n] + "/api.token")); } catch { return null; } }
    public Dictionary<string, object> Post(int n, string path, Dictionary<string, object> b) { return Call(n, path, b ?? J.N(), File.ReadAllText(Data[n] + "/api.token")); }
    public Dictionary<string, object> Call(int n, string path, Dictionary<string, object> b, string token) {
        var rq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ApiPort[n] + path);
        rq.Headers["X-ValdeLio-Token"] = token; rq.Timeout = 200000; rq.Proxy = null;
        if (b != null) { rq.Method = "POST"; var x = Encoding.UTF8.GetBytes(J.Str(b)); using (var s = rq.GetRequestStream()) s.Write(x, 0, x.Length); }
        try { using (var r = rq.GetResponse()) using (var sr = new StreamReader(r.GetResponseStream())) return J.Obj(sr.ReadToEnd()); }
        catch (WebException e) when (e.Response != null) { using (var sr = new StreamReader(e.Response.GetResponseStream())) { var d = J.Obj(sr.ReadToEnd()); d["http"] = (int)((HttpWebResponse)e.Response).StatusCode; return d; } }
    }
    public Dictionary<string, object> Config(int n) { return J.Obj(File.ReadAllText(Data[n] + "/node.json")); }
    public string Log(int n) { try { return File.ReadAllText(Data[n] + "/logs/valdelio.log"); } catch { return ""; } }

    public static void Until(Func<bool> ok, int seconds, string what) {
        for (int i = 0; i < seconds * 2; i++) { try { if (ok()) return; } catch { } Thread.Sleep(500); }
        Assert.True(false, "timed out waiting for: " + what);
    }

    // PC-1 becomes the main computer, PC-2 joins it with the code and is approved.
    public void Pair() {
        Assert.True(J.B(Post(1, "/api/system", J.N("action", "main")), "ok"));
        Restart(1);
        string code = J.S(Config(1), "SystemCode");
        Assert.True(J.B(Post(2, "/api/system", J.N("action", "join", "code", code)), "ok"));
        Dictionary<string, object> req = null;
        Until(() => (req = J.A(Get(1, "/api/status"), "pairing").OfType<Dictionary<string, object>>().FirstOrDefault()) != null, 60, "the pairing request");
        Assert.True(J.B(Post(1, "/api/pair/approve", J.N("iid", J.S(req, "iid"))), "ok"));
        Until(() => J.S(Config(2), "Role") == "spoke", 30, "PC-2 paired");
    }
    public Dictionary<string, object> PeerOf(int n) { return J.A(Get(n, "/api/status"), "peers").OfType<Dictionary<string, object>>().FirstOrDefault(); }

    public virtual void Dispose() {
        Down(1); Down(2);
        try { _relay.Kill(); } catch { }
    }
}
