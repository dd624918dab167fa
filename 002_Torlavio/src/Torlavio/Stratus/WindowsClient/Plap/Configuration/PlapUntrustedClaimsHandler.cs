/*
 * Runs device-claim updates either directly, while the settings say the code runs as a service, or
 * under impersonation of the user on the most recent pipe stream. Listeners register through
 * AddStreamListener. Each opened stream replaces the stored PipeCommunication and flags the claims
 * token for renewal, and a disconnect clears that reference again. _streamTransceiver is swapped
 * under a lock, while _pipeCommunication is copied to a local before use.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using Torlavio.Stratus.WindowsClient.Script;
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

// ReSharper disable once CheckNamespace
namespace Torlavio.Stratus.WindowsClient.Plap.Configuration
{
    public class PlapUntrustedClaimsHandler : UntrustedClaimsHandler
    {
        /// <summary>
        /// Only one transceiver is subscribed at a time; adding another unsubscribes the previous
        /// one.
        /// </summary>
        private Windows.Shared.Pipe.Interfaces.IPipeStreamTransceiver _streamTransceiver;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISettingsManager _settingsManager;

        /// <summary>
        /// The script timeout and the update interval both come from the settings' TimeoutSettings
        /// (RunScriptTimeout and DeviceClaimsUpdateInterval).
        /// </summary>
        public static PlapUntrustedClaimsHandler CreateUntrustedClaimsHandler(AppConfiguration config, ITokenProvider tokenProvider)
        {
            return new PlapUntrustedClaimsHandler(
                config, config.SettingsManager.TimeoutSettings.RunScriptTimeout,
                config.SettingsManager.TimeoutSettings.DeviceClaimsUpdateInterval, tokenProvider);
        }

        public PlapUntrustedClaimsHandler(AppConfiguration config, int scriptTimeout, int deviceClaimUpdateInterval, ITokenProvider tokenProvider)
            : base(
                config.SettingsManager, config.SystemInformationProvider, config.DemandClaimProvider, 
                config.DeviceScriptHandler, scriptTimeout, deviceClaimUpdateInterval)
        {
            _tokenProvider = tokenProvider;
            // The settings manager is kept so that IsService can be read again on every update.
            _settingsManager = config.SettingsManager;
        }

        protected override void StartDeviceClaimsUpdate(
            UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // IsService is checked on each call, so when UserLoginContextHandler sets it false
            // after a PLAP login, the next update takes the impersonation branch.
            if (_settingsManager.IsService)
            {
                Log.Debug("RunDeviceClaimsUpdate as service");
                base.UpdateDeviceClaims(oldUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            else
            {
                Log.Debug("Impersonating user to RunDeviceClaimsUpdate");
                // With no connected pipe, Impersonate only logs, so no update runs in this branch.
                Impersonate(new Windows.Shared.Pipe.Interfaces.ImpersonateScope(() => base.UpdateDeviceClaims(oldUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction)));
            }
        }

        public void AddStreamListener(Windows.Shared.Pipe.Interfaces.IPipeStreamTransceiver pipeStreamTransceiver)
        {
            Log.Debug("Got new stream listener");
            // The lock keeps unsubscribing the old transceiver and subscribing the new one
            // together when listeners are added from several threads.
            lock (_transceiverLock)
            {
                if (_streamTransceiver != null)
                {
                    // Unsubscribing first stops an old transceiver from still replacing
                    // _pipeCommunication.
                    _streamTransceiver.OnPipeStreamOpen -= OnPipeStreamOpen;
                }
                
                _streamTransceiver = pipeStreamTransceiver;
                pipeStreamTransceiver.OnPipeStreamOpen += OnPipeStreamOpen;
            }
        }

        private void OnPipeStreamOpen(Windows.Shared.Pipe.PipeCommunication pipeCommunication)
        {
            Log.Debug("ImpersonateStreamOpen");
            // Only the latest pipe may clear the reference when it disconnects.
            if (_pipeCommunication != null)
            {
                _pipeCommunication.OnDisconnected -= PipeCommunicationOnDisconnected;
            }

            _pipeCommunication = pipeCommunication;
            _pipeCommunication.OnDisconnected += PipeCommunicationOnDisconnected;

            Log.Info("Renew claims token in user context");
            // Setting RenewClaimTokenToken on the token provider marks the claims token for
            // renewal once a user stream exists.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.RenewClaimTokenToken;
        }

        private void PipeCommunicationOnDisconnected()
        {
            Log.Debug("Pipe stream disconnected");
            // After this, user-mode updates skip impersonation until another stream opens.
            _pipeCommunication = null;
        }

        /// <summary>
        /// Guards only the transceiver swap; _pipeCommunication is written from the stream events
        /// outside it.
        /// </summary>
        private readonly object _transceiverLock = new object();
        private Windows.Shared.Pipe.PipeCommunication _pipeCommunication;
        /// <summary>
        /// The field is copied to a local so a disconnect that nulls it cannot slip in between the
        /// null check and the call. An InvalidOperationException from a pipe that closed meanwhile
        /// is logged and swallowed, which skips that update.
        /// </summary>
        private void Impersonate(Windows.Shared.Pipe.Interfaces.ImpersonateScope scope)
        {
            try
            {
                var pipeCommunication = _pipeCommunication;
                if (pipeCommunication != null)
                {
                    pipeCommunication.Impersonate(scope);
                }
                else
                {
                    Log.Debug("No pipe communication exists for impersonation.");
                }
            }
            catch (InvalidOperationException e)
            {
                Log.Error($"Tried accessing closed pipe '{e.Message}'");
            }
        }
    }
}
