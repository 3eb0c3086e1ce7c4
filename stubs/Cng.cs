// Stand-in for Windows' CNG elliptic-curve Diffie-Hellman (ECDiffieHellmanCng), which Mono does not
// have. Only the members ValdeLio's pairing calls, on P-256 with the Hash (SHA-256) key derivation
// and the EccPublicBlob key format, so keys and derived secrets match a Windows peer's. The curve
// math is BouncyCastle's (Portable.BouncyCastle).
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography {
    public enum ECDiffieHellmanKeyDerivationFunction { Hash, Hmac, Tls }

    public sealed class ECDiffieHellmanCngPublicKey {
        internal static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        internal static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
        internal readonly ECPublicKeyParameters Key;
        internal ECDiffieHellmanCngPublicKey(ECPublicKeyParameters k) { Key = k; }
        // BCRYPT_ECCKEY_BLOB: "ECK1", key length 32 (little-endian), X, Y
        public byte[] ToByteArray() {
            var q = Key.Q.Normalize();
            var b = new byte[72];
            Buffer.BlockCopy(new byte[] { 0x45, 0x43, 0x4B, 0x31, 32, 0, 0, 0 }, 0, b, 0, 8);
            Buffer.BlockCopy(BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger()), 0, b, 8, 32);
            Buffer.BlockCopy(BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger()), 0, b, 40, 32);
            return b;
        }
        public static ECDiffieHellmanCngPublicKey FromByteArray(byte[] blob, CngKeyBlobFormat format) {
            if (blob == null || blob.Length != 72 || blob[0] != 0x45 || blob[1] != 0x43 || blob[2] != 0x4B || blob[3] != 0x31 || blob[4] != 32)
                throw new CryptographicException("not a P-256 ECDH public key blob");
            var x = new Org.BouncyCastle.Math.BigInteger(1, blob, 8, 32);
            var y = new Org.BouncyCastle.Math.BigInteger(1, blob, 40, 32);
            try { return new ECDiffieHellmanCngPublicKey(new ECPublicKeyParameters(Curve.Curve.ValidatePoint(x, y), Domain)); }
            catch (ArgumentException e) { throw new CryptographicException(e.Message); }
        }
    }

    public sealed class ECDiffieHellmanCng : IDisposable {
        readonly AsymmetricCipherKeyPair _kp;
        public ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction { get; set; }
        public CngAlgorithm HashAlgorithm { get; set; }
        public ECDiffieHellmanCngPublicKey PublicKey { get { return new ECDiffieHellmanCngPublicKey((ECPublicKeyParameters)_kp.Public); } }

        public ECDiffieHellmanCng(int keySize) {
            if (keySize != 256) throw new CryptographicException("only P-256 is offered");
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(ECDiffieHellmanCngPublicKey.Domain, new SecureRandom()));
            _kp = g.GenerateKeyPair();
        }
        // the shared point's X, hashed with SHA-256
        public byte[] DeriveKeyMaterial(ECDiffieHellmanCngPublicKey other) {
            if (KeyDerivationFunction != ECDiffieHellmanKeyDerivationFunction.Hash || HashAlgorithm != CngAlgorithm.Sha256)
                throw new CryptographicException("only the SHA-256 hash derivation is offered");
            var a = new ECDHBasicAgreement(); a.Init(_kp.Private);
            using (var h = SHA256.Create()) return h.ComputeHash(BigIntegers.AsUnsignedByteArray(32, a.CalculateAgreement(other.Key)));
        }
        public void Dispose() { }
    }
}
