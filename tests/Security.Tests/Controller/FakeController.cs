using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Client.Logic.Components.Controller.Types;

namespace Security.Tests.Controller;

/// <summary>Plain HTTP/1.1 on a free loopback port: one JSON answer per request from answer("METHOD /path", body).</summary>
internal sealed class FakeController : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public FakeController(Func<string, string, (int Status, string Json)> answer)
    {
        _listener.Start();
        // Own threads, not the thread pool: the client under test blocks pool threads while it waits for answers.
        Start(() =>
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                Start(() => Serve(client, answer));
            }
        });
    }

    public ControllerUrl Url => new(new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}"), null);

    public void Dispose() => _listener.Stop();

    // A failing answer drops the connection (the client sees an I/O error) instead of ending the test run.
    private static void Start(Action action) => new Thread(() => { try { action(); } catch (Exception e) when (e is not (IOException or SocketException)) { Console.Error.WriteLine(e); } catch { } }) { IsBackground = true }.Start();

    private static void Serve(TcpClient client, Func<string, string, (int, string)> answer)
    {
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        while (reader.ReadLine()?.Split(' ') is [var method, var path, ..])
        {
            var length = 0;
            for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..]);
            }

            var body = new char[length];
            reader.ReadBlock(body, 0, length);
            var (status, json) = answer($"{method} {path}", new string(body));
            var bytes = Encoding.UTF8.GetBytes(json);
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nLocation: /\r\nContent-Length: {bytes.Length}\r\n\r\n"));
            stream.Write(bytes);
        }
    }
}
