/*
 * Callback carrying stored settings as a single string blob.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void SendStoredSettingsDelegate(string blob);
}
