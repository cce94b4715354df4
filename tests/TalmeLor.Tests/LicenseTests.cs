using System.Security.Cryptography;
using System.Text.Json;
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class LicenseTests
{
    [Fact]
    public void CustomerKeyIsBoundToItsMachineAndCoversOneYearOfReleases()
    {
        // The test makes its own key pair; the shipped public key has no private half.
        using var rsa = RSA.Create(2048);
        var privatePem = rsa.ExportPkcs8PrivateKeyPem(); var publicPem = rsa.ExportSubjectPublicKeyInfoPem();
        var machine = new string('c', 64); var other = new string('D', 64);
        var issued = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

        var key = LicenseCore.Sign(privatePem, " Buyer ", machine, false, issued);
        Assert.StartsWith("K3D2.", key);
        // A lower-case machine code and a line-wrapped paste still verify.
        Assert.True(LicenseCore.Verify(key.Insert(40, "\r\n  "), publicPem, machine.ToUpperInvariant(), out var claims));
        Assert.Equal(("Buyer", "Standard", 2), (claims!.Customer, claims.Edition, claims.LicenseVersion));
        Assert.Equal(issued.AddYears(1), claims.UpdatesUntilUtc);
        // The update window: a release up to the cutoff is covered, a later one is not, an earlier one stays.
        Assert.True(LicenseCore.AllowsBuild(claims, issued.AddYears(1)) && LicenseCore.AllowsBuild(claims, issued.AddYears(-2)));
        Assert.False(LicenseCore.AllowsBuild(claims, issued.AddYears(1).AddTicks(1)));

        Assert.False(LicenseCore.Verify(key, publicPem, other, out var none)); Assert.Null(none);
        using var stranger = RSA.Create(2048);
        Assert.False(LicenseCore.Verify(key, stranger.ExportSubjectPublicKeyInfoPem(), machine, out _));
        // A payload changed under the old signature is refused.
        var parts = key.Split('.');
        parts[1] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(claims with { UpdatesUntilUtc = issued.AddYears(50) }));
        Assert.False(LicenseCore.Verify(string.Join('.', parts), publicPem, machine, out _));
        // The same V2 body under the legacy prefix cannot drop its update window.
        Assert.False(LicenseCore.Verify("K3D1." + parts[1] + "." + parts[2], publicPem, machine, out _));

        // Only an owner key may be portable ("*"), and it is perpetual.
        Assert.Throws<ArgumentException>(() => LicenseCore.Sign(privatePem, "Buyer", "*"));
        var owner = LicenseCore.Sign(privatePem, "Owner", "*", true);
        Assert.True(LicenseCore.Verify(owner, publicPem, other, out var ownerClaims));
        Assert.True(LicenseCore.AllowsBuild(ownerClaims!, issued.AddYears(30)));
    }

    [Fact]
    public void TrialRunsTwentyFourHoursAndLocksWhenTheClockIsRolledBack()
    {
        var machine = new string('A', 64);
        var start = new DateTimeOffset(2026, 5, 1, 8, 0, 0, TimeSpan.FromHours(2));
        var trial = TrialCore.Start(machine, start);
        var first = TrialCore.Evaluate(trial, machine, start);
        Assert.Equal((TrialState.Active, TimeSpan.FromHours(24)), (first.State, first.Remaining));
        Assert.Equal(TrialState.Active, TrialCore.Evaluate(trial, machine, start.AddHours(24).AddTicks(-1)).State);
        var expired = TrialCore.Evaluate(trial, machine, start.AddHours(24));
        Assert.Equal((TrialState.Expired, TimeSpan.Zero), (expired.State, expired.Remaining));

        var used = TrialCore.Evaluate(trial, machine, start.AddHours(10)).Record;
        // Two minutes back is a clock correction: still active, and no used time comes back.
        var corrected = TrialCore.Evaluate(used, machine, start.AddHours(10).AddMinutes(-2));
        Assert.Equal((TrialState.Active, TimeSpan.FromHours(14)), (corrected.State, corrected.Remaining));
        // Any further back locks the record, and the lock stays when the clock is put right.
        var rolled = TrialCore.Evaluate(used, machine, start.AddHours(10).AddMinutes(-2).AddTicks(-1));
        Assert.Equal(TrialState.Unavailable, rolled.State);
        Assert.Equal(TrialState.Unavailable, TrialCore.Evaluate(rolled.Record, machine, start.AddHours(11)).State);
        // A record for another machine, or one whose last time seen is before its start, is refused.
        Assert.Equal(TrialState.Unavailable, TrialCore.Evaluate(trial, new string('B', 64), start).State);
        Assert.Equal(TrialState.Unavailable, TrialCore.Evaluate(trial with { LastSeenUtc = trial.StartedUtc.AddHours(-1) }, machine, start).State);

        // The file and registry copies merge to the earliest start, the latest use and any lock.
        var later = TrialCore.Start(machine, start.AddHours(3)) with { LastSeenUtc = start.AddHours(12).ToUniversalTime() };
        var merged = TrialCore.Merge(used, later, machine)!;
        Assert.Equal((trial.StartedUtc, later.LastSeenUtc), (merged.StartedUtc, merged.LastSeenUtc));
        Assert.Equal(TimeSpan.FromHours(12), TrialCore.Evaluate(merged, machine, start.AddHours(12)).Remaining);
        Assert.True(TrialCore.Merge(later, rolled.Record, machine)!.ClockTampered);
        Assert.Null(TrialCore.Merge(used, TrialCore.Start(new string('B', 64), start), machine));
    }
}
