using System;

namespace TalmeLor;

/// <summary>
/// Equality is memberwise: strings compare case-sensitively, dates by UTC instant.
/// </summary>
public sealed record LicenseClaims(
    string Product,
    string Machine,
    string Customer,
    string Edition,
    string LicenseId,
    int LicenseVersion = 1,
    DateTimeOffset? IssuedUtc = null,
    DateTimeOffset? UpdatesUntilUtc = null);
