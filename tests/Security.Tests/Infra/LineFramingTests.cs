using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Base.Stream;
using Shared.Communication.Rpc.Factory;
using Shared.Ssl;
using Xunit;

namespace Security.Tests.Infra;

public class LineFramingTests
{
    // A character split between two reads comes out whole too.
    [Fact]
    public async Task MessagesSplitAndJoinedOverTcpComeOutOnePerLine()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var sender = new SocketCommunication(client, 5, "sender");
        using var reader = new TextLineStreamToMessageCommunication(new SocketCommunication(listener.AcceptSocket(), 5, "reader"));

        sender.Send(Encoding.UTF8.GetBytes("{\"a\":1}\n{\"b\""));
        Assert.Equal("{\"a\":1}", reader.ReadMessage());
        sender.Send(Encoding.UTF8.GetBytes(":2}\n"));
        Assert.Equal("{\"b\":2}", reader.ReadMessage());

        var line = Encoding.UTF8.GetBytes("{\"site\":\"Zürich\"}\n");

        foreach (var read in new Func<Task<string>>[] { () => Task.Run(reader.ReadMessage), reader.ReadMessageAsync })
        {
            var message = read();
            sender.Send(line[..11]);
            await Task.Delay(200);
            sender.Send(line[11..]);
            Assert.Equal("{\"site\":\"Zürich\"}", await message.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        // a stream read that ends inside the character leaves the rest whole for the next one
        sender.Send(line);
        using var stream = new CommunicationTextLineStream(reader);
        var buffer = new byte[64];
        var first = stream.Read(buffer, 0, 11);
        var all = first + stream.Read(buffer, first, buffer.Length - first);
        Assert.Equal("{\"site\":\"Zürich\"}\n", Encoding.UTF8.GetString(buffer, 0, all));
    }

    [Fact]
    public void ConnectGivesUpAtItsTimeout()
    {
        // a listener whose queue is full answers no new connection until it accepts one
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(0);
        var port = ((IPEndPoint)listener.LocalEndPoint!).Port;
        var waiting = Enumerable.Range(0, 3).Select(_ => new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)).ToList();
        waiting.ForEach(socket => socket.BeginConnect(IPAddress.Loopback, port, null, null));
        _ = Task.Delay(4000).ContinueWith(_ => waiting.ForEach(_ => listener.Accept()));

        var watch = Stopwatch.StartNew();
        using var communication = new SocketCommunication(new Uri($"http://127.0.0.1:{port}/"), 1, "late");
        Assert.Throws<IOException>(() => communication.Connect());
        Assert.True(watch.ElapsedMilliseconds < 3000);
    }

    public class Calculator
    {
        public int Add(int a, int b) => a + b;

        public async Task<int> AddLaterAsync(int a, int b, CancellationToken cancellationToken)
        {
            await Task.Delay(10, cancellationToken);
            return a + b;
        }
    }

    [Fact]
    public async Task JsonRpcRequestAndResultTravelAsLinesOverTcp()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var service = JsonRpcFactory.CreateJsonRpc(
            new TextLineStreamToMessageCommunication(new SocketCommunication(listener.AcceptSocket(), 5, "service")), "service", new Calculator());
        using var caller = JsonRpcFactory.CreateJsonRpc(
            new TextLineStreamToMessageCommunication(new SocketCommunication(client, 5, "caller")), "caller");
        service.StartListening();
        caller.StartListening();

        Assert.Equal(5, await caller.InvokeAsync<int>("Add", 2, 3).WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(5, await caller.InvokeAsync<int>("AddLaterAsync", 2, 3).WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
