/*
 * Turns the shared TUN driver control channel into a text message stream for one site. Incoming
 * messages for other sites are dropped. Messages for this site are serialized to JSON and queued,
 * and ReadMessage blocks on that queue. An error reported for this site cancels the token, so
 * blocked and later reads fail with IOException. SendMessage parses JSON text and wraps it with
 * the site id.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.TunDriver
{
    public class TunDriverControlChannel : ITextMessageCommunication
    {

        private readonly ITunDriverControlChannelCommunication _tunDriverCommunication;
        private readonly string _siteId;
        private readonly System.Threading.CancellationTokenSource _cancellationTokenSource = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// The queue has no bound, so TryAdd does not block the thread that raises the driver
        /// event.
        /// </summary>
        private readonly BlockingCollection<string> _incomingMessages = new BlockingCollection<string>();
        public TunDriverControlChannel(ITunDriverControlChannelCommunication tunDriverCommunication, string siteId) {
            _siteId = siteId;
            _tunDriverCommunication = tunDriverCommunication;

            // Both handlers stay subscribed until Dispose detaches them.
            tunDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            tunDriverCommunication.OnControlChannelErrorReceived += Disconnect;
        }

        private void FilterIncomingMessage(string siteId, object message) {
            if (siteId != _siteId) return;

            var msg = Serializer.ToJson(message);
            // The completion check and the catch together cover Dispose completing the queue
            // between the check and the add; either way the message is dropped.
            if (_incomingMessages.IsAddingCompleted)
                return;
            try { _incomingMessages.TryAdd(msg); }
            catch (InvalidOperationException) { }
        }

        private void Disconnect(string siteId) {
            if (siteId != _siteId) return;
            _cancellationTokenSource.Cancel();
        }

        public string ReadMessage() {
            try {
                // Take waits until a message arrives, the token is canceled, or the queue is
                // completed and empty. Each of these ends maps to an IOException below.
                return _incomingMessages.Take(_cancellationTokenSource.Token);
            } catch (OperationCanceledException) {
                throw new IOException("Vpnd connection is lost.");
            }
            catch (InvalidOperationException) {
                throw new IOException("Connection already closed.");
            }
        }

        public void SendMessage(string message) {
            var msg = new TunDriverControlChannelMessageContract() {
                SiteId = _siteId,
                Message = JsonConvert.DeserializeObject(message)
            };

            _tunDriverCommunication.SendControlChannelMessage(msg);
        }

        public void Dispose() {
            _tunDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
            _tunDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
            // Cancelling before CompleteAdding wakes blocked readers, which get the
            // lost-connection IOException.
            _cancellationTokenSource.Cancel();
            _incomingMessages.CompleteAdding();
        }
    }
}
