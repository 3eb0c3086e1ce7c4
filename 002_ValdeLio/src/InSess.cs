/*
 * Runs an authenticated, encrypted message session over one TCP connection, and reads and writes
 * Windows clipboard text. Server and Client each perform one side of a pre-shared-key handshake.
 * Each side proves it holds the key with an HMAC over both 16-byte nonces. Both sides then derive
 * separate encryption and MAC keys for each direction. After that, Send and Recv exchange
 * length-prefixed frames of IV, AES ciphertext and a truncated HMAC-SHA256 tag, and each plaintext
 * carries a sequence number the receiver checks. Clip runs each clipboard call on a short-lived
 * STA thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ValdeLio {

    public class InSess : IDisposable {
        public const int Port = 47781;
        readonly TcpClient _c;
        readonly NetworkStream _s;
        /// <summary>
        /// Keys is the only place that sets these: _ek/_mk encrypt and tag outgoing frames, and
        /// _dk/_vk decrypt and check incoming ones.
        /// </summary>
        byte[] _ek, _mk, _dk, _vk;
        /// <summary>
        /// Both counters start at 0, so the first frame in each direction carries sequence 1.
        /// </summary>
        uint _sseq, _rseq;
        public string Remote;
        /// <summary>
        /// Serialises Send so that concurrent callers cannot interleave frame bytes on the stream
        /// or reuse a sequence number.
        /// </summary>
        readonly object _wl = new object();

        InSess(TcpClient c) {
            _c = c; c.NoDelay = true; _s = c.GetStream();
            // Remote stays null if the remote endpoint cannot be read.
            try { Remote = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString(); } catch { }
        }

        static byte[] Hmac(byte[] k, params byte[][] parts) {
            using (var h = new HMACSHA256(k)) {
                var ms = new MemoryStream();
                foreach (var p in parts) ms.Write(p, 0, p.Length);
                return h.ComputeHash(ms.ToArray());
            }
        }
        static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }
        static byte[] Rand(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }

        /// <summary>
        /// ORs the XOR of every byte pair instead of stopping at the first mismatch, so the running
        /// time does not depend on where the arrays differ.
        /// </summary>
        static bool Eq(byte[] a, int ao, byte[] b, int bo, int n) {
            int d = 0;
            for (int i = 0; i < n; i++) d |= a[ao + i] ^ b[bo + i];
            return d == 0;
        }
        /// <summary>
        /// Loops because Read may return fewer bytes than asked. A zero return means the peer
        /// closed, and it becomes an IOException.
        /// </summary>
        void ReadFull(byte[] b, int n) {
            int o = 0;
            while (o < n) { int r = _s.Read(b, o, n - o); if (r <= 0) throw new IOException("closed"); o += r; }
        }
        /// <summary>
        /// Each key is HMAC(K, label, sn, cn). The server sends with the "sc" keys and the client
        /// with the "cs" keys, so one side's _ek/_mk equal the other side's _dk/_vk.
        /// </summary>
        void Keys(byte[] K, byte[] sn, byte[] cn, bool server) {
            byte[] encCs = Hmac(K, Ascii("enc-cs"), sn, cn), macCs = Hmac(K, Ascii("mac-cs"), sn, cn);
            byte[] encSc = Hmac(K, Ascii("enc-sc"), sn, cn), macSc = Hmac(K, Ascii("mac-sc"), sn, cn);
            if (server) { _ek = encSc; _mk = macSc; _dk = encCs; _vk = macCs; }
            else { _ek = encCs; _mk = macCs; _dk = encSc; _vk = macSc; }
        }

        /// <summary>
        /// Sends the 20-byte hello ("MLI1" plus a nonce) and expects 48 bytes back: the client
        /// nonce (16) and HMAC(key,"C",sn,cn) (32). It then returns HMAC(key,"S",cn,sn), so the
        /// client can check the server too. The read timeout is 5 s during the handshake and 15 s
        /// after it, so a silent client makes Recv throw.
        /// </summary>
        public static InSess Server(TcpClient c, byte[] key) {
            var s = new InSess(c);
            s._s.ReadTimeout = 5000;
            byte[] sn = Rand(16);
            byte[] hello = Ascii("MLI1").Concat(sn).ToArray();
            s._s.Write(hello, 0, hello.Length);
            var resp = new byte[48];
            s.ReadFull(resp, 48);
            byte[] cn = resp.Take(16).ToArray();
            if (!Eq(resp, 16, Hmac(key, Ascii("C"), sn, cn), 0, 32)) throw new IOException("wrong key");
            byte[] proof = Hmac(key, Ascii("S"), cn, sn);
            s._s.Write(proof, 0, 32);
            s.Keys(key, sn, cn, true);
            s._s.ReadTimeout = 15000;
            return s;
        }

        /// <summary>
        /// Mirror of Server. A read timeout of -1 afterwards lets Recv block until a frame arrives
        /// or the connection closes.
        /// </summary>
        public static InSess Client(TcpClient c, byte[] key) {
            var s = new InSess(c);
            s._s.ReadTimeout = 5000;
            var hello = new byte[20];
            s.ReadFull(hello, 20);
            if (Encoding.ASCII.GetString(hello, 0, 4) != "MLI1") throw new IOException("not a ValdeLio input agent");
            byte[] sn = hello.Skip(4).ToArray();
            byte[] cn = Rand(16);
            byte[] resp = cn.Concat(Hmac(key, Ascii("C"), sn, cn)).ToArray();
            s._s.Write(resp, 0, resp.Length);
            var proof = new byte[32];
            s.ReadFull(proof, 32);
            if (!Eq(proof, 0, Hmac(key, Ascii("S"), cn, sn), 0, 32)) throw new IOException("agent has a different key");
            s.Keys(key, sn, cn, false);
            s._s.ReadTimeout = -1;
            return s;
        }

        /// <summary>
        /// The plaintext is a 4-byte big-endian sequence number, the type byte and the payload,
        /// encrypted under a fresh random IV. Example: an empty payload gives 5 plain bytes, 16
        /// ciphertext bytes after padding, len = 16+16+16 = 48, and a 52-byte frame.
        /// </summary>
        public void Send(byte type, byte[] payload = null) {
            payload = payload ?? new byte[0];
            lock (_wl) {
                var plain = new byte[5 + payload.Length];
                uint seq = ++_sseq;
                plain[0] = (byte)(seq >> 24); plain[1] = (byte)(seq >> 16); plain[2] = (byte)(seq >> 8); plain[3] = (byte)seq;
                plain[4] = type;
                Buffer.BlockCopy(payload, 0, plain, 5, payload.Length);
                byte[] iv, ct;
                using (var aes = Aes.Create()) {
                    aes.Key = _ek;
                    aes.GenerateIV();
                    iv = aes.IV;
                    using (var enc = aes.CreateEncryptor()) ct = enc.TransformFinalBlock(plain, 0, plain.Length);
                }
                byte[] tag = Hmac(_mk, iv, ct);
                int len = 16 + ct.Length + 16;
                var frame = new byte[4 + len];
                frame[0] = (byte)(len >> 24); frame[1] = (byte)(len >> 16); frame[2] = (byte)(len >> 8); frame[3] = (byte)len;
                Buffer.BlockCopy(iv, 0, frame, 4, 16);
                Buffer.BlockCopy(ct, 0, frame, 20, ct.Length);
                Buffer.BlockCopy(tag, 0, frame, 20 + ct.Length, 16);   // tag truncated to 16 bytes
                _s.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// Checks the length before reading the body: 48 is the smallest frame (IV, one block,
        /// tag), 4194304 is the cap, and the ciphertext must be whole 16-byte blocks. The tag is
        /// checked before decrypting. A sequence number other than the previous one plus 1 throws.
        /// </summary>
        public byte Recv(out byte[] payload) {
            var hdr = new byte[4];
            ReadFull(hdr, 4);
            int len = GI(hdr, 0);
            if (len < 48 || len > 4194304 || (len - 32) % 16 != 0) throw new IOException("bad frame");
            var body = new byte[len];
            ReadFull(body, len);
            var iv = new byte[16];
            Buffer.BlockCopy(body, 0, iv, 0, 16);
            var ct = new byte[len - 32];
            Buffer.BlockCopy(body, 16, ct, 0, ct.Length);
            if (!Eq(Hmac(_vk, iv, ct), 0, body, len - 16, 16)) throw new IOException("bad tag");
            byte[] plain;
            using (var aes = Aes.Create()) {
                aes.Key = _dk;
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor()) plain = dec.TransformFinalBlock(ct, 0, ct.Length);
            }
            int seq = GI(plain, 0);
            if (seq != (int)++_rseq) throw new IOException("out of order");
            payload = new byte[plain.Length - 5];
            Buffer.BlockCopy(plain, 5, payload, 0, payload.Length);
            return plain[4];
        }

        public void Dispose() {
            try { _c.Close(); } catch { }
        }

        /// <summary>
        /// Packs each value big-endian, e.g. I32(1, 256) gives 00 00 00 01 00 00 01 00. GI reads
        /// one value back.
        /// </summary>
        public static byte[] I32(params int[] v) {
            var b = new byte[v.Length * 4];
            for (int i = 0; i < v.Length; i++) {
                b[i * 4] = (byte)(v[i] >> 24);
                b[i * 4 + 1] = (byte)(v[i] >> 16);
                b[i * 4 + 2] = (byte)(v[i] >> 8);
                b[i * 4 + 3] = (byte)v[i];
            }
            return b;
        }
        public static int GI(byte[] b, int o) { return b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]; }
    }

    public static class Clip {
        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();

        /// <summary>
        /// Returns null when there is no text, when the call throws, or when it exceeds the STA
        /// timeout.
        /// </summary>
        public static string Get() {
            return Sta(() => System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : null);
        }

        public static void Set(string t) {
            if (string.IsNullOrEmpty(t)) return;
            // Null or empty text is ignored. SetDataObject copies the data so it stays after the
            // thread ends, and retries 5 times 100 ms apart.
            Sta<string>(() => { System.Windows.Forms.Clipboard.SetDataObject(t, true, 5, 100); return null; });
        }

        /// <summary>The clipboard needs an STA thread; gives up after 4 s.</summary>
        static T Sta<T>(Func<T> f) where T : class {
            T r = null;
            // Exceptions from f are swallowed, and the result stays null.
            var th = new Thread(() => { try { r = f(); } catch { } });
            th.IsBackground = true;
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            // Join returns after the timeout even if the thread is still running. That thread is a
            // background thread, so it cannot keep the process alive.
            th.Join(4000);
            return r;
        }
    }
}
