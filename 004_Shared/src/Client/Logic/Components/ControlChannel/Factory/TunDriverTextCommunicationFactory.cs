/*
 * Creates each control channel text communication as a TunDriverControlChannel over one shared
 * driver communication object.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    public class TunDriverTextCommunicationFactory : ITextMessageCommunicationFactory
    {
        private readonly ITunDriverControlChannelCommunication _tunDriverControlChannelTransmitter;

        public TunDriverTextCommunicationFactory(ITunDriverControlChannelCommunication tunDriverControlChannel)
        {
            _tunDriverControlChannelTransmitter = tunDriverControlChannel;
        }

        public ITextMessageCommunication CreateTextMessageCommunication(string id, Uri url, string validationCertificate, SpaConfig spa, int connectionTimeout, int version)

        {
            // Only the id is used, together with the shared transmitter; the url, certificate,
            // SPA, timeout and version are accepted to match the interface.
            return new TunDriverControlChannel(_tunDriverControlChannelTransmitter, id);
        }
    }
}
