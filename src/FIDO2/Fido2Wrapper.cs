using System.Runtime.InteropServices;
using Shared.FIDO2.Data;

namespace Shared.FIDO2
{
    public static class Fido2Wrapper
    {
        private const string DLLNAME = "shim";

        public enum Fido2ShimLogLevel : int
        {
            NoLog = -1,
            Level1 = 1,
            Level2 = 2
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogCallback(string output);

        [DllImport(DLLNAME, EntryPoint = "shim_fido2_set_log_callback")]
        public static extern void shim_fido2_set_log_callback(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            LogCallback callbackPointer, Fido2ShimLogLevel logLevel);

        /* The key's answer (JSON) to the request (the controller's challenge JSON, with "pin"), or null and the error */
        [DllImport(DLLNAME, EntryPoint = "shim_fido2_register")]
        public static extern string? shim_fido2_register(string requestJson, out Fido2Error error);

        [DllImport(DLLNAME, EntryPoint = "shim_fido2_authenticate")]
        public static extern string? shim_fido2_authenticate(string requestJson, out Fido2Error error);
    }
}
