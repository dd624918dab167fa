/*
 * Implements the client connection state machine as small state objects that BusinessLogic drives.
 * Each state reports a ConnectionStatus, does its per-tick work in Process by calling back into
 * BusinessLogic, and decides in IsValidTransition which states may follow it. DoTransition refuses
 * an invalid target by returning false and changing nothing; for an accepted target it has
 * BusinessLogic discard the current state and then prepare the new one. The allowed moves are idle
 * to logging in or logged in, logging in to logged in or disconnecting, logged in to logged in or
 * disconnecting, and disconnecting to idle or logging in.
 */
using System;
using Shared.Base.Types;
using Shared.CodeAnalysis;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    // Convenience class
    internal abstract class InternalState : IInternalState
    {
        protected readonly BusinessLogic BusinessLogic;

        // The state we're in while connecting to VPN
        public ConnectionStatus ConnectionStatus { get; protected set; }

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            ConnectionStatus = status;
            BusinessLogic = businessLogic;
        }

        /// <summary>
        /// Callers must check the result, because false means no discard or prepare call was made.
        /// The current state is discarded before the new one is prepared, so BusinessLogic sees the
        /// old state leave before the new one arrives.
        /// </summary>
        [MustUseReturnValue]
        public bool DoTransition(IInternalState newState)
        {
            if (!IsValidTransition(newState)) return false;

            BusinessLogic.DiscardState(this);
            BusinessLogic.PrepareState(newState);
            return true;
        }

        protected abstract bool IsValidTransition(IInternalState newState);
        public abstract void Process(Time currentTime);
    }

    // Convenience class
    internal class IdleState : InternalState
    {
        public IdleState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState || newState is LoggingInState;
        }

        public override string ToString()
        {
            return "idle";
        }

        public override void Process(Time currentTime)
        {
            // Do nothing
        }
    }

    // Convenience class
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic,
            ConnectionStatus.Idle)
        {

        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            // Out of logging in by success, or by a logout that starts the login again; there is
            // no direct return to idle from here.
            return newState is LoggedInState || newState is DisconnectingState;
        }

        public override string ToString()
        {
            return "loggingin";
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessLoggingIn(currentTime);
        }
    }

    // Convenience class
    internal class LoggedInState : InternalState
    {
        /// <summary>
        /// Restarted when a full connection is lost; when it expires, the status drops to partially
        /// connected or disconnected.
        /// </summary>
        private Timeout _connectingTimeout;
        /// <summary>
        /// Holds the status chosen on the previous Process call. It starts as Connecting, like the
        /// constructor, so a first tick that matches no rule reports no change.
        /// </summary>
        private ConnectionStatus _prevConnectedSitesStatus = ConnectionStatus.Connecting;

        public LoggedInState(BusinessLogic businessLogic, Int32 connectingTimeout) : base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState || newState is DisconnectingState;
        }

        public override string ToString()
        {
            return "loggedin";
        }

        /// <summary>
        /// Runs the sub-logic first so the site state read below is current for this tick. Example:
        /// Connected with two sites, then one drops; the next tick shows Connecting and restarts
        /// the timer, and if the site is still down when the timer expires, the status becomes
        /// PartiallyConnected.
        /// </summary>
        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSubLogic(currentTime);

            ConnectionStatus newConnectedStatus = _prevConnectedSitesStatus;
            BusinessLogic.ConnectedSitesStatus sitesStatus = BusinessLogic.GetConnectedSites();

            if (BusinessLogic.Status == LogicStatus.Idle && sitesStatus == BusinessLogic.ConnectedSitesStatus.All)
            {
                newConnectedStatus = ConnectionStatus.Connected;
                _connectingTimeout.Reset();
            }
            else if (_prevConnectedSitesStatus == ConnectionStatus.Connected)
            {
                newConnectedStatus = ConnectionStatus.Connecting;
                _connectingTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            }
            else if (_connectingTimeout.HasTimedOut(currentTime))
            {
                // The timer is set inactive once it fires and is activated again only when a later
                // loss of Connected restarts it.
                _connectingTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                newConnectedStatus = sitesStatus == BusinessLogic.ConnectedSitesStatus.None ? ConnectionStatus.Disconnected : ConnectionStatus.PartiallyConnected;
            }

            // The status and the BusinessLogic refresh change only on a real change, so ticks that
            // change nothing cause no refresh.
            if (newConnectedStatus != _prevConnectedSitesStatus)
            {
                ConnectionStatus = newConnectedStatus;
                BusinessLogic.RefreshConnectionStatus();
            }

            _prevConnectedSitesStatus = newConnectedStatus;
        }

        /// <summary>
        /// Replaces the timer and sets the status back to Connecting without calling
        /// RefreshConnectionStatus, so the next Process tick compares against Connecting.
        /// </summary>
        public void ResetTimeout(Int32 connectingTimeout)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
            ConnectionStatus = ConnectionStatus.Connecting;
            _prevConnectedSitesStatus = ConnectionStatus.Connecting;
        }
    }

    // Convenience class
    internal class DisconnectingState : InternalState
    {
        public DisconnectingState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Disconnecting)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is IdleState || newState is LoggingInState;
        }

        public override string ToString()
        {
            return "disconnecting";
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessDisconnecting();
        }
    }
}
