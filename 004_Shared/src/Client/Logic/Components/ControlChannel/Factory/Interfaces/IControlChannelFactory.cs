/*
 * Creates control channel clients bound to a gateway logic, exposes the control channel URL, and
 * offers a cleanup call.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    public interface IControlChannelFactory
    {
        IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);
        Uri ControlChannelUrl { get; }
        void CleanUp();
    }
}
