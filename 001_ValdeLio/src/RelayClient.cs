using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeLio {
    // The way to a peer when no direct path works: one TCP link to the relay at RelayHost:RelayPort,
    // Wire frames of JSON. The relay only passes sealed envelopes between the PCs of one system
    // (the hub and the devices it pushed), and pairing requests to the hub of a system code.
    public class RelayClient {
        readonly Node _n;
        TcpClient _c;
        readonly SemaphoreSlim _wl = new SemaphoreSlim(1, 1);
        readonly ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>> _wait = new ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>>();
        volatile bool _closed;
        public volatile bool Connected;
        public volatile string LastError;
        public List<string> Online = new List<string>();

        public RelayClient(Node n) { _n = n; }

        public async Task Loop() {
            while (!_closed && !_n.Ct.IsCancellationRequested) {
                try {
                    if (string.IsNullOrEmpty(_n.Cfg.RelayHost)) throw new Exception("no relay set");
                    _c = await Wire.Connect(_n.Cfg.RelayHost, _n.Cfg.RelayPort, 8000).ConfigureAwait(false);
                    await SendRaw(J.N("op", "hello", "id", _n.MyId, "sys", Node.NormCode(_n.Cfg.SystemCode), "hub", _n.Cfg.IsHub,
                        "token", _n.Cfg.IsHub ? _n.Cfg.RelayHubToken : _n.Cfg.RelayToken)).ConfigureAwait(false);
                    var s = _c.GetStream();
                    var hi = J.Obj(await Util.WithTimeout(Wire.Read(s), 8000, "relay hello").ConfigureAwait(false) ?? "{}");
                    if (J.S(hi, "op") != "welcome") throw new Exception(J.S(hi, "error") ?? "relay refused");
                    Connected = true; LastError = null;
                    Log.W("relay: connected to " + _n.Cfg.RelayHost + ":" + _n.Cfg.RelayPort + " as " + _n.MyId);
                    PushDevices();
                    string raw;
                    while ((raw = await Wire.Read(s).ConfigureAwait(false)) != null) On(J.Obj(raw));
                    throw new Exception("relay closed the link");
                } catch (Exception e) {
                    if (LastError != e.GetBaseException().Message) Log.W("relay: " + e.GetBaseException().Message);
                    LastError = e.GetBaseException().Message;
                }
                Connected = false;
                try { _c?.Close(); } catch { }
                foreach (var w in _wait.Values) w.TrySetException(new Exception("relay link lost"));
                _wait.Clear();
                try { await Task.Delay(5000, _n.Ct).ConfigureAwait(false); } catch { }
            }
        }

        void On(Dictionary<string, object> m) {
            switch (J.S(m, "op")) {
                case "online": Online = J.A(m, "ids").Select(x => x.ToString()).ToList(); break;
                case "msg":
                    Task.Run(async () => {
                        string reply;
                        try { reply = await _n.HandleEnvelope(J.D(m, "data"), "relay").ConfigureAwait(false); }
                        catch (Exception e) { reply = J.Str(J.N("err", e.Message)); }
                        try { await SendRaw(J.N("op", "reply", "to", J.S(m, "from"), "rid", J.S(m, "rid"), "data", J.Obj(reply))).ConfigureAwait(false); } catch { }
                    });
                    break;
                case "reply":
                    TaskCompletionSource<Dictionary<string, object>> t;
                    if (_wait.TryRemove(J.S(m, "rid") ?? "", out t)) {
                        if (J.S(m, "error") != null) t.TrySetException(new Exception(J.S(m, "error"))); else t.TrySetResult(J.D(m, "data"));
                    }
                    break;
                case "pair":
                    var resp = _n.HandlePair(J.D(m, "data"), "relay");
                    SendRaw(J.N("op", "pair-reply", "to", J.S(m, "from"), "data", resp));
                    break;
                case "pair-reply": _n.PendingRelayPairReply = J.D(m, "data"); break;
            }
        }

        public async Task<Dictionary<string, object>> Request(Peer p, string type, Dictionary<string, object> body, int ms) {
            if (!Connected) throw new Exception("not connected to the relay");
            string rid = Crypto.Token(9);
            var t = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _wait[rid] = t;
            try {
                await SendRaw(J.N("op", "to", "to", p.Id, "rid", rid, "data", Crypto.Seal(p.Key, _n.MyId, p.Id, _n.NewInner(type, body)))).ConfigureAwait(false);
                var env = await Util.WithTimeout(t.Task, ms, type + " to " + p.Name + " via relay").ConfigureAwait(false);
                return _n.UnpackReply(p, env);
            } finally { _wait.TryRemove(rid, out _); }
        }

        // the hub tells the relay which devices belong to its system
        public void PushDevices() {
            if (!Connected || !_n.Cfg.IsHub) return;
            SendRaw(J.N("op", "devices", "ids", _n.Cfg.Devices.Where(d => !d.Revoked).Select(d => (object)d.Id).ToArray()));
        }

        public async Task SendRaw(Dictionary<string, object> m) {
            var c = _c; if (c == null) throw new Exception("not connected to the relay");
            await _wl.WaitAsync().ConfigureAwait(false);
            try { await Wire.Write(c.GetStream(), J.Str(m)).ConfigureAwait(false); } finally { _wl.Release(); }
        }

        // drop the link; the loop connects again with the current settings
        public void Reconnect() { try { _c?.Close(); } catch { } }
        public void Close() { _closed = true; Reconnect(); }
    }
}
