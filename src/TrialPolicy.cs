using System;
using System.Text.Json;

namespace TalmeLor;

/// <summary>
/// Where the 24-hour trial stands. Unavailable covers a corrupt record, a record for another
/// machine and a record locked after the clock was rolled back.
/// </summary>
internal enum TrialState { NotStarted, Active, Expired, Unavailable }

/// <summary>
/// Trial data per product and machine; ClockTampered defaults false.
/// </summary>
internal sealed record TrialRecord(
    string Product,
    string Machine,
    DateTimeOffset StartedUtc,
    DateTimeOffset LastSeenUtc,
    bool ClockTampered = false);

/// <summary>
/// Trial outcome with the record it came from.
/// </summary>
internal sealed record TrialDecision(
    TrialState State,
    TrialRecord Record,
    TimeSpan Remaining);
