using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Xunit;

namespace Security.Tests.Controller;

/// <summary>Profile creation and credentials login through the client's REST stack against a fake controller.</summary>
public class ControllerLoginTests : IDisposable
{
    private static readonly X509Certificate2 Ca = CreateCa();
    private readonly ISecureStorage _storage = Fake.Of<ISecureStorage>();
    private readonly TokenProvider _tokens = new();
    private readonly ControllerLoginApi _login;
    private readonly LoginData _loginData;
    private readonly FakeController _controller;

    public ControllerLoginTests() : this("POST /authentication", 0, "") { }

    // Unless told to fail, the controller wants an OTP from a device without on-boarding cookie.
    private ControllerLoginTests(string failingRequest, int status, string body) : this((request, requestBody) =>
        request != failingRequest ? Answer(request, requestBody)
        : status != 0 ? (status, body)
        : requestBody.Contains("\"onBoardingCookie\":\"cookie-1\"") ? Answer(request, requestBody)
        : (412, "{\"otpRequired\":true,\"otpMessage\":\"Enter the code\",\"username\":\"alice\"}"))
    {
    }

    private ControllerLoginTests(Func<string, string, (int, string)> answer)
    {
        _controller = new FakeController(answer);
        var certificates = new Shared.Client.Logic.Provider.CertificateProvider(_storage, _tokens);
        var api = new ControllerApi(_storage, Fake.Of<ISystemInformationProvider>(), certificates, _tokens, null!,
            Fake.Of<IDeviceClaimsHandler>(), new OverrideSrcIpProvider(), 5);
        _login = new ControllerLoginApi(api, certificates, _storage, _tokens, false);
        _login.InitializeController(_controller.Url, Convert.ToBase64String(Ca.RawData).GetSha256ThumbprintLower(),
            "local", null, out var provider, out _, out _);
        ((CredentialProvider)provider).Credentials = new Credentials("alice", "secret");
        _loginData = new LoginData { ControllerUrl = _controller.Url, IdentityProvider = provider };
    }

    public void Dispose()
    {
        _login.Dispose();
        _controller.Dispose();
    }

    [Theory]
    [InlineData("POST /authentication", 401, "{\"message\":\"wrong password\"}", "CredentialsFailed")]
    [InlineData("POST /authentication", 412, "{\"otpRequired\":false,\"message\":\"no MFA set up\"}", "OnBoardingFailedError")]
    [InlineData("POST /authentication", 412, "{\"otpRequired\":true,\"otpMessage\":\"Enter the code\"}", nameof(OnBoardingOtpException))]
    [InlineData("POST /authentication", 303, "", nameof(Shared.Http.Exceptions.HttpSeeOtherException))]
    [InlineData("POST /authentication", 406, "{\"message\":\"v1\"}", "ApiIncompatibleError")]
    [InlineData("POST /authorization", 402, "{\"message\":\"license\"}", "LicenseError")]
    [InlineData("POST /authorization", 200, "{\"entitlementTokens\":[]}", "NoEntitlementToken")]
    public async Task ControllerErrorsReachTheLoginAsTheHandlersExpect(string request, int status, string body, string expected)
    {
        using var test = new ControllerLoginTests(request, status, body);
        var provider = (CredentialProvider)test._loginData.IdentityProvider;

        var error = await Record.ExceptionAsync(() => test._login.LoginAsync(test._loginData, new AuthenticationDisplayMessages()));

        var message = Message(expected);
        Assert.Equal(message ?? expected, message == null ? error?.GetType().Name : error?.Message);
        Assert.Equal(status == 401, provider.Credentials == null);
        if (error is OnBoardingOtpException otp) Assert.Equal("Enter the code", otp.OtpMessage);
    }

    [Fact]
    public async Task OnBoardingWithOtpStoresTheCookieAndTheVpnCertificateForTheNextLogin()
    {
        await Assert.ThrowsAsync<OnBoardingOtpException>(() => _login.LoginAsync(_loginData, new AuthenticationDisplayMessages()));
        _loginData.OnBoardingOtpSeed = _login.InitializeOnBoardingOtpSeed();
        var wrongCode = await Assert.ThrowsAsync<ErrorMessageException>(() => _login.LoginWithOnBoardingOtpAsync(_loginData, "000000", () => false));
        Assert.Equal(Message("InvalidOtp"), wrongCode.Message);

        await _login.LoginWithOnBoardingOtpAsync(_loginData, "123456", () => false);

        Assert.Equal("CN=alice,OU=local", _tokens.ClaimsToken.Info.DistinguishedName);
        Assert.Equal("HQ", Assert.Single(_tokens.AuthorizationData.Tokens).SiteInfo.Name);
        var stored = ((Fake)_storage).Stored;
        using var vpnCertificate = X509CertificateLoader.LoadPkcs12(
            Convert.FromBase64String((string)stored[$"ClientCertificate:127.0.0.1/CN=alice,OU=local"]!), null);
        Assert.True(vpnCertificate.HasPrivateKey);
        Assert.Equal(Ca.Subject, vpnCertificate.Issuer);

        // The cookie the OTP login stored is found again: the controller answers 412 without it.
        ((CredentialProvider)_loginData.IdentityProvider).Credentials = new Credentials("alice", "secret");
        await _login.LoginAsync(_loginData, new AuthenticationDisplayMessages());
    }

    [Fact]
    public async Task CancellingAPendingPushReturnsToTheLoginAtOnce()
    {
        using var pushed = new ManualResetEventSlim();
        using var test = new ControllerLoginTests((request, body) => request switch
        {
            "POST /authentication" => (412, "{\"otpRequired\":true}"),
            "POST /authentication/otp/initialize" => (200, "{\"type\":\"Push\",\"timeout\":30}"),
            "POST /authentication/otp" => Slowly(pushed, Answer(request, body)),
            _ => Answer(request, body)
        });
        await Assert.ThrowsAsync<OnBoardingOtpException>(() => test._login.LoginAsync(test._loginData, new AuthenticationDisplayMessages()));
        test._loginData.OnBoardingOtpSeed = test._login.InitializeOnBoardingOtpSeed();
        var actions = Fake.Of<IActionCenter>();
        var login = new OnboardingOtpPushLoginHandler(actions, null!, test._login, test._loginData).StartAsync();
        Assert.True(pushed.Wait(TimeSpan.FromSeconds(5)));

        var action = (OnBoardingOtpAction)((Fake)actions).Calls.Last(call => call.Name == "RequestNewInput").Args[0]!;
        await Task.Run(action.Cancel).WaitAsync(TimeSpan.FromSeconds(3));

        Assert.Equal(LoginState.Login, (await login).LoginState);
        Assert.False(test._login.IsControllerInitialized());
    }

    /// <summary>The answer once the client waited 10 s for it, as a push that the user does not confirm.</summary>
    private static (int, string) Slowly(ManualResetEventSlim asked, (int, string) answer)
    {
        asked.Set();
        Thread.Sleep(10000);
        return answer;
    }

    private static (int, string) Answer(string request, string body)
    {
        var claims = Jwt.Create("{\"jti\":\"c1\",\"exp\":4000000000,\"username\":\"alice\",\"distinguishedName\":\"CN=alice,OU=local\"}", true);
        return request switch
        {
            "GET /certificate/ca" => (200, Json(new { certificate = Convert.ToBase64String(Ca.RawData) })),
            "GET /identity-providers/names" => (200, "{\"data\":[{\"name\":\"Local\",\"type\":\"Credentials\"}]}"),
            "POST /authentication/otp/initialize" => (200, "{\"type\":\"Secret\",\"secret\":\"JBSWY3DP\"}"),
            "POST /authentication/otp" when !body.Contains("\"otp\":\"123456\"") => (401, "{\"message\":\"wrong\"}"),
            "POST /authentication" or "POST /authentication/otp" => (200, Json(new { claimsToken = claims, onBoardingCookie = "cookie-1" })),
            "POST /authorization" => (200, Json(new { entitlementTokens = new[] { Jwt.Create("{\"jti\":\"e1\",\"exp\":4000000000,\"site\":{\"id\":\"s\",\"name\":\"HQ\"}}") } })),
            "POST /certificate/sign" => (200, Json(new { certificate = Sign(JsonDocument.Parse(body).RootElement.GetProperty("publicKey").GetString()!) })),
            _ => (404, "{}")
        };
    }

    /// <summary>The English text of an (internal) DisplayMessages entry; null when there is none of that name.</summary>
    internal static string? Message(string name) =>
        (string?)typeof(DisplayMessages).GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);

    private static string Json(object value) => JsonSerializer.Serialize(value);

    private static string Sign(string publicKeyPem)
    {
        using var key = RSA.Create();
        key.ImportFromPem(publicKeyPem);
        using var certificate = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .Create(Ca, DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now.AddDays(1), [1, 2, 3]);
        return certificate.ExportCertificatePem();
    }

    private static X509Certificate2 CreateCa()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(2));
    }
}
