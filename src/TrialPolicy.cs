using System;
using System.Text.Json;

namespace TalmeLor;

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
