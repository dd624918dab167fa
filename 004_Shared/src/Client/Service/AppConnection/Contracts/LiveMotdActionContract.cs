/*
 * Remedy action of type "messageOfTheDay" carrying only the message passed to the base
 * constructor.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveMotdActionContract : LiveRemedyActionContract
  {
    public override string Type
    {
      get { return "messageOfTheDay"; }
    }

    public LiveMotdActionContract(string message) : base(message)
    {
    }
  }
}
