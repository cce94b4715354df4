using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalmeLor;

/// <summary>
/// Signed claim set serialized as JSON. V1 bodies carry only the first five fields, so the defaults
/// (version 1, no dates) are what a legacy key deserializes to.
/// </summary>
public sealed record LicenseClaims(string Product, string Machine, string Customer, string Edition, string LicenseId, int LicenseVersion = 1,
    DateTimeOffset? IssuedUtc = null, DateTimeOffset? UpdatesUntilUtc = null);

public static class LicenseCore
{
    public static string Sign(string privateKey, string customer, string machine, bool owner = false, DateTimeOffset? issuedUtc = null)
    {
        customer = customer.Trim();
        // Machine codes are compared case-insensitively by upper-casing here and in Verify, so a
        // lower-case hex code signs the same binding.
        machine = machine.Trim().ToUpperInvariant();
        if (customer.Length < 1 || customer.Length > 150) throw new ArgumentException("Enter a customer name (1–150 characters).");
        // Only an owner key may use "*" as its machine; a customer key must always name a
        // 64-hex-digit machine.
        if (!owner || machine != "*")
        {
            if (machine.Length != 64 || !machine.All(Uri.IsHexDigit)) throw new ArgumentException("Enter the customer's 64-character machine code.");
        }
        // Normalized to UTC so the V2 dates carry a zero offset, which Verify requires.
        var issued = (issuedUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
        // Owner licenses stay on the perpetual V1 format; customer licenses use V2 with a
        // one-year update term.
        var claims = owner
            ? new LicenseClaims("TalmeLor", machine, customer, "Owner", Guid.NewGuid().ToString("N"), 1, null, null)
            : new LicenseClaims("TalmeLor", machine, customer, "Standard", Guid.NewGuid().ToString("N"), 2, issued, issued.AddYears(1));
        // The signature covers these exact bytes, so Verify checks them before deserializing.
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKey);
        // Token shape is prefix.payload.signature, both parts standard Base64; the prefix selects
        // which claim rules Verify applies.
        return (owner ? "K3D1." : "K3D2.") + Convert.ToBase64String(payload) + "." + Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    /// <summary>
    /// Returns false rather than throwing for malformed input; claims is non-null only when true is
    /// returned.
    /// </summary>
    public static bool Verify(string token, string publicKey, string machine, out LicenseClaims? claims)
    {
        claims = null;
        try
        {
            // A compact RSA license is tiny; reject unbounded attacker input before any Base64 parsing.
            if (token.Length > 12_000) return false;
            // Tolerate paste line-wrapping and surrounding blank lines while remaining strict
            // about the U+002E boundaries. No other whitespace is needed by the compact token.
            token = string.Concat(token.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
            var parts = token.Split('.');
            // Standard Base64 never contains '.', so exactly three parts means one payload and one
            // signature.
            if (parts.Length != 3 || (parts[0] != "K3D1" && parts[0] != "K3D2")) return false;
            var data = Convert.FromBase64String(parts[1]);
            var signature = Convert.FromBase64String(parts[2]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return false;
            // The signature authenticates bytes; validate the semantic shape too before the
            // portable verifier/license view trusts a state field or update cutoff.
            var decoded = JsonSerializer.Deserialize<LicenseClaims>(data);
            // Edition must be exactly "Owner" or "Standard"; any other value, including a null
            // one, is rejected even with a valid signature.
            if (decoded is null || decoded.Product != "TalmeLor" || string.IsNullOrWhiteSpace(decoded.Customer)
                || string.IsNullOrWhiteSpace(decoded.LicenseId) || decoded.Edition is not ("Owner" or "Standard")) return false;
            if (parts[0] == "K3D1")
            {
                // Already issued licenses are grandfathered as perpetual. They must not carry
                // any future-format fields silently into this narrower compatibility path.
                if (decoded.LicenseVersion != 1 || decoded.IssuedUtc is not null || decoded.UpdatesUntilUtc is not null) return false;
            }
            else
            {
                // V2 is never an owner format, both dates must exist in UTC, and a cutoff before
                // issue is rejected. Equal dates pass.
                if (decoded.LicenseVersion != 2 || decoded.Edition != "Standard" || decoded.IssuedUtc is null
                    || decoded.UpdatesUntilUtc is null || decoded.UpdatesUntilUtc.Value < decoded.IssuedUtc.Value
                    || decoded.IssuedUtc.Value.Offset != TimeSpan.Zero || decoded.UpdatesUntilUtc.Value.Offset != TimeSpan.Zero)
                    return false;
            }
            // Standard licenses are per computer. Owner is machine-free.
            var normalizedMachine = machine.Trim().ToUpperInvariant();
            // Only an owner key with Machine "*" skips the binding; an owner key signed for a
            // specific code still needs that code.
            if (decoded.Machine != normalizedMachine && !(decoded.Edition == "Owner" && decoded.Machine == "*")) return false;
            claims = decoded;
            return true;
        }
        catch (Exception e) when (e is ArgumentException or FormatException or CryptographicException or JsonException or NullReferenceException) { return false; }
    }

    /// <summary>Whether a build date is inside the purchase's issuance + one-year updates term.
    /// V1 and Owner entitlements are perpetual and ignore the caller's date.</summary>
    public static bool AllowsBuild(LicenseClaims claims, DateTimeOffset releaseUtc)
        => claims.LicenseVersion == 1 || (claims.LicenseVersion == 2 && claims.UpdatesUntilUtc is { } until && releaseUtc <= until);
}
