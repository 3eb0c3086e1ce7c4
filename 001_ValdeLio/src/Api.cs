using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace ValdeLio {
    // The local API the tray (and the phone relay on this PC) calls: HTTP on 127.0.0.1:ApiPort, each
    // request carrying the token of api.token in X-ValdeLio-Token.
    public class Api {
        readonly Node _n;
        HttpListener _l;
        public Api(Node n) { _n = n; }

        public void Start() {
            _l = new HttpListener();
            _l.Prefixes.Add("http://127.0.0.1:" + _n.Cfg.ApiPort + "/");
            _l.Start();
            Log.W("local API on 127.0.0.1:" + _n.Cfg.ApiPort);
            Task.Run(async () => {
                while (_l.IsListening) {
                    HttpListenerContext c;
                    try { c = await _l.GetContextAsync().ConfigureAwait(false); } catch { return; }
                    _ = Task.Run(() => Serve(c));
                }
            });
        }
        public void Stop() { try { _l?.Stop(); } catch { } }

        async Task Serve(HttpListenerContext c) {
            int code = 200; Dictionary<string, object> r;
            try {
                string token = File.ReadAllText(Paths.ApiToken).Trim();
                if (token.Length == 0 || c.Request.Headers["X-ValdeLio-Token"] != token) { code = 401; r = J.N("error", "wrong or missing token"); }
                else {
                    Dictionary<string, object> b = J.N();
                    if (c.Request.HasEntityBody) using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) { string t = sr.ReadToEnd(); if (t.Trim().Length > 0) b = J.Obj(t); }
                    r = await Route(c.Request.Url.AbsolutePath, c.Request.QueryString, b).ConfigureAwait(false);
                    if (r == null) { code = 404; r = J.N("error", "no such route " + c.Request.Url.AbsolutePath); }
                }
            } catch (Exception e) { code = 500; r = J.N("error", e.GetBaseException().Message); }
            try {
                byte[] o = Encoding.UTF8.GetBytes(J.Str(r));
                c.Response.StatusCode = code; c.Response.ContentType = "application/json; charset=utf-8"; c.Response.ContentLength64 = o.Length;
                c.Response.OutputStream.Write(o, 0, o.Length); c.Response.Close();
            } catch { }
        }

        async Task<Dictionary<string, object>> Route(string path, System.Collections.Specialized.NameValueCollection q, Dictionary<string, object> b) {
            const string who = "the owner on this PC";
            string mid = J.S(b, "machine");
            switch (path) {
                case "/api/status": return _n.LocalStatus(q["full"] != "0");
                case "/api/watch": return _n.WatchBoard();
                case "/api/watch/push": return _n.PushSnapshot(b);
                case "/api/watch/action":
                    if (string.IsNullOrEmpty(mid) || mid == _n.Cfg.Id) return _n.WatchActionLocal(b, who);
                    return await ToPeer(mid, "watch-action", b, 90000).ConfigureAwait(false);
                case "/api/procs": return _n.Cfg.IsHub ? await _n.ProcsFull(mid, J.S(b, "sort")).ConfigureAwait(false) : _n.WatchProcs(mid ?? _n.Cfg.Id, J.S(b, "sort"));
                case "/api/procs/tag": return _n.ProcsTag(b, who);
                case "/api/police": return _n.PoliceBoard(q["full"] == "1");
                case "/api/police/act":
                    if (!string.IsNullOrEmpty(mid) && mid != _n.Cfg.Id && !_n.Peers.ContainsKey(mid)) return J.N("error", "no such PC " + mid);
                    return await _n.PoliceAct(b, J.S(b, "from") ?? who).ConfigureAwait(false);
                case "/api/autoclean": return _n.AutoCleanSet(J.B(b, "on"), who);
                case "/api/optimize": return await _n.OptimizeOp(b, who).ConfigureAwait(false);
                case "/api/optimize/status": return _n.OptimizeStatus(J.S(b, "id"));
                case "/api/update-check": return Node.CheckUpdate();
                case "/api/update": return await _n.Update(J.S(b, "device")).ConfigureAwait(false);
                case "/api/repair": {
                    string dev = J.S(b, "device");
                    if (dev == null || dev == "self" || dev == _n.Cfg.Id) return await _n.Heal.Run("fix", null, who).ConfigureAwait(false);
                    return await ToPeer(dev, "run", J.N("mode", "fix"), 180000).ConfigureAwait(false);
                }
                case "/api/pair/approve": return _n.ApprovePair(J.S(b, "iid"), J.S(b, "name"));
                case "/api/pair/deny": return _n.DenyPair(J.S(b, "iid"));
                case "/api/system": return _n.SystemChoice(b);
                case "/api/keeper": return q.Count == 0 && b.Count == 0 ? _n.KeeperJ() : _n.KeeperPost(b);
                case "/api/input-key": return _n.InputKey(J.S(b, "pc"));
                case "/api/app-jobs": return J.N("ok", true, "jobs", _n.PendingAppJobs());
                case "/api/app-jobs/state": return _n.AppJobState(b);
                case "/api/app-update": return J.S(b, "id") != null ? _n.AppJobJ(J.S(b, "id")) : _n.QueueAppUpdate(J.S(b, "peer"), who, J.B(b, "confirm"));
                case "/api/dogpack": return _n.DogPackQueue(b, who);
                case "/api/dogpack/jobs": return J.N("ok", true, "jobs", _n.PendingDogJobs());
                case "/api/dogpack/state": return _n.DogJobState(b);
            }
            return null;
        }

        async Task<Dictionary<string, object>> ToPeer(string id, string type, Dictionary<string, object> b, int ms) {
            Peer p;
            if (!_n.Peers.TryGetValue(id, out p)) return J.N("error", "no such PC " + id);
            return await _n.Send(p, type, b, ms).ConfigureAwait(false);
        }
    }

    public static class SvcProgram {
        // "install" writes the first node.json and api.token; without arguments the service runs.
        public static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "install") {
                Directory.CreateDirectory(Paths.Data);
                if (NodeConfig.Load() == null) {
                    var c = new NodeConfig { InstallId = Crypto.Token(12), Name = Environment.MachineName, Id = Environment.MachineName.ToLowerInvariant() };
                    for (int i = 1; i + 1 < args.Length; i += 2) {
                        var pr = typeof(NodeConfig).GetProperty(args[i].TrimStart('-'), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                        if (pr == null || !pr.CanWrite) { Console.Error.WriteLine("unknown setting " + args[i]); return 2; }
                        pr.SetValue(c, Convert.ChangeType(args[i + 1], pr.PropertyType));
                    }
                    c.Save();
                }
                if (!File.Exists(Paths.ApiToken)) Util.AtomicWrite(Paths.ApiToken, Crypto.Token(32));
                Console.WriteLine("ValdeLio installed: " + Paths.Config);
                return 0;
            }
            ServiceBase.Run(new ValdeLioService());
            return 0;
        }
    }
}
