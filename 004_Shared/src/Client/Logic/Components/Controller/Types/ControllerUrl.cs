using System;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// All variables which may be fetched from a controller SPA
    /// </summary>
    public class ControllerUrl
    {
        public readonly Uri Url;
        public readonly SpaConfig Spa;

        /// <summary>
        /// Spa may be null when no SPA configuration is known.
        /// </summary>
        public ControllerUrl(Uri url, SpaConfig spa = null)
        {
            this.Url = url;
            this.Spa = spa;
        }

        /// <summary>
        /// Throws if Url is null. Log lines and error messages use this value.
        /// </summary>
        public override string ToString()
        {
            return this.Url.ToString();
        }
    }
}
