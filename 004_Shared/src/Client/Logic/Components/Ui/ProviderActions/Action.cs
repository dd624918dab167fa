using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base of every prompt. The UI's answer arrives as a contract of type TContract; Submit and
    /// Cancel tell whoever handles the prompt through OnUserInput and OnCancel.
    /// </summary>
    public abstract class Action<TContract> : IAction
        where TContract : LiveActionContract
    {
        public ErrorMessage ErrorMessage { get; set; }

        public event System.Action OnUserInput;
        public event System.Action OnCancel;

        /// <summary>
        /// Subclasses store the answer's fields before calling this, so the handlers see them.
        /// </summary>
        public void Submit()
        {
            OnUserInput?.Invoke();
        }

        public void Cancel()
        {
            OnCancel?.Invoke();
        }

        /// <summary>
        /// Removes every handler, so a prompt that is started again gets exactly one of each.
        /// </summary>
        public void ResetEvents()
        {
            OnUserInput = null;
            OnCancel = null;
        }

        /// <summary>
        /// Only the errors that carry text. Subclasses add the errors of their own fields.
        /// </summary>
        public virtual List<ErrorMessage> GetErrorMessages()
        {
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage);
        }

        protected abstract void SubmitResponse(TContract contract);

        internal abstract TContract CreateContract();

        Type IAction.ContractType
        {
            get { return typeof(TContract); }
        }

        void IAction.SubmitResponse(LiveActionContract contract)
        {
            SubmitResponse((TContract)contract);
        }

        /// <summary>
        /// HasError is set when any of the prompt's errors has text, even when only a field error
        /// such as a subclass's local error is set.
        /// </summary>
        LiveActionContract IAction.CreateContract(string id)
        {
            var contract = CreateContract();

            contract.Id = id;
            contract.ErrorMessage = ErrorMessage.HasError(ErrorMessage) ? ErrorMessage.Message : null;
            contract.HasError = GetErrorMessages().Any(ErrorMessage.HasError);

            return contract;
        }
    }
}
