/*
 * Exercises license signing, verification and trial handling with an RSA key pair generated for
 * each run, reporting every outcome through the check callback with a description. The license
 * part signs V2 and owner tokens, then builds hand-made tokens through the local Payload helper,
 * which signs any JSON with the same key, so that Verify's format rules decide rather than the
 * signature. The trial part drives TrialCore with explicit timestamps, then TrialStore against a
 * per-run file in output and a per-run HKCU subkey. Later checks build on state left by earlier
 * ones, and the finally block removes the file, its temp sibling and the registry key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace TalmeLor;

/// <summary>One-year updates and protected-trial signed attestation, copy and expiry tests.</summary>
internal static class LicenseEntitlementTests
{
    internal static void Run(Action<bool, string> check, string output)
    {
        // Tokens signed here verify only against publicPem from this same run, and Payload signs
        // with this rsa instance too.
        using var rsa = RSA.Create(2048);
        var privatePem = rsa.ExportPkcs8PrivateKeyPem();
        var publicPem = rsa.ExportSubjectPublicKeyInfoPem();
        // Sign rejects non-owner machines that are not 64 hex digits; 'A' and 'B' qualify and are
        // already uppercase, so Verify's trim and uppercase leave them unchanged.
        var machine = new string('A', 64);
        var otherMachine = new string('B', 64);
        // 2026-09-26T14:30:00Z is exactly one calendar year before its 2027-09-26 update
        // boundary. Use a fixed date, never the test machine's current clock.
        var issued = new DateTimeOffset(2026, 9, 26, 14, 30, 0, TimeSpan.Zero);
        var v2 = LicenseCore.Sign(privatePem, "Test Buyer", machine, false, issued);
        // The result is ignored; if verification failed, parsedV2 stays null and the later
        // parsedV2! arguments would throw inside AllowsBuild instead of failing a check.
        LicenseCore.Verify(v2, publicPem, machine, out var parsedV2);
        check(v2.StartsWith("K3D2.") && LicenseCore.Verify(v2, publicPem, machine, out _), "New purchases use a verified signed K3D2 license");
        check(parsedV2?.IssuedUtc == issued && parsedV2.UpdatesUntilUtc == issued.AddYears(1), "New license includes exactly one calendar year of updates from issue");
        // AllowsBuild compares with <=, so the cutoff instant itself is covered, while one tick
        // later is not.
        check(LicenseCore.AllowsBuild(parsedV2!, issued) && LicenseCore.AllowsBuild(parsedV2!, issued.AddYears(1)), "Purchase covers its current release and the inclusive update cutoff");
        check(!LicenseCore.AllowsBuild(parsedV2!, issued.AddYears(1).AddTicks(1)), "A later release is outside a one-year update entitlement");
        // AllowsBuild has no lower bound, so releases dated before issue stay allowed.
        check(LicenseCore.AllowsBuild(parsedV2!, issued.AddDays(-30)), "An earlier entitled release does not expire as the calendar advances");
        // A purchased V2 key is still bound to its own computer; this is not a portability change.
        check(!LicenseCore.Verify(v2, publicPem, otherMachine, out _), "Purchased license cannot move to an unrelated machine");
        // Tampering with the signed update date invalidates the customer's signature.
        var parts = v2.Split('.');
        // Only the payload changes while the old signature stays, so Verify's PSS check fails
        // before any claim is examined.
        parts[1] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
            parsedV2! with { UpdatesUntilUtc = issued.AddYears(100) }));
        check(!LicenseCore.Verify(string.Join('.', parts), publicPem, machine, out _), "Changing the update date invalidates a customer's signature");
        // These tokens carry valid signatures, so rejection comes from Verify's V2 rules on a null
        // cutoff or a cutoff earlier than issue.
        check(
            // A V2 token with an omitted date and a format body with missing or reversed dates
            // is malformed, not silently accepted by either update-aware or K3D1 compatibility.
            !LicenseCore.Verify(Payload("K3D2", parsedV2! with { UpdatesUntilUtc = null }), publicPem, machine, out _)
            && !LicenseCore.Verify(Payload("K3D2", parsedV2! with { UpdatesUntilUtc = issued.AddDays(-1) }), publicPem, machine, out _),
            "Missing or reversed signed update dates are rejected");
        // The V2 body fails the K3D1 branch because its LicenseVersion is 2 and both dates are
        // non-null.
        check(
            // V2's new tier model lives in the signed format; a K3D1-looking prefix cannot use
            // it as an accidental path to removing the update date that V1 never had.
            !LicenseCore.Verify(Payload("K3D1", parsedV2!), publicPem, machine, out _),
            "New update limits cannot be removed by changing the license format prefix");
        // A customer's existing five-field K3D1 key remains a truthful perpetual license.
        var v1 = Payload("K3D1", new { Product = "TalmeLor", Machine = machine, Customer = "Existing Buyer", Edition = "Standard", LicenseId = "legacy-existing" });
        // The anonymous object omits LicenseVersion and both dates, so deserialization uses the
        // record defaults 1, null and null, which is exactly what the K3D1 branch requires.
        check(LicenseCore.Verify(v1, publicPem, machine, out var parsedV1)
            && parsedV1!.LicenseVersion == 1
            && LicenseCore.AllowsBuild(parsedV1, issued.AddYears(30)), "Existing five-field K3D1 customer licenses remain grandfathered and perpetual");
        // Owner with "*" skips the hex check and ignores the issue date; verifying against
        // otherMachine succeeds because Owner plus "*" bypasses the machine comparison.
        var ownerV1 = LicenseCore.Sign(privatePem, "Owner", "*", true);
        check(LicenseCore.Verify(ownerV1, publicPem, otherMachine, out var ownerClaims)
            && LicenseCore.AllowsBuild(ownerClaims!, issued.AddYears(30)), "Existing portable owner licensing remains valid");
        // Leap-day purchase: Feb 29, 2024 yields a Feb 28, 2025 update cutoff.
        var leap = new DateTimeOffset(2024, 2, 29, 12, 0, 0, TimeSpan.Zero);
        // AddYears clamps a leap day to the last valid day of February in the following year.
        LicenseCore.Verify(LicenseCore.Sign(privatePem, "Leap", machine, false, leap), publicPem, machine, out var parsedLeap);
        check(parsedLeap!.UpdatesUntilUtc == new DateTimeOffset(2025, 2, 28, 12, 0, 0, TimeSpan.Zero),
            "One-year update term handles a leap-day purchase");

        var trial = TrialCore.Start(machine, issued);
        // The test expects expiry at start plus 24 hours: one tick before is Active, the exact
        // instant is Expired.
        check(TrialCore.Evaluate(trial, machine, issued).Remaining == TimeSpan.FromHours(24), "Trial starts with exactly 24 hours");
        check(TrialCore.Evaluate(trial, machine, issued.AddHours(24).AddTicks(-1)).State == TrialState.Active
            && TrialCore.Evaluate(trial, machine, issued.AddHours(24)).State == TrialState.Expired,
            "Trial expires exactly 24 hours after the explicit start");
        var used = TrialCore.Evaluate(trial, machine, issued.AddHours(10));
        // Evaluation uses used.Record, so the record already holds a last-seen time at 10 hours;
        // going 30 seconds back must keep the same remaining time.
        var correction = TrialCore.Evaluate(used.Record, machine, issued.AddHours(10).AddSeconds(-30));
        check(correction.State == TrialState.Active && correction.Remaining == used.Remaining, "Minor clock correction cannot extend remaining trial time");
        // An hour back is expected to yield Unavailable, and the lock must stay in rollback.Record
        // even once the time moves forward again.
        var rollback = TrialCore.Evaluate(used.Record, machine, issued.AddHours(9));
        check(rollback.State == TrialState.Unavailable
            && TrialCore.Evaluate(rollback.Record, machine, issued.AddHours(11)).State == TrialState.Unavailable,
            "Clock rollback persists a trial lock without touching project access");
        check(TrialCore.Evaluate(trial, otherMachine, issued).State == TrialState.Unavailable, "Trial record is bound to the original machine");
        // A replica that started an hour later but was last seen at 15 hours; Merge is expected to
        // keep the earlier start and the later last-seen time.
        var interrupted = TrialCore.Start(machine, issued.AddHours(1)) with { LastSeenUtc = issued.AddHours(15) };
        var merged = TrialCore.Merge(used.Record, interrupted, machine);
        check(merged.StartedUtc == issued && merged.LastSeenUtc == issued.AddHours(15),
            "Interrupted replica writes retain earliest start and latest usage");

        // A random id gives each run its own file and registry key, so leftover runs share no
        // state.
        var id = Guid.NewGuid().ToString("N");
        var path = Path.Combine(output, "trial-fixture-" + id + ".dat");
        var registry = @"Software\TalmeLor\Tests\" + id;
        // Each call builds a new TrialStore, the way a restart would; an empty code means the
        // default machine.
        TrialStore Store(string code = "") => new(path, registry, code.Length == 0 ? machine : code);
        try
        {
            // Order matters here: Read before Start must create nothing, and every later check
            // relies on the Start that follows.
            check(Store().Read(issued).State == TrialState.NotStarted && !File.Exists(path), "Viewing licensing does not silently start a trial");
            check(Store().Start(issued).State == TrialState.Active, "Explicit trial start writes Windows-protected state");
            var disk = File.ReadAllText(path);
            check(!disk.Contains("StartedUtc") && !disk.Contains(machine), "Trial state on disk is encrypted, not editable date JSON");
            check(Store().Read(issued.AddHours(6)).Remaining == TimeSpan.FromHours(18), "Trial survives process restart and counts time with the app closed");
            check(Store().Start(issued.AddHours(6)).Remaining == TimeSpan.FromHours(18), "Repeated Start trial cannot restart an existing clock");
            File.Delete(path);
            // The times keep advancing (7 hours, then 8), so a restored copy must continue the
            // original clock rather than reset it.
            check(Store().Read(issued.AddHours(7)).Remaining == TimeSpan.FromHours(17) && File.Exists(path), "Registry copy restores a deleted trial file without granting new time");
            Registry.CurrentUser.DeleteSubKeyTree(registry, false);
            check(Store().Read(issued.AddHours(8)).Remaining == TimeSpan.FromHours(16), "File copy restores missing registry state without granting new time");
            check(Store(otherMachine).Read(issued.AddHours(8)).State == TrialState.Unavailable, "Copied protected trial data is rejected for another machine identity");
            check(Store().Read(issued.AddHours(24)).State == TrialState.Expired && Store().Start(issued.AddHours(25)).State == TrialState.Expired,
                "Expired persisted trial cannot be started again");
            // Overwriting with unreadable text must make Start report Unavailable rather than
            // begin a fresh trial.
            File.WriteAllText(path, "modified-record");
            check(Store().Start(issued.AddHours(25)).State == TrialState.Unavailable, "Corrupt trial data fails closed for exports without resetting trial");
        }
        finally
        {
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            // Passing false stops DeleteSubKeyTree from throwing when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(registry, false);
        }

        // Produces tokens that pass the signature check, so Verify's semantic checks are what
        // accept or reject them.
        string Payload(string prefix, object claims)
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(claims);
            return prefix + "." + Convert.ToBase64String(data) + "."
                + Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        }
    }
}
