/*
 * Frames text messages over a stream and opens TCP connections with a deadline. Write and Read
 * mirror each other: Write prefixes the UTF-8 bytes with their length. Read recovers that length,
 * rejects it above Max, then reads exactly that many bytes through Fill.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net.Sockets;
using System.Text;

// Length-prefixed frames: 4-byte big-endian length + UTF-8 JSON.
namespace ValdeLio {
    public static class Wire {
        public const int Max = 16 * 1024 * 1024;
        public static async Task Write(Stream s, string json) {
            var b = Encoding.UTF8.GetBytes(json);
            var h = new byte[] { (byte)(b.Length >> 24), (byte)(b.Length >> 16), (byte)(b.Length >> 8), (byte)b.Length };
            // The header and payload go out in one buffer with a single write call.
            var both = new byte[4 + b.Length]; Buffer.BlockCopy(h, 0, both, 0, 4); Buffer.BlockCopy(b, 0, both, 4, b.Length);
            await s.WriteAsync(both, 0, both.Length).ConfigureAwait(false);
            await s.FlushAsync().ConfigureAwait(false);
        }
        private static async Task<bool> Fill(Stream s, byte[] buf, int n) {
            int got = 0;
            while (got < n) {
                int r = await s.ReadAsync(buf, got, n - got).ConfigureAwait(false);
                // A zero-byte read means the stream ended, even mid-frame. Read turns this into a
                // null result rather than an exception.
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }
        public static async Task<string> Read(Stream s) {
            var h = new byte[4];
            if (!await Fill(s, h, 4).ConfigureAwait(false)) return null;
            // A header of 00 00 01 00 gives 256. A set top bit makes the value negative, so it is
            // rejected.
            int len = (h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3];
            if (len < 0 || len > Max) throw new IOException("frame too large");
            var buf = new byte[len];
            if (!await Fill(s, buf, len).ConfigureAwait(false)) return null;
            return Encoding.UTF8.GetString(buf);
        }
        public static async Task<TcpClient> Connect(string host, int port, int timeoutMs) {
            var c = new TcpClient { NoDelay = true };
            var t = c.ConnectAsync(host, port);
            // Losing the race to the delay, a faulted connect or an unconnected client each close
            // the socket before throwing.
            if (await Task.WhenAny(t, Task.Delay(timeoutMs)).ConfigureAwait(false) != t || t.IsFaulted || !c.Connected) {
                try { c.Close(); } catch { }
                if (t.IsFaulted) throw t.Exception.GetBaseException();
                throw new TimeoutException("connect " + host + ":" + port);
            }
            return c;
        }
    }
}
