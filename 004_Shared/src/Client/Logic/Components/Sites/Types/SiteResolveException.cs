/*
 * Declares an exception type that carries no data beyond the base Exception.
 */
using System;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class SiteResolveException : Exception
    {
        public SiteResolveException() { }
    }
}
