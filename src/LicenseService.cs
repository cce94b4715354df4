/*
 * Decides whether export is allowed. A key file under local app data must verify against an
 * embedded public key and this machine's code, and a V2 license must also cover
 * AppVersion.ReleaseUtc; failing that, an active trial from a lazily built TrialStore allows
 * export. Status builds the user-facing text from the same checks, and Activate verifies a key
 * before writing it through a temp file. The file, key resource and trial are read again on every
 * access; only the TrialStore instance is kept.
 */
using System.IO;
using System.Windows;

namespace TalmeLor;

public static class AppVersion
{
    public const string Current = "0.33.1";
    // Existing V1 licenses are perpetual. A V2 customer license covers this release only when
    // its update cutoff is on or after this date.
    public static readonly DateTimeOffset ReleaseUtc = new(2026, 9, 27, 0, 0, 0, TimeSpan.Zero);
}

public static class LicenseService
{
    private static string LicensePath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeLor", "license-v1.key");

    public static string PublicKey
    {
        get
        {
            // A missing resource throws InvalidOperationException, which Current does not catch.
            using var stream = typeof(LicenseService).Assembly.GetManifestResourceStream("TalmeLor.LicensePublicKey")
                ?? throw new InvalidOperationException("License verifier is missing.");
            using var reader = new StreamReader(stream); return reader.ReadToEnd();
        }
    }

    public static string MachineCodeSafe()
    {
        // Any failure yields an empty code; Sign never issues a non-owner license for an empty
        // machine, so Verify then matches only Owner "*" licenses.
        try { return OfflineLicense.MachineCode(); } catch { return ""; }
    }
    public static LicenseClaims? Current()
    {
        // Verify already returns false on malformed tokens; these catches cover only file read
        // failures.
        try { if (File.Exists(LicensePath) && LicenseCore.Verify(File.ReadAllText(LicensePath), PublicKey, MachineCodeSafe(), out var claims)) return claims; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// The machine code is captured once, on first trial access, and kept for the life of the
    /// process, even when it was empty.
    /// </summary>
    private static readonly Lazy<TrialStore> Trial = new(() => new TrialStore(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeLor", "trial-v1.dat"),
        @"Software\TalmeLor\TrialV1", MachineCodeSafe()));
    internal static TrialDecision TrialStatus() => Trial.Value.Read(DateTimeOffset.UtcNow);
    internal static TrialDecision StartTrial() => Trial.Value.Start(DateTimeOffset.UtcNow);
    public static bool CanExport
    {
        get
        {
            var claims = Current();
            // && binds tighter than ||, so a license that does not cover this release falls
            // through to the trial, which is read only then.
            return claims is not null && LicenseCore.AllowsBuild(claims, AppVersion.ReleaseUtc)
                || TrialStatus().State == TrialState.Active;
        }
    }
    public static string Status
    {
        get
        {
            var claims = Current();
            if (claims is not null)
            {
                if (claims.LicenseVersion == 1) return $"Licensed to {claims.Customer} • legacy perpetual license";
                // Verify accepts only versions 1 and 2 and requires a cutoff for version 2, so the
                // value is non-null here.
                var until = claims.UpdatesUntilUtc!.Value.UtcDateTime.ToString("yyyy-MM-dd");
                return LicenseCore.AllowsBuild(claims, AppVersion.ReleaseUtc)
                    ? $"Licensed to {claims.Customer} • keep this version • updates through {until}"
                    : $"Updates included through {until} • this release needs a newer license; earlier entitled versions still work";
            }
            var trial = TrialStatus();
            // Minutes round up with a floor of 1: 90 seconds shows 2, and 10 seconds shows 1.
            return trial.State switch
            {
                TrialState.NotStarted => "24-hour trial available • editing and saving available",
                TrialState.Active => $"Trial active • {Math.Max(1, (int)Math.Ceiling(trial.Remaining.TotalMinutes))} minutes remaining",
                TrialState.Expired => "Trial ended • purchase to export • editing and saving available",
                _ => "Trial unavailable: check the computer clock or contact support • editing and saving available"
            };
        }
    }

    public static bool Activate(string key)
    {
        if (!LicenseCore.Verify(key, PublicKey, MachineCodeSafe(), out _)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        // The key goes to .tmp first and is then moved over the target, so a partly written key
        // never sits at LicensePath.
        var temp = LicensePath + ".tmp"; File.WriteAllText(temp, key.Trim()); File.Move(temp, LicensePath, true);
        return true;
    }

    public static bool RequireExport(Window owner)
    {
        if (App.TestMode || CanExport) return true;
        var window = new LicenseWindow { Owner = owner };
        window.ShowDialog();
        // Export is rechecked after the dialog closes, so anything changed in the window counts
        // for this export.
        return CanExport;
    }
}
