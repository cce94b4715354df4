using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TalmeLor;

/// <summary>
/// The trial record, kept twice: in a file and in HKCU\registrySubKey (value "State"). Both copies
/// hold the same Base64 text of the record's JSON, protected with DPAPI for the current user.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TrialStore(string filePath, string registrySubKey, string machine)
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TalmeLor-trial-v1");

    /// <summary>
    /// Never starts a trial. A missing copy is restored from the other; a corrupt copy, or one for
    /// another machine, gives Unavailable and nothing is written.
    /// </summary>
    internal TrialDecision Read(DateTimeOffset now)
    {
        var corrupt = false;
        var file = Load(() => File.Exists(filePath) ? File.ReadAllText(filePath) : null, ref corrupt);
        var stored = Load(() =>
        {
            using var key = Registry.CurrentUser.OpenSubKey(registrySubKey);
            return key?.GetValue("State");
        }, ref corrupt);
        if (corrupt) return new(TrialState.Unavailable, file ?? stored ?? TrialCore.Start(machine, now), TimeSpan.Zero);
        if (file is null && stored is null) return new(TrialState.NotStarted, TrialCore.Start(machine, now), TrialCore.Duration);
        var record = file is not null && stored is not null ? TrialCore.Merge(file, stored, machine) : file ?? stored;
        if (record is null) return new(TrialState.Unavailable, (file ?? stored)!, TimeSpan.Zero);
        var decision = TrialCore.Evaluate(record, machine, now);
        // Saving advances the last time seen, keeps a clock-rollback lock and restores a deleted copy.
        if (TrialCore.Valid(decision.Record, machine)) Save(decision.Record);
        return decision;
    }

    /// <summary>
    /// Starts the clock only when no trial was ever recorded; otherwise returns what Read gives.
    /// </summary>
    internal TrialDecision Start(DateTimeOffset now)
    {
        var current = Read(now);
        if (current.State != TrialState.NotStarted) return current;
        var record = TrialCore.Start(machine, now);
        // An empty machine code (MachineCodeSafe failed) never makes a valid record, so nothing is written.
        if (!TrialCore.Valid(record, machine) || !Save(record)) return new(TrialState.Unavailable, record, TimeSpan.Zero);
        return TrialCore.Evaluate(record, machine, now);
    }

    /// <summary>
    /// Null when the copy is absent; any failure to read, decode, unprotect or parse it marks it corrupt.
    /// </summary>
    private static TrialRecord? Load(Func<object?> read, ref bool corrupt)
    {
        try
        {
            if (read() is not { } text) return null;
            var json = ProtectedData.Unprotect(Convert.FromBase64String((string)text), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TrialRecord>(json) ?? throw new JsonException("Empty trial record.");
        }
        catch (Exception) { corrupt = true; return null; }
    }

    private bool Save(TrialRecord record)
    {
        try
        {
            var text = Convert.ToBase64String(ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(record), Entropy, DataProtectionScope.CurrentUser));
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var temp = filePath + ".tmp"; File.WriteAllText(temp, text); File.Move(temp, filePath, true);
            using var key = Registry.CurrentUser.CreateSubKey(registrySubKey);
            key.SetValue("State", text);
            return true;
        }
        catch (Exception) { return false; }
    }
}
