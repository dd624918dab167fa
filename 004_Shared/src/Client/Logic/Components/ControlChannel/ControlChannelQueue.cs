/*
 * Buffers control channel notifications so a consumer can handle them later on its own thread.
 * Events are enqueued by the remedy source as they arrive, and each call to Process dequeues at
 * most one of them and routes it by runtime type to the matching IControlChannelHandler method.
 * Password remedies are not subscribed, so they never enter this queue.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using System;
using System.Collections.Concurrent;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelQueue
    {
        /// <summary>
        /// The concurrent queue lets events be enqueued from the RPC side while Process dequeues on
        /// another thread, and items come out in arrival order.
        /// </summary>
        private readonly ConcurrentQueue<object> _queue = new ConcurrentQueue<object>();

        public ControlChannelQueue(IControlChannelRemedyEvents remedyEvents)
        {
            // The same AddMessage handler serves every event type, which works because each
            // delegate accepts the concrete message passed as an object.
            remedyEvents.OnOtpAuth += AddMessage;
            remedyEvents.OnDisplayMessage += AddMessage;
            remedyEvents.OnReason += AddMessage;
            remedyEvents.OnTokenRenewal += AddMessage;
            remedyEvents.OnTokenRevocation += AddMessage;
            remedyEvents.OnSessionRemoved += AddMessage;
        }

        /// <summary>
        /// Handles a single message per call, so a consumer with three queued messages needs three
        /// calls to drain them.
        /// </summary>
        public void Process(IControlChannelHandler events)
        {
            Log.Trace("Process");

            // Cheap early exit; TryDequeue still guards the case where another thread took the
            // last item after this check.
            if (_queue.Count == 0)
            {
                return;
            }

            Log.Trace("TryDequeue");

            if (_queue.TryDequeue(out var message))
            {
                Log.Trace("Calling event");

                CallEvent(message, events);
            }
        }

        private void AddMessage(object message)
        {
            Log.Debug($"AddMessage {message}");
            _queue.Enqueue(message);
        }

        /// <summary>
        /// Pattern-matches the boxed message to pick the handler; a type not listed throws
        /// ArgumentException after it has already been dequeued.
        /// </summary>
        private static void CallEvent(object message, IControlChannelHandler events)
        {
            Log.Debug($"[CallEvent: message '{message}', '{events}']");

            switch (message)
            {
                case RemedyDisplayMessage remedyDisplayMessage:
                    events.DisplayMessage(remedyDisplayMessage);
                    break;
                case RemedyOtp remedyOtp:
                    events.OtpAuthentication(remedyOtp);
                    break;
                case RemedyReason remedyReason:
                    events.Reason(remedyReason);
                    break;
                case TokenRenewal renewal:
                    events.TokenRenewal(renewal);
                    break;
                case TokenRevocation revocation:
                    events.TokenRevocation(revocation);
                    break;
                case SessionRemoved sessionRemoved:
                    events.SessionRemoved(sessionRemoved);
                    break;
                default:
                    Log.Error("We have an unknown object in the queue");
                    throw new ArgumentException("Unknown object in queue.", nameof(message));
            }
        }
    }
}
