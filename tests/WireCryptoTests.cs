using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ValdeLio;
using Xunit;

public class WireCryptoTests {
    [Fact]
    public void SealedEnvelopeOpensWithTheSameKeyOnly() {
        byte[] k = Crypto.Rand(32), other = Crypto.Rand(32);
        var env = Crypto.Seal(k, "hub", "pc-two", "{\"type\":\"ping\"}");
        Assert.Equal("{\"type\":\"ping\"}", Crypto.Open(k, env));
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Open(other, env));
    }

    [Fact]
    public void TamperedOrRedirectedEnvelopeIsRefused() {
        byte[] k = Crypto.Rand(32);
        var env = Crypto.Seal(k, "hub", "pc-two", "hello there");
        foreach (var field in new[] { "c", "m", "iv" }) {
            var bad = new Dictionary<string, object>(env);
            var b = Convert.FromBase64String((string)env[field]); b[b.Length / 2] ^= 1;
            bad[field] = Convert.ToBase64String(b);
            Assert.Throws<CryptographicException>(() => Crypto.Open(k, bad));
        }
        var moved = new Dictionary<string, object>(env) { ["t"] = "pc-three" };
        Assert.Throws<CryptographicException>(() => Crypto.Open(k, moved));
    }

    [Fact]
    public async Task WireFramesGoBothWays() {
        var ms = new MemoryStream();
        await Wire.Write(ms, "{\"a\":\"é\"}");
        await Wire.Write(ms, "second");
        ms.Position = 0;
        Assert.Equal("{\"a\":\"é\"}", await Wire.Read(ms));
        Assert.Equal("second", await Wire.Read(ms));
        Assert.Null(await Wire.Read(ms));
    }

    [Fact]
    public async Task WireRefusesAFrameOverTheLimit() {
        var ms = new MemoryStream(new byte[] { 0x7F, 0xFF, 0xFF, 0xFF, 0 });
        await Assert.ThrowsAsync<IOException>(() => Wire.Read(ms));
    }
}
