/*
 * Supplies notification titles and prompts as static properties that look up fixed Notification.*
 * keys through I18NHelper.Localize on every read, so the text follows the current language and is
 * empty when the key is absent for it.
 */
using Shared.Client.Resources;

namespace Shared.Client.Resources
{
    /// <summary>
    /// All members are public, so other assemblies can read them.
    /// </summary>
    public static class NotificationMessages
    {
        public static string RequireAttention
        {
            get { return I18NHelper.Localize("Notification.RequireAttention"); }
        }

        public static string NewRemedyMessages
        {
            get { return I18NHelper.Localize("Notification.NewRemedyMessages"); }
        }

        /// <summary>
        /// The key keeps the property's exact spelling, Notification.TouchToTakeaction with a
        /// lowercase a; changing one without the other breaks the lookup.
        /// </summary>
        public static string TouchToTakeaction
        {
            get { return I18NHelper.Localize("Notification.TouchToTakeaction"); }
        }

        public static string DisplayMessageTitle
        {
            get { return I18NHelper.Localize("Notification.DisplayMessageTitle"); }
        }

        public static string EnterPasswordCredentialsTitle
        {
            get { return I18NHelper.Localize("Notification.EnterPasswordCredentialsTitle"); }
        }

        public static string EnterPasswordTitle
        {
            get { return I18NHelper.Localize("Notification.EnterPasswordTitle"); }
        }

        public static string ReasonTitle
        {
            get { return I18NHelper.Localize("Notification.ReasonTitle"); }
        }

        public static string OtpTitle
        {
            get { return I18NHelper.Localize("Notification.OtpTitle"); }
        }

        public static string ReauthenticateTitle
        {
            get { return I18NHelper.Localize("Notification.ReauthenticateTitle"); }
        }
    }
}
