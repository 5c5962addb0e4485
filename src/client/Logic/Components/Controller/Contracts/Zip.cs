/*
 * Values for the Zip setting: None is 0 and DEF is 1.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public enum Zip
    {
        None,
        DEF
    }
}
