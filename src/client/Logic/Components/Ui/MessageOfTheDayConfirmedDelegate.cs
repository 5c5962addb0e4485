/*
 * Callback with two strings, collective and message, for a message-of-the-day confirmation.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void MessageOfTheDayConfirmedDelegate(string collective, string message);
}
