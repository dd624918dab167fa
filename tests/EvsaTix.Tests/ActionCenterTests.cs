/*
 * Drives ActionCenter directly and counts the events it raises. This pins down when pending-action
 * changes are reported, and shows that a muted consumer is brought up to date by SendCurrentState.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Vpn;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// Both tests create their own ActionCenter, so no state carries over from one test to the
    /// other.
    /// </summary>
    public class ActionCenterTests
    {
        [Fact]
        public void KeepsPendingActionsInOrderAndReportsEachChange()
        {
            var center = new ActionCenter();
            var updates = 0;
            var cleanUpStates = 0;
            center.OnPendingConsumerActionsUpdated += () => updates++;
            center.OnCleanUpState += () => cleanUpStates++;
            var reason = new ReasonAction("suffix", "Why?");
            var message = new DisplayMessageAction("Maintenance tonight");

            center.RequestNewInput(reason);
            center.RequestNewInput(message);
            reason.ErrorMessage = new ErrorMessage("Too short");
            // Requesting an action that is already pending keeps its place, adding no duplicate,
            // but still reports a change. Three requests make three updates over a list of two
            // actions.
            center.RequestNewInput(reason);
            Assert.Equal(new IAction[] { reason, message }, center.GetPendingConsumerActions());
            Assert.Equal(3, updates);

            // Removing with true takes the action out silently. Removing it again when it is no
            // longer pending reports nothing either, so updates stays at 3.
            center.RemoveRequest(message, true);
            center.RemoveRequest(message);
            Assert.Equal(new IAction[] { reason }, center.GetPendingConsumerActions());
            Assert.Equal(3, updates);
            // A plain removal of a pending action reports the change, bringing updates to 4.
            center.RemoveRequest(reason);
            Assert.Empty(center.GetPendingConsumerActions());
            Assert.Equal(4, updates);

            // The request makes 5, and the two CleanUp calls add only one more between them,
            // reaching 6. CleanUp never raises OnCleanUpState.
            center.RequestNewInput(message);
            center.CleanUp();
            center.CleanUp();
            Assert.Empty(center.GetPendingConsumerActions());
            Assert.Equal(6, updates);
            Assert.Equal(0, cleanUpStates);
        }

        [Fact]
        public void MutedConsumersHearNothingUntilTheStateIsSentAgain()
        {
            // With ShouldNotifyConsumer false, the state setters, the request and even
            // SendCurrentState stay silent.
            var center = new ActionCenter { ShouldNotifyConsumer = false };
            var heard = new List<string>();
            center.OnConnectionStatus += status => heard.Add("status " + status);
            center.OnStatusMessageUpdated += text => heard.Add("message " + text);
            center.OnDisplayNameUpdated += name => heard.Add("name " + name);
            center.OnServiceUpdated += () => heard.Add("services " + center.Services.Count);
            center.OnPendingConsumerActionsUpdated += () => heard.Add("actions " + center.GetPendingConsumerActions().Count);
            ErrorMessage logoutError = null;
            center.OnLogout += (removeCredentials, error) => logoutError = error;

            center.ConnectionStatus = ConnectionStatus.Connected;
            center.StatusMessage = "Connected to site1";
            center.DisplayName = "User One";
            center.Services = new List<VpnService> { new VpnService("site1") };
            center.RequestNewInput(new DisplayMessageAction("Hello"));
            center.SendCurrentState();
            // Logout still reaches its handler while muted, carrying the error it was given.
            center.Logout(new ErrorMessage("bye"), false);
            Assert.Empty(heard);
            Assert.Equal("bye", logoutError.Message);

            center.ShouldNotifyConsumer = true;
            // After unmuting, one SendCurrentState replays the whole state in a fixed order:
            // status, message, display name, services, then pending actions.
            center.SendCurrentState();
            Assert.Equal(new[] { "status Connected", "message Connected to site1", "name User One", "services 1", "actions 1" }, heard);
        }
    }
}
