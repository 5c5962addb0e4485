/*
 * Platform hooks: OTP app and scanner intents, sending a log zip, wiping data, and ping and HTTP
 * GET calls with timeouts, where the GET also takes a verify flag.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface INativeUIBinding
    {
        void UICommunicationOpen();

        bool HasOtpApp();

        bool CanLaunchOtpIntent(string intent);

        void LaunchOtpIntent(string intent);

        void LaunchScannerIntent();

        void SendLog(string tempZipPath);

        void WipeData();

        bool Ping(string host, int timeout);

        string HttpRequestGet(string url, int timeout, bool verify);
    }
}
