/*
 * Reports an unsupported identity provider; ServiceUiHandler catches it and keeps its message as
 * the single login error.
 */
using System;

namespace Shared.Service.Exceptions
{
    public class ProviderNotSupportedException : Exception
    {
        public ProviderNotSupportedException(string message) : base(message)
        {}

    }
}
