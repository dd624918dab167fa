/*
 * Describes the app session status as data contracts: a state name, a completion flag, an array of
 * entitlement tokens and a single claims token string. The ToString overrides nest, so logging the
 * status prints both token holders inline, and a null holder prints as empty.
 */
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class EntitlementTokensContract
  {
    [DataMember(Name = "tokens")]
    public string[] Tokens { get; set; }

    public override string ToString()
    {
      // ToArrayString renders the token array, whereas the claims variant below holds a single
      // string.
      return "Tokens: " + Tokens.ToArrayString();
    }
  }

  [DataContract]
  public class ClaimsTokenContract
  {
    [DataMember(Name = "tokens")]
    public string Tokens { get; set; }

    public override string ToString()
    {
      return "Tokens: " + Tokens;
    }
  }

  [DataContract]
  public class LiveAppStatusContract
  {
    [DataMember(Name = "stateName")]
    public string StateName { get; set; }
    [DataMember(Name = "entitlementTokens")]
    public EntitlementTokensContract EntitlementTokens { get; set; }

    [DataMember(Name = "claimsToken")]
    public ClaimsTokenContract ClaimsToken { get; set; }

    [DataMember(Name = "isComplete")]
    public bool IsComplete { get; set; }

    public override string ToString()
    {
      return string.Format(
        "StateName: {0}, EntitlementTokens: {1}, ClaimsToken: {2}, IsComplete: {3}", this.StateName,
        this.EntitlementTokens, this.ClaimsToken, this.IsComplete);
    }
  }
}
