using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.FIDO2;
using Shared.FIDO2.Data;
using Xunit;

namespace Security.Tests.Login;

/// <summary>The FIDO2 onboarding/remedy loop over a fake security key.</summary>
public class Fido2HandlerTests
{
    private sealed class Key(Func<string, Fido2ErrorCode> answer) : IFido2Communication
    {
        public bool IsNull() => false;
        public Task<Fido2Result> RegisterAsync(string challenge, CancellationToken token) => AuthenticateAsync(challenge, token);

        public Task<Fido2Result> AuthenticateAsync(string challenge, CancellationToken token)
        {
            var code = answer(challenge);
            return Task.FromResult(new Fido2Result { Result = code == Fido2ErrorCode.NoError ? "{\"signature\":\"s\"}" : null, ErrorCode = new Fido2Error { error_code = code } });
        }
    }

    [Fact]
    public async Task KeyAsksForThePinAndSignsWithIt()
    {
        var calls = 0; // The first time, the key is not there yet: asked again without error.
        var handler = new Fido2Handler(new Key(challenge => calls++ == 0 ? Fido2ErrorCode.FidoErrRx
            : !challenge.Contains("\"pin\"") ? Fido2ErrorCode.FidoErrPinRequired
            : challenge.Contains("\"pin\":\"1234\"") ? Fido2ErrorCode.NoError : Fido2ErrorCode.FidoErrPinInvalid));

        await RunUntil(handler, () => handler.Status == Fido2Status.PinRequired);
        handler.Pin = "1234";
        await RunUntil(handler, () => handler.Status == Fido2Status.Success, start: false);

        Assert.Equal("{\"signature\":\"s\"}", handler.Result);
        Assert.Null(handler.Error.Item1);
    }

    [Theory]
    [InlineData(Fido2ErrorCode.FidoErrPinInvalid, "FIDO2InvalidPinError")]
    [InlineData(Fido2ErrorCode.FidoErrPinAuthBlocked, "FIDO2PinBlocked")]
    [InlineData(Fido2ErrorCode.FidoErrInvalidCredential, "FIDO2IncorrectKeyError")]
    [InlineData(Fido2ErrorCode.UserCancelled, "FIDO2UserCancelled")]
    [InlineData(Fido2ErrorCode.FidoErrInvalidParameter, "InternalError")]
    public async Task KeyErrorsBecomeTheirMessages(Fido2ErrorCode code, string message)
    {
        var handler = new Fido2Handler(new Key(_ => code));

        await RunUntil(handler, () => handler.Error.Item1 != null);

        Assert.Equal(Security.Tests.Controller.ControllerLoginTests.Message(message), handler.Error.Item1);
        handler.Cleanup();
    }

    // A key whose communication fails (an exception, not an error code) ends in the internal error, not as a success.
    [Fact]
    public async Task KeyFailureEndsInTheInternalError()
    {
        var handler = new Fido2Handler(new Key(_ => throw new IOException("the key is gone")));

        await RunUntil(handler, () => handler.Status == Fido2Status.Error);

        Assert.Equal(Security.Tests.Controller.ControllerLoginTests.Message("InternalError"), handler.Error.Item1);
    }

    private static async Task RunUntil(Fido2Handler handler, Func<bool> done, bool start = true)
    {
        var reached = new TaskCompletionSource();
        handler.OnStateChange += () => { if (done()) reached.TrySetResult(); };
        if (start) handler.Initiate(new FIDO2Otp("{\"challenge\":\"c\"}", false));
        if (!done()) await reached.Task.WaitAsync(TimeSpan.FromSeconds(3));
    }
}
