/*
 * Provides the node's crypto helpers: random bytes and URL-safe tokens, SHA-256 hex digests,
 * HKDF-style key derivation, an authenticated message envelope and a six-digit pairing code. Seal
 * and Open take the same master key and derive identical encryption and MAC subkeys from it
 * through Hkdf. A dictionary built by Seal with J.N can therefore be verified and decrypted by
 * Open, which reads it back with J.S.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace ValdeLio {
    public static class Crypto {
        public static byte[] Rand(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        /// <summary>
        /// With the default 32 bytes, base64 gives 44 characters ending in one '='. Trimming it
        /// leaves a 43-character URL-safe string.
        /// </summary>
        public static string Token(int n = 32) { return B64Url(Rand(n)); }
        public static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        public static string Sha256Hex(string s) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant(); }
        public static byte[] Hkdf(byte[] ikm, string info, int len = 32) {
            byte[] prk; using (var h = new HMACSHA256(new byte[32])) prk = h.ComputeHash(ikm);
            var okm = new byte[len]; var t = new byte[0]; int pos = 0; byte ctr = 1;
            var infoB = Encoding.UTF8.GetBytes(info);
            // Each round hashes the previous block, the info bytes and a one-byte counter starting
            // at 1. A 32-byte request needs one round; 40 bytes need two, taking 8 bytes from the
            // second.
            using (var h = new HMACSHA256(prk)) while (pos < len) {
                t = h.ComputeHash(t.Concat(infoB).Concat(new[] { ctr }).ToArray());
                int take = Math.Min(t.Length, len - pos);
                Buffer.BlockCopy(t, 0, okm, pos, take); pos += take; ctr++;
            }
            return okm;
        }
        /// <summary>
        /// Collects differences across every byte instead of returning at the first mismatch. Only
        /// a length difference returns early.
        /// </summary>
        private static bool Eq(byte[] a, byte[] b) { if (a.Length != b.Length) return false; int d = 0; for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i]; return d == 0; }

        // Encrypt-then-MAC wire envelope. The aad binds from|to so frames can't be swapped between nodes.
        public static Dictionary<string, object> Seal(byte[] key, string from, string to, string plain) {
            byte[] encK = Hkdf(key, "valdelio-enc-v1"), macK = Hkdf(key, "valdelio-mac-v1");
            byte[] iv = Rand(16), ct;
            using (var a = Aes.Create()) { a.Key = encK; a.IV = iv; a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7; using (var e = a.CreateEncryptor()) { var p = Encoding.UTF8.GetBytes(plain); ct = e.TransformFinalBlock(p, 0, p.Length); } }
            // The MAC covers sender, recipient, IV and ciphertext, so altering any of them makes
            // Open throw.
            byte[] mac; using (var m = new HMACSHA256(macK)) mac = m.ComputeHash(Encoding.UTF8.GetBytes(from + "|" + to + "|").Concat(iv).Concat(ct).ToArray());
            return J.N("f", from, "t", to, "iv", Convert.ToBase64String(iv), "c", Convert.ToBase64String(ct), "m", Convert.ToBase64String(mac));
        }
        public static string Open(byte[] key, Dictionary<string, object> env) {
            byte[] encK = Hkdf(key, "valdelio-enc-v1"), macK = Hkdf(key, "valdelio-mac-v1");
            byte[] iv = Convert.FromBase64String(J.S(env, "iv")), ct = Convert.FromBase64String(J.S(env, "c")), mac = Convert.FromBase64String(J.S(env, "m"));
            byte[] expect; using (var m = new HMACSHA256(macK)) expect = m.ComputeHash(Encoding.UTF8.GetBytes(J.S(env, "f") + "|" + J.S(env, "t") + "|").Concat(iv).Concat(ct).ToArray());
            // The MAC is checked before any decryption is attempted.
            if (!Eq(expect, mac)) throw new CryptographicException("bad MAC");
            using (var a = Aes.Create()) { a.Key = encK; a.IV = iv; a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7; using (var d = a.CreateDecryptor()) return Encoding.UTF8.GetString(d.TransformFinalBlock(ct, 0, ct.Length)); }
        }
        public static string PairCode(byte[] hubPub, byte[] devPub) {
            // Reads the first four digest bytes as a big-endian number, reduces it modulo one
            // million and zero-pads it, so 42 becomes 000-042. Swapping the arguments changes the
            // code.
            using (var h = SHA256.Create()) { var d = h.ComputeHash(hubPub.Concat(devPub).ToArray()); uint v = (uint)(d[0] << 24 | d[1] << 16 | d[2] << 8 | d[3]) % 1000000u; var s = v.ToString("D6"); return s.Substring(0, 3) + "-" + s.Substring(3); }
        }
    }
    }
