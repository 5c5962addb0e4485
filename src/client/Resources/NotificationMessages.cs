/*
 * Supplies notification titles and texts, each fetched from the locale bundle under a
 * Notification-prefixed key on every read. They follow the current language and come back empty
 * when the key is missing.
 */
namespace Shared.Client.Resources
{
    public static class NotificationMessages
    {
        public static string RequireAttention => I18NHelper.Localize("Notification.RequireAttention");
        public static string NewRemedyMessages => I18NHelper.Localize("Notification.NewRemedyMessages");
        public static string TouchToTakeAction => I18NHelper.Localize("Notification.TouchToTakeAction");
        public static string DisplayMessageTitle => I18NHelper.Localize("Notification.DisplayMessageTitle");
        /// <summary>
        /// EnterPasswordCredentialsTitle and EnterPasswordTitle read separate keys, so each needs
        /// its own entry.
        /// </summary>
        public static string EnterPasswordCredentialsTitle => I18NHelper.Localize("Notification.EnterPasswordCredentialsTitle");
        public static string EnterPasswordTitle => I18NHelper.Localize("Notification.EnterPasswordTitle");
        public static string ReasonTitle => I18NHelper.Localize("Notification.ReasonTitle");
        public static string OtpTitle => I18NHelper.Localize("Notification.OtpTitle");
        public static string ReauthenticateTitle => I18NHelper.Localize("Notification.ReauthenticateTitle");
    }
}
