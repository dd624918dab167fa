/*
 * Creates a text message channel to a URL from an id, a validation certificate, a SpaConfig, a
 * connection timeout and a version.
 */
using System;
using Shared.Client.Spa;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication CreateTextMessageCommunication(string id, Uri url, string validationCertificate, SpaConfig spa, int connectionTimeout, int version);
    }
}
