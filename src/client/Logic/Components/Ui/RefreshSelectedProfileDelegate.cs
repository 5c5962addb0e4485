/*
 * Callback that returns a bool. With several handlers attached, only the last return value reaches
 * the caller.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate bool RefreshSelectedProfileDelegate();
}
