/*
 * Mutable value type with two public bool fields, both false in a default instance.
 */
namespace Shared.Client.Tokens
{
    public struct SmartCardProperties
    {
        public bool PinRequired;

        public bool HardwarePin;
    }
}
