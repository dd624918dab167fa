using System;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// A prompt waiting for the user; the UI receives it as a contract and answers with one of
    /// ContractType.
    /// </summary>
    public interface IAction
    {
        Type ContractType { get; }

        void SubmitResponse(LiveActionContract contract);

        void Cancel();

        LiveActionContract CreateContract(string id);
    }
}
