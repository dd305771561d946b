/*
 * Holds one CQ-calling station's latest decode with its attempt, retry and activity times; the
 * fields are plain and carry no logic.
 */
using System;

namespace JtdxAutoCq {
 public sealed class CqStation {
  public string Call;
  public DecodedMessage Decode;
  public DateTime HeardUtc;
  public DateTime LastAttemptUtc;
  public DateTime NextTryUtc;
  public DateTime LastActivityUtc;
  public DateTime MonitorRetryUntilUtc;
  public bool Available;
  public bool Worked;
  public bool Busy;
  public String Activity;
  public String Signoff;
 }
}
