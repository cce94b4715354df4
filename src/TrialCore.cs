/*
 * Creates, checks, advances and merges a 24-hour trial record tied to a 64-character machine
 * string, with all times kept in UTC.
 */
using System.Security.Cryptography;
namespace TalmeLor;
internal static class TrialCore
{
  internal static readonly TimeSpan Duration=TimeSpan.FromHours(24);
  internal static TrialRecord Start(string machine,DateTimeOffset now)=>
    new("TalmeLor-trial-v1",machine,now.ToUniversalTime(),now.ToUniversalTime(),false);
  internal static bool Valid(TrialRecord record,string machine)=>
    record.Product=="TalmeLor-trial-v1"&&record.Machine==machine&&machine.Length==64&&
      record.StartedUtc.Offset==TimeSpan.Zero&&record.LastSeenUtc.Offset==TimeSpan.Zero&&
      record.LastSeenUtc>=record.StartedUtc&&record.StartedUtc.Year>=2020;
  internal static TrialDecision Evaluate(TrialRecord record,string machine,DateTimeOffset now)
  {
    if(!Valid(record,machine))return new(TrialState.Unavailable,record,TimeSpan.Zero);
    // A clock more than two minutes behind the last recorded time marks the record tampered, and
    // the flag carries into every later evaluation of the returned record.
    var tampered=now<record.LastSeenUtc-TimeSpan.FromMinutes(2);
    var updated=record with{
      LastSeenUtc=now>record.LastSeenUtc?now.ToUniversalTime():record.LastSeenUtc,
      ClockTampered=record.ClockTampered||tampered
    };
    if(updated.ClockTampered)return new(TrialState.Unavailable,updated,TimeSpan.Zero);
    // Elapsed time runs from the start to the latest time seen, so a trial started at 10:00 and
    // last seen at 20:00 has 14 hours left.
    var remaining=Duration-(updated.LastSeenUtc-updated.StartedUtc);
    return remaining>TimeSpan.Zero?new(TrialState.Active,updated,remaining):new(TrialState.Expired,updated,TimeSpan.Zero);
  }
  internal static TrialRecord? Merge(TrialRecord first,TrialRecord second,string machine)
  {
    if(!Valid(first,machine)||!Valid(second,machine))return null;
    // The merged record takes the earlier start, the later sighting and either tamper flag, so
    // combining two copies never shortens the elapsed span.
    return first with{
      StartedUtc=first.StartedUtc<second.StartedUtc?first.StartedUtc:second.StartedUtc,
      LastSeenUtc=first.LastSeenUtc>second.LastSeenUtc?first.LastSeenUtc:second.LastSeenUtc,
      ClockTampered=first.ClockTampered||second.ClockTampered
    };
  }
}
