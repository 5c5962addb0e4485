using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Xunit;

namespace Security.Tests.Infra;

public class RestFetcherTests
{
    public class Reply
    {
        public string? Name { get; set; }
    }

    /// <summary>
    /// A controller of one canned reply per connection: reads the request, then sends the pieces
    /// (a little apart, so that they arrive as separate reads) or, for null, closes without a reply.
    /// </summary>
    private static RestFetcher FetcherOf(params string[]?[] replies)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            foreach (var pieces in replies)
            {
                using var socket = await listener.AcceptSocketAsync();
                await socket.ReceiveAsync(new byte[16384], SocketFlags.None);
                foreach (var piece in pieces ?? [])
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(piece), SocketFlags.None);
                    await Task.Delay(20);
                }
            }

            listener.Stop();
        });
        var url = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        return new MultiFetcherEndpoint(2).GetFetcher(new ControllerUrl(url, null), null!, null!);
    }

    [Fact]
    public void ChunkedReplyArrivingInPiecesIsJoined()
    {
        using var fetcher = FetcherOf([
            "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n7\r\n{\"na",
            "me\"\r\n7\r",
            "\n:\"abc\"}\r\n0\r\n\r\n"
        ]);

        Assert.Equal("abc", fetcher.Fetch<Reply, object?>("get:/status", null, null).Name);
    }

    [Theory]
    [InlineData("HTTP/1.1 204 No Content\r\n\r\n", null)] // the status line alone
    [InlineData("HTTP/1.0 200 OK\r\nContent-Length: 14\r\n\r\n{\"name\":\"abc\"}", "abc")]
    [InlineData("HTTP/1.1 200 OK\r\nX-Site: Zürich\r\nContent-Length: 14\r\n\r\n{\"name\":\"abc\"}", "abc")]
    public void ReplyIsRead(string reply, string? name)
    {
        using var fetcher = FetcherOf([reply]);

        Assert.Equal(name, fetcher.Fetch<Reply, object?>("get:/status", null, null)?.Name);
    }

    [Theory]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    [InlineData(418, typeof(HttpResponseException))]
    public void ErrorStatusBecomesTypedExceptionWithTheBody(int code, Type expected)
    {
        const string body = "{\"errorCode\":\"E42\",\"message\":\"no\"}";
        using var fetcher = FetcherOf([
            $"HTTP/1.1 {code} Refused\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\n\r\n{body}"
        ]);

        var error = Assert.Throws(expected, () => fetcher.Fetch<Reply, object>("post:/authorization", new { a = 1 }, null));
        Assert.Equal(body, ((HttpException)error).Body);
    }

    [Fact]
    public void LostConnectionIsReconnectedAndTheRequestSentAgain()
    {
        using var fetcher = FetcherOf(null, ["HTTP/1.1 200 OK\r\nContent-Length: 14\r\n\r\n{\"name\":\"abc\"}"]);

        Assert.Equal("abc", fetcher.Fetch<Reply, object?>("get:/status", null, null).Name);
    }

    [Fact]
    public async Task ControllerThatAcceptsAndNeverAnswersFailsWithinTheTimeout()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = listener.AcceptSocketAsync();
        var url = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        using var fetcher = new MultiFetcherEndpoint(1).GetFetcher(new ControllerUrl(url, null), null!, null!);

        var call = Task.Run(() => fetcher.Fetch<Reply, object?>("get:/status", null, null));

        await Assert.ThrowsAsync<IOException>(() => call.WaitAsync(TimeSpan.FromSeconds(10)));
        (await accepted).Dispose();
        listener.Stop();
    }
}
