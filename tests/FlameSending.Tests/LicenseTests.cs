/*
 * Tests license verification with one RSA key generated for the test run. Sign serializes claims
 * to JSON and signs those exact bytes. Verify must return the same claims only when the signature,
 * issuer and device all match, and AllowsInsertion checks time limits against IssuedAt 1000 and
 * ExpiresAt 2000.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FlameSending.Shared;
using Xunit;

namespace FlameSending.Tests;

public class LicenseTests
{
    internal const string Issuer = "flame-sending-test";
    internal static readonly RSA Key = RSA.Create(2048);
    internal static string PublicKey => Key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// The fixed 1000 is IssuedAt and expires defaults to 2000, which are the bounds
    /// InsertionHonoursExpirySkewAndRollback relies on.
    /// </summary>
    internal static LicenseClaims Claims(string device = "device-1", string role = "User", bool perpetual = false, long? expires = 2000) =>
        new(Issuer, Guid.NewGuid().ToString(), "user", role, device, Guid.NewGuid().ToString(), 1000, expires, perpetual, true);

    internal static SignedLicense Sign(LicenseClaims claims, RSA? key = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        // The signature uses RSA-PSS with SHA-256 over the serialized bytes, so any change to the
        // payload invalidates it.
        var signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return new SignedLicense(Convert.ToBase64String(payload), Convert.ToBase64String(signature));
    }

    [Fact]
    public void SignedLicenseForThisDeviceIsAccepted()
    {
        var claims = Claims();
        Assert.Equal(claims, LicenseVerifier.Verify(Sign(claims), PublicKey, Issuer, "device-1"));
    }

    [Fact]
    public void ForgedOrForeignLicencesAreRefused()
    {
        using var other = RSA.Create(2048);
        Assert.Throws<CryptographicException>(() => LicenseVerifier.Verify(Sign(Claims(), other), PublicKey, Issuer, "device-1"));
        var signed = Sign(Claims());
        // The payload is swapped for one with a raised role while the old signature is kept.
        var tampered = signed with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Claims() with { Role = "Admin" })) };
        Assert.Throws<CryptographicException>(() => LicenseVerifier.Verify(tampered, PublicKey, Issuer, "device-1"));
        Assert.Throws<CryptographicException>(() => LicenseVerifier.Verify(Sign(Claims("device-2")), PublicKey, Issuer, "device-1"));
        Assert.Throws<CryptographicException>(() => LicenseVerifier.Verify(Sign(Claims()), PublicKey, "another-issuer", "device-1"));
        // A perpetual license without an expiry is refused for the User role but accepted for
        // Admin.
        Assert.Throws<CryptographicException>(() => LicenseVerifier.Verify(Sign(Claims(perpetual: true, expires: null)), PublicKey, Issuer, "device-1"));
        Assert.NotNull(LicenseVerifier.Verify(Sign(Claims(role: "Admin", perpetual: true, expires: null)), PublicKey, Issuer, "device-1"));
    }

    [Fact]
    public void InsertionHonoursExpirySkewAndRollback()
    {
        var c = Claims();
        // Expiry is exclusive: 1999 passes and 2000 fails. The first time may be up to 120 s
        // before IssuedAt, so 880 passes and 879 fails. The second time may run at most 120 s past
        // the first, so 1500/1620 passes and 1500/1621 fails.
        Assert.True(LicenseVerifier.AllowsInsertion(c, 1999, 1999));
        Assert.False(LicenseVerifier.AllowsInsertion(c, 2000, 2000));
        Assert.True(LicenseVerifier.AllowsInsertion(c, 880, 1000));
        Assert.False(LicenseVerifier.AllowsInsertion(c, 879, 879));
        Assert.True(LicenseVerifier.AllowsInsertion(c, 1500, 1620));
        Assert.False(LicenseVerifier.AllowsInsertion(c, 1500, 1621));
        Assert.False(LicenseVerifier.AllowsInsertion(c with { Enabled = false }, 1500, 1500));
        Assert.False(LicenseVerifier.AllowsInsertion(c with { ExpiresAt = null }, 1500, 1500));
        Assert.True(LicenseVerifier.AllowsInsertion(c with { Perpetual = true, ExpiresAt = null }, 99999, 99999));
    }
}
