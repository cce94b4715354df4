/*
 * Builds a legacy licence in the shape OfflineLicense.Verify reads: JSON claims signed with
 * RSA-PSS over SHA-256, with payload and signature base64-encoded inside a SignedLicense JSON
 * wrapper. Verification must pass only with the matching public key and machine code. It must fail
 * for a blank customer name and for text that is not a licence.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class OfflineLicenseTests
{
    [Fact]
    public void LegacySignedLicensePassesOnlyOnItsOwnMachine()
    {
        using var rsa = RSA.Create(2048);
        var publicPem = rsa.ExportSubjectPublicKeyInfoPem();
        var machine = new string('A', 64);
        string Signed(OfflineLicense.Claims claims)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
            var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            return JsonSerializer.Serialize(new OfflineLicense.SignedLicense(Convert.ToBase64String(payload), Convert.ToBase64String(signature)));
        }

        var license = Signed(new("TalmeLor", machine, "Legacy Buyer"));
        Assert.True(OfflineLicense.Verify(license, publicPem, machine));
        Assert.False(OfflineLicense.Verify(license, publicPem, new string('B', 64)));
        using var stranger = RSA.Create(2048);
        Assert.False(OfflineLicense.Verify(license, stranger.ExportSubjectPublicKeyInfoPem(), machine));
        // The customer is a single space, so the licence is refused even though its signature is
        // valid.
        Assert.False(OfflineLicense.Verify(Signed(new("TalmeLor", machine, " ")), publicPem, machine));
        Assert.False(OfflineLicense.Verify("not a licence", publicPem, machine));
    }
}
