/*
 * Builds a connected control channel client for one site and gateway, and turns HTTP failures into
 * ControlChannelDisconnectedException with a DisconnectReason. CreateControlChannelClient fetches
 * an entitlement token and turns it into a SPA configuration. It then opens a text message
 * communication to ControlChannelUrl and wraps it in a JsonRpcWorker and a ControlChannelClient. A
 * ControlChannelReceiver and a ControlChannelStatusProvider are attached to that client before the
 * worker starts. The status provider gets the caller's gateway logic, so closures of this client
 * adjust that gateway's timeouts. CleanUp disposes the receiver and status provider held from the
 * latest call, while the client itself goes to the caller.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _siteName;
        private readonly string _gatewayName;
        /// <summary>
        /// Passed unchanged to the communication factory, together with the API version.
        /// </summary>
        private readonly int _connectionTimeout;

        public Uri ControlChannelUrl { get; }
        /// <summary>
        /// Replaced on each CreateControlChannelClient call; CleanUp disposes whichever one is held
        /// at that time.
        /// </summary>
        private ControlChannelReceiver _controlChannelReceiver;
        private ControlChannelStatusProvider _controlChannelStatusProvider;

        public ControlChannelFactory(int apiVersion,
            string siteName,
            string gatewayName,
            ITextMessageCommunicationFactory communicationFactory,
            IRemedyConsumer remedyConsumer,
            ISiteStatusProvider statusProvider,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            int connectionTimeout,
            Uri controlChannelUrl
        )
        {
            _apiVersion = apiVersion;
            _communicationFactory = communicationFactory;
            _remedyConsumer = remedyConsumer;
            _statusProvider = statusProvider;
            _tokenProvider = tokenProvider;
            _siteName = siteName;
            _gatewayName = gatewayName;
            ControlChannelUrl = controlChannelUrl;
            _connectionTimeout = connectionTimeout;
            _certificateProvider = certificateProvider;
        }

        public IControlChannelClient CreateControlChannelClient(Gateway.Interfaces.IGatewayLogic gatewayLogic)
        {
            Log.Debug($"controlChannelUrl '{ControlChannelUrl}'");
            // One instance is shared by the worker and the client built below.
            var clientRpcService = new ControlChannelClientRpcService();
            // Declared outside the try so that the catch clauses can dispose whatever was built
            // before the failure.
            ITextMessageCommunication control = null;
            ControlChannelClient controlChannelClient = null;
            // The catch clauses go from most specific to most general. A 406 gives
            // ApiIncompatible, 500 and 502 give InternalServerError, and any other HttpException
            // gives General. Non-HTTP exceptions pass through unwrapped.
            try
            {
                // The token is fetched per site name and is used only to obtain the SPA
                // configuration.
                var entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);
                SpaConfig spa = _certificateProvider.GetSpa(entitlementToken);
                control = _communicationFactory.CreateTextMessageCommunication(_siteName, ControlChannelUrl,
                    _certificateProvider.CaCertificate, spa, _connectionTimeout, _apiVersion);
                var controlChannel = new JsonRpcWorker(clientRpcService, control,
                    $"{ControlChannelUrl.Host} Control Channel", true);
                controlChannelClient = new ControlChannelClient(controlChannel, clientRpcService, _apiVersion);
                _controlChannelReceiver =
                    new ControlChannelReceiver(_gatewayName, controlChannelClient, _remedyConsumer, _tokenProvider);
                _controlChannelStatusProvider = new ControlChannelStatusProvider(_siteName, _gatewayName, gatewayLogic, controlChannelClient,_statusProvider);
                // Starts the worker only after the client, the receiver and the status provider
                // exist, so incoming messages and a closed channel reach their handlers.
                controlChannel.Start();
                return controlChannelClient;
            }
            catch (HttpNotAcceptableException exception)
            {
                DisposeObjects(controlChannelClient, control);
                throw new ControlChannelDisconnectedException(
                    DisconnectReason.ApiIncompatible, exception.Message, exception);
            }
            catch (HttpException exception) when (exception is HttpInternalServerError ||
                                                  exception is HttpBadGatewayException)
            {
                DisposeObjects(controlChannelClient, control);
                throw new ControlChannelDisconnectedException(
                    DisconnectReason.InternalServerError, exception.Message, exception);
            }
            catch (HttpException exception)
            {
                DisposeObjects(controlChannelClient, control);
                throw new ControlChannelDisconnectedException(
                    DisconnectReason.General, exception.Message, exception);
            }
        }

        public void CleanUp()
        {
            // Expects CreateControlChannelClient to have run, because both fields are null before
            // that.
            _controlChannelReceiver.Dispose();
            _controlChannelStatusProvider.Dispose();
        }

        private void DisposeObjects(ControlChannelClient controlChannel, ITextMessageCommunication communication)
        {
            // Disposes the client if it was built, and otherwise only the communication if that
            // exists. A failure before either was created leaves nothing to dispose.
            if (controlChannel != null)
            {
                controlChannel.Dispose();
            }
            else
            {
                communication?.Dispose();
            }
        }
    }
}
