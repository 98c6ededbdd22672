using System;

namespace Torrinex
{
  /// <summary>Who referred this device, as sent to CloudScript.</summary>
  [Serializable] internal sealed class CupReferralClaim
  {
    public string referrer;
    public string device;
  }

  [Serializable] internal sealed class CupReferralQuery
  {
    public string device;
  }

  /// <summary>Whose code someone entered here (CloudScript's `referral`).</summary>
  [Serializable] public sealed class CupReferralName
  {
    public string name;
    public string at;
  }

  /// <summary>CloudScript's whole referrals view, and its error shape.</summary>
  [Serializable] public sealed class CupReferralMine
  {
    /// <summary>
    /// Field names are the shape CloudScript sends and reads, so renaming one breaks the match.
    /// </summary>
    public CupReferralName referral;
    public int invited;
    public bool canClaim;
  }

  /// <summary>
  /// This is the reply shape when CloudScript reports a failure instead of a referrals view.
  /// </summary>
  [Serializable] internal sealed class CupReferralError
  {
    public string error;
  }
}
