/*
 * Checks signer identity. SignerPolicy derives an identity from a certificate and its key.
 * Authenticode is expected to report files as unsigned in this test environment.
 * SignerPolicy.Accepts decides whether a candidate matches the own identity or a listed successor.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GatedTunnel.Agent;
using Xunit;

namespace GatedTunnel.Tests;

public class SignerTests
{
    /// <summary>
    /// Self-signed RSA certificate valid from now for the given days; the tests vary subject and
    /// lifetime while keeping or changing the key.
    /// </summary>
    static X509Certificate2 Cert(RSA key, string name, int days) =>
        new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(days));

    [Fact]
    public void IdentityFollowsTheKeyNotTheCertificate()
    {
        using RSA key = RSA.Create(2048), other = RSA.Create(2048);
        using var first = Cert(key, "Dallefen", 30);
        using var renewed = Cert(key, "Dallefen Ltd", 365);
        using var rotated = Cert(other, "Dallefen", 30);
        var identity = SignerPolicy.IdentityFromCertificate(first);
        // 64 lowercase hex digits, a 32-byte value.
        Assert.Matches("^[0-9a-f]{64}$", identity);
        // The same key under a new subject and lifetime gives the same identity; a different key
        // under the old subject does not.
        Assert.Equal(identity, SignerPolicy.IdentityFromCertificate(renewed));
        Assert.NotEqual(identity, SignerPolicy.IdentityFromCertificate(rotated));
    }

    [Fact]
    public void AuthenticodeReportsEveryFileUnsignedOffWindows()
    {
        Assert.Equal(new Authenticode.Result(false, false, null), Authenticode.Check(typeof(Authenticode).Assembly.Location));
        Assert.Null(Authenticode.TrustedIdentity(Environment.ProcessPath));
    }

    /// <summary>
    /// Matching ignores case, a null candidate is refused even when a successor is listed, and a
    /// candidate equal to a successor is accepted whatever its case.
    /// </summary>
    [Theory]
    [InlineData("AB", "ab", null, true)]
    [InlineData("ab", "cd", null, false)]
    [InlineData("ab", null, "x", false)]
    [InlineData("ab", "CD", "cd", true)]
    public void SignerPolicyAcceptsOwnOrASuccessor(string own, string? candidate, string? successor, bool accepted) =>
        Assert.Equal(accepted, SignerPolicy.Accepts(own, candidate, successor is null ? null : [successor]));
}
