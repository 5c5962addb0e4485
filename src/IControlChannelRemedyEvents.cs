/*
 * Lists the callbacks for gateway config relays, remedy prompts (display message, OTP, reason,
 * password), token revocation and renewal, session removal, app updates and log requests. The
 * prompt handlers are asynchronous, and the rest return synchronously.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

    Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);

    Task HandleOtpAsync(RemedyOtp otp);

    Task HandleReasonAsync(RemedyReason reason);

    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleSessionRemoved(SessionRemoved reason);

    void HandleAppUpdate(AppsContract appsContract);

    void HandleSendLogs(string id, string hostname);
}
