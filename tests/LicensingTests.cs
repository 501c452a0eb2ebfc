using System;
using System.Linq;
using BazaarCombatSpeedLicensing;
using Xunit;

public class LicensingTests
{
    /// <summary>The plug-in's own public key (SpeedRunner.Pub).</summary>
    const string Pub = "Q24UA1aJGqEVALmKimLbyESWh+xQDzxU4oF0L7yZO5o=";

    /// <summary>
    /// Two hex digits make one byte, so "ab12" gives { 0xAB, 0x12 }. An odd last digit is dropped.
    /// </summary>
    static byte[] Hex(string s) { return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray(); }

    [Fact]
    public void Ed25519GivesRfc8032Test1()
    {
        byte[] seed = Hex("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60");
        byte[] pub = Ed25519.PublicKey(seed);
        // The fixed seed and empty message must give exactly the expected key and signature.
        byte[] sig = Ed25519.Sign(seed, new byte[0]);

        Assert.Equal(Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a"), pub);
        Assert.Equal(Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b"), sig);
        Assert.True(Ed25519.Verify(pub, new byte[0], sig));
        // Changing the message to one zero byte must make the same signature fail.
        Assert.False(Ed25519.Verify(pub, new byte[] { 0 }, sig));
    }

    /// <summary>
    /// An empty token gives "none". Every other malformed token or foreign signature gives "bad",
    /// including the last one, which is well formed but not signed by the plug-in's key.
    /// </summary>
    [Theory]
    [InlineData("", "none")]
    [InlineData("onlyonepart", "bad")]
    [InlineData("***.***", "bad")]
    [InlineData("eyJzdWIiOiIxIiwiZGV2IjoiYSIsIm1heCI6MzIsInRpZXIiOiJ4IiwiaWF0IjoxLCJleHAiOjk5OTk5OTk5OTl9.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", "bad")]
    public void TokenThatThePluginsKeyDidNotSignIsRefused(string token, string expected)
    {
        TokenInfo info;
        string reason;
        Assert.False(ServerToken.TryRead(token, Pub, "a", out info, out reason));
        Assert.Equal(expected, reason);
        // A refusal always leaves info null.
        Assert.Null(info);
    }

    [Fact]
    public void JsonFieldReadsStringsAndNumbers()
    {
        string json = "{\"status\":\"error\",\"message\":\"say \\\"no\\\"\",\"max\":2.5}";
        Assert.Equal("say \"no\"", ServerToken.JsonField(json, "message"));
        // A number comes back as its text.
        Assert.Equal("2.5", ServerToken.JsonField(json, "max"));
        Assert.Null(ServerToken.JsonField(json, "token"));
    }
}
