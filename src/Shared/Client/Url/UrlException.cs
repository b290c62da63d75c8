using System;

namespace Shared.Client.Url
{
    /// <summary>
    /// Exception with simplified message for UI
    /// </summary>
    public class UrlException: Exception
    {
        /// <summary>
        /// Short text for display, while Message keeps the detailed text.
        /// </summary>
        public string UserFriendlyError { get; }

        public UrlException(string message, string userFriendlyError) : base(message)
        {
            UserFriendlyError = userFriendlyError;
        }
    }
}
