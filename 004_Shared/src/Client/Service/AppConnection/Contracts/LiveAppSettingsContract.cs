/*
 * Holds the two app settings flags as a data contract. Both default to false, and ToString then
 * prints "AutoStart: False, LimitedUi: False".
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveAppSettingsContract
  {
    [DataMember(Name = "autoStart")]
    public bool AutoStart;

    [DataMember(Name = "limitedUi")]
    public bool LimitedUi;

    public override string ToString()
    {
      return string.Format("AutoStart: {0}, LimitedUi: {1}", AutoStart, LimitedUi);
    }
  }
}
