using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Shared.Communication.Rpc.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl;
using Shared.Websocket;
using Shared.Websocket.Server;
using Xunit;

namespace Security.Tests.Infra;

public class WebsocketTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>The UI side (contrib client) connects to the service side as TcpServiceListener runs it.</summary>
    private static async Task<(WebsocketServerConnection Service, bool Accepted, WebsocketClientConnection Ui, Exception? UiError)>
        Handshake(string path, string? token)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var uri = new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}");
        var socket = new SocketCommunication(uri, 2, "ui");
        socket.Connect();
        var service = new WebsocketServerConnection(new SocketCommunication(listener.AcceptSocket(), "service"), "service");
        var ui = new WebsocketClientConnection(socket, "ui");
        var accepted = Task.Run(() => service.Start(token));
        var uiError = await Record.ExceptionAsync(() => Task.Run(() => ui.ConnectWebsocket(uri)).WaitAsync(Wait));
        return (service, await accepted.WaitAsync(Wait), ui, uiError);
    }

    [Fact]
    public async Task TextTravelsBothWaysAndARpcMessageSplitByTheServiceIsWholeAgain()
    {
        var (service, accepted, ui, uiError) = await Handshake("/", null);
        Assert.True(accepted);
        Assert.Null(uiError);

        ui.SendMessage("{\"hello\":1}");
        Assert.Equal("{\"hello\":1}", await Task.Run(service.ReadMessage).WaitAsync(Wait));
        ui.SendMessage("");
        Assert.Equal("", await Task.Run(service.ReadMessage).WaitAsync(Wait));
        await ui.SendMessageAsync("");
        Assert.Equal("", await Task.Run(service.ReadMessage).WaitAsync(Wait));

        // the service writes JSON-RPC through the stream pipe, which cuts large messages into several text messages
        using var rpc = JsonRpcFactory.CreateJsonRpc(service, "Empower");
        rpc.StartListening();
        var big = new string('x', 10000);
        await rpc.NotifyAsync("ping", big).WaitAsync(Wait);
        var text = "";
        while (!text.EndsWith('\n'))
        {
            text += await Task.Run(ui.ReadMessage).WaitAsync(Wait);
        }

        Assert.Equal(big, JsonDocument.Parse(text).RootElement.GetProperty("params")[0].GetString());
        ui.Dispose();
    }

    [Theory]
    [InlineData("/?token=t0k", true)]
    [InlineData("/", false)]
    [InlineData("/?token=wrong", false)]
    public async Task HandshakeChecksTheAuthToken(string path, bool accepted)
    {
        var (service, serviceAccepted, ui, uiError) = await Handshake(path, "t0k");
        Assert.Equal(accepted, serviceAccepted);
        if (accepted)
        {
            Assert.Null(uiError);
        }
        else
        {
            Assert.IsType<HttpUnauthorizedException>(uiError);
        }

        service.Dispose();
        ui.Dispose();
    }
}
