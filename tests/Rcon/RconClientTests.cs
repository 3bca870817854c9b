using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Rcon;

namespace WindroseServerManager.Rcon.Tests;

public class RconClientTests
{
    [Fact]
    public async Task Command_is_answered_after_login()
    {
        using var server = new FakeRconServer("secret", cmd => "echo " + cmd);
        var (client, events, _) = Create(server.Port, "secret");

        Assert.Equal("echo info", await client.ExecuteAsync("info"));
        Assert.Equal("echo showplayers", await client.ExecuteAsync("showplayers"));

        // Both commands share one connection, so the client keeps it open after login.
        Assert.Equal(1, server.Connections);
        Assert.IsType<RconConnected>(Assert.Single(events));
    }

    [Fact]
    public async Task Refused_login_publishes_RconAuthFailed_and_throws()
    {
        using var server = new FakeRconServer("secret", cmd => "never");
        var (client, events, _) = Create(server.Port, "wrong");

        // The fake server answers a wrong password with id -1, which the client must report as a
        // refused login.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => client.ExecuteAsync("info"));

        Assert.Contains("refused", ex.Message);
        Assert.Contains(events, e => e is RconAuthFailed a && a.Endpoint == $"127.0.0.1:{server.Port}");
        Assert.Contains(events, e => e is RconCommandFailed { Command: "info" });
        Assert.DoesNotContain(events, e => e is RconConnected);
    }

    [Fact]
    public async Task Lost_connection_waits_for_backoff_then_reconnects()
    {
        using var server = new FakeRconServer("secret", cmd => cmd == "drop" ? null : "ok");
        var (client, events, settings) = Create(server.Port, "secret");
        settings.Rcon.ReconnectBackoffSeconds = 1;
        await client.ExecuteAsync("info");

        // The fake server closes the socket instead of answering "drop", so the pending call fails
        // with an IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => client.ExecuteAsync("drop"));
        Assert.Contains(events, e => e is RconConnectionLost);
        // Inside the backoff a call fails without connecting again.
        await Assert.ThrowsAnyAsync<IOException>(() => client.ExecuteAsync("info"));
        Assert.Equal(1, server.Connections);
        // 1100 ms outlasts the one-second backoff with a small margin.
        await Task.Delay(1100);

        Assert.Equal("ok", await client.ExecuteAsync("info"));
        Assert.Equal(2, server.Connections);
        Assert.Single(events, e => e is RconConnected);
        // DownFor is measured from the loss, so it covers at least the backoff.
        Assert.Single(events, e => e is RconReconnected r && r.DownFor >= TimeSpan.FromSeconds(1));
        // Both the dropped command and the one refused inside the backoff count as failures.
        Assert.Equal(2, events.Count(e => e is RconCommandFailed));
    }

    [Fact]
    public async Task Unanswered_command_times_out()
    {
        using var server = new FakeRconServer("secret", cmd => FakeRconServer.Silence);
        var (client, events, settings) = Create(server.Port, "secret");
        settings.Rcon.CommandTimeoutSeconds = 1;

        await Assert.ThrowsAsync<TimeoutException>(() => client.ExecuteAsync("info"));

        // A timed-out command also drops the connection.
        Assert.Contains(events, e => e is RconConnectionLost);
    }

    private static (RconClient Client, List<ServerEvent> Events, AppSettings Settings) Create(int port, string password)
    {
        var settings = new AppSettings { Rcon = { Port = port, Password = password } };
        var bus = new ListBus();
        return (new RconClient(bus, new Monitor(settings), NullLogger<RconClient>.Instance), bus.Events, settings);
    }

    /// <summary>
    /// Hands out the same settings instance every time, so changes a test makes after Create reach
    /// the client; no change callbacks are ever raised.
    /// </summary>
    private sealed class Monitor(AppSettings value) : IOptionsMonitor<AppSettings>
    {
        public AppSettings CurrentValue => value;
        public AppSettings Get(string? name) => value;
        public IDisposable? OnChange(Action<AppSettings, string?> listener) => null;
    }

    private sealed class ListBus : IEventBus
    {
        public List<ServerEvent> Events { get; } = new();
        /// <summary>
        /// Publish locks because the client may publish from a thread other than the test's.
        /// </summary>
        public void Publish(ServerEvent evt) { lock (Events) Events.Add(evt); }
        public IDisposable Subscribe(Action<ServerEvent> handler) => throw new NotSupportedException();
        public IReadOnlyList<ServerEvent> RecentEvents() => Events;
    }

    /// <summary>Source RCON listener on 127.0.0.1; a null answer closes the connection.</summary>
    private sealed class FakeRconServer : IDisposable
    {
        /// <summary>
        /// The leading NUL keeps this marker apart from any ordinary reply text.
        /// </summary>
        public const string Silence = "\0silence";
        /// <summary>
        /// Port 0 lets the OS pick a free port; Port reads back the one it chose.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private int _connections;

        public FakeRconServer(string password, Func<string, string?> answer)
        {
            _listener.Start();
            _ = AcceptAsync(password, answer);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int Connections => Volatile.Read(ref _connections);

        private async Task AcceptAsync(string password, Func<string, string?> answer)
        {
            while (true)
            {
                TcpClient client;
                // Stop in Dispose makes the pending accept throw, which ends this loop.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                Interlocked.Increment(ref _connections);
                _ = ServeAsync(client, password, answer);
            }
        }

        private static async Task ServeAsync(TcpClient client, string password, Func<string, string?> answer)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    // The first packet is the login. The auth response (type 2) echoes the request
                    // id on a match and -1 otherwise.
                    var (id, _, body) = await ReadAsync(stream);
                    await WriteAsync(stream, body == password ? id : -1, 2, "");
                    while (true)
                    {
                        (id, _, body) = await ReadAsync(stream);
                        string? reply = answer(body);
                        if (reply is null) return;
                        // With Silence no packet is written, so the client waits until its command
                        // timeout.
                        if (reply != Silence) await WriteAsync(stream, id, 0, reply);
                    }
                }
                catch { }
            }
        }

        private static async Task<(int, int, string)> ReadAsync(Stream s)
        {
            var head = new byte[4];
            await s.ReadExactlyAsync(head);
            // Source RCON packets start with a little-endian size that counts the bytes after it:
            // id, type, body and two NUL terminators.
            var rest = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
            await s.ReadExactlyAsync(rest);
            // The body length is size minus 10: 4 bytes of id, 4 of type, 2 terminators.
            return (BinaryPrimitives.ReadInt32LittleEndian(rest), BinaryPrimitives.ReadInt32LittleEndian(rest.AsSpan(4)),
                Encoding.ASCII.GetString(rest, 8, rest.Length - 10));
        }

        private static async Task WriteAsync(Stream s, int id, int type, string body)
        {
            // 14 bytes = size, id and type fields plus two NULs, which stay zero from the array's
            // initialisation. For body "ok" the packet is 16 bytes and the size field holds 12.
            // ASCII writes one byte per char.
            var packet = new byte[14 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(packet, 10 + body.Length);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), id);
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), type);
            Encoding.ASCII.GetBytes(body, packet.AsSpan(12));
            await s.WriteAsync(packet);
        }

        public void Dispose() => _listener.Stop();
    }
}
