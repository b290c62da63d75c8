/*
 * Pairs a controller URI with optional SPA settings.
 */
using System;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class ControllerUrl
    {
        public readonly Uri Url;
        public readonly SpaConfig Spa;

        public ControllerUrl(Uri url, SpaConfig spa = null)
        {
            Url = url;
            Spa = spa;
        }

        public override string ToString()
        {
            return Url.ToString();
        }

        /// <summary>
        /// Hashes only the URL string with a stable hash, so two instances with the same URL but
        /// different Spa settings get the same hash. A null Url hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Url != null ? Url.ToString().GetStableHashCode() : 0;
        }
    }
}
