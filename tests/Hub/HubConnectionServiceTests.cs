using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Hub;
using WindroseServerManager.Rcon;

namespace WindroseServerManager.Hub.Tests;

public class HubConnectionServiceTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Connects_SaysHello_ForwardsEvents_AnswersPingsAndCommands()
    {
        await using var hub = await TestHub.StartAsync();
        var bus = new TestBus();
        var rcon = new TestRcon(cmd => cmd == "showplayers" ? "Name,AccountId\nAnna,A1" : throw new InvalidOperationException("RCON is offline"));
        using var service = NewService(hub, enabled: true, bus, rcon);
        await service.StartAsync(default);

        var hello = await hub.NextAsync("hello");
        Assert.Equal("test-agent", hello.GetProperty("agentName").GetString());
        Assert.Equal(HubProtocol.Version, hello.GetProperty("protocolVersion").GetInt32());
        Assert.NotEqual("", hello.GetProperty("os").GetString());
        Assert.Equal("Bearer secret", hub.LastAuthorization);
        Assert.False(service.IsConnected);
        await hub.SendAsync(new { type = "hello-ack" });
        await Until(() => service.IsConnected);
        Assert.NotNull(service.ConnectedAt);

        bus.Publish(new PlayerJoined(DateTimeOffset.UtcNow, "A1", "host-1", "Anna"));
        var evt = await hub.NextAsync("event");
        Assert.Equal("PlayerJoined", evt.GetProperty("eventType").GetString());
        Assert.Equal("A1", evt.GetProperty("payload").GetProperty("accountId").GetString());
        await Until(() => service.EventsSent == 1 && service.LastEventSentAt is not null);

        await hub.SendAsync(new { type = "ping" });
        await hub.NextAsync("pong");

        await hub.SendAsync(new { type = "command", id = "c1", command = "showplayers" });
        var ok = await hub.NextAsync("command-result");
        Assert.Equal("c1", ok.GetProperty("id").GetString());
        Assert.Equal("Name,AccountId\nAnna,A1", ok.GetProperty("output").GetString());

        await hub.SendAsync(new { type = "command", id = "c2", command = "kick A1" });
        var failed = await hub.NextAsync("command-result");
        Assert.Equal("c2", failed.GetProperty("id").GetString());
        Assert.Equal("RCON is offline", failed.GetProperty("error").GetString());
        Assert.Equal(2, service.CommandsReceived);
        Assert.Equal(new[] { "showplayers", "kick A1" }, rcon.Commands);
        await service.StopAsync(default);
    }

    [Fact]
    public async Task RefusedAndDroppedConnections_AreRetried()
    {
        await using var hub = await TestHub.StartAsync(refuse: 1);
        using var service = NewService(hub, enabled: true, new TestBus(), new TestRcon(_ => ""));
        await service.StartAsync(default);

        await Until(() => service.LastError is not null);
        Assert.False(service.IsConnected);
        await hub.NextAsync("hello");
        Assert.Equal(2, hub.Attempts);
        await hub.SendAsync(new { type = "hello-ack" });
        await Until(() => service.IsConnected);
        Assert.Null(service.LastError);

        hub.Drop();
        await Until(() => !service.IsConnected && service.LastError is not null);
        await hub.NextAsync("hello");
        Assert.Equal(3, hub.Attempts);
        await service.StopAsync(default);
    }

    [Fact]
    public async Task Disabled_NeverConnects()
    {
        await using var hub = await TestHub.StartAsync();
        var bus = new TestBus();
        using var service = NewService(hub, enabled: false, bus, new TestRcon(_ => ""));
        await service.StartAsync(default);
        bus.Publish(new ServerStopped(DateTimeOffset.UtcNow, 0));
        await Task.Delay(1500);
        Assert.Equal(0, hub.Attempts);
        Assert.False(service.IsConnected);
        Assert.Equal(0, service.EventsSent);
        await service.StopAsync(default);
    }

    private static HubConnectionService NewService(TestHub hub, bool enabled, IEventBus bus, IRconClient rcon)
    {
        var settings = new AppSettings();
        settings.Hub = new HubSettings
        {
            Enabled = enabled,
            Url = hub.Url,
            AgentToken = "secret",
            AgentName = "test-agent",
            InitialReconnectBackoffSeconds = 1,
            MaxReconnectBackoffSeconds = 1,
        };
        return new HubConnectionService(new FixedOptions(settings), bus, rcon, NullLogger<HubConnectionService>.Instance);
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(20);
        }
    }

    private sealed class FixedOptions(AppSettings value) : IOptionsMonitor<AppSettings>
    {
        public AppSettings CurrentValue => value;
        public AppSettings Get(string? name) => value;
        public IDisposable? OnChange(Action<AppSettings, string?> listener) => null;
    }

    private sealed class TestBus : IEventBus
    {
        private readonly List<Action<ServerEvent>> _handlers = new();
        public void Publish(ServerEvent evt) => _handlers.ForEach(h => h(evt));
        public IDisposable Subscribe(Action<ServerEvent> handler)
        {
            _handlers.Add(handler);
            return new CancellationTokenSource();
        }
        public IReadOnlyList<ServerEvent> RecentEvents() => Array.Empty<ServerEvent>();
    }

    private sealed class TestRcon(Func<string, string> answer) : IRconClient
    {
        public List<string> Commands { get; } = new();
        public Task<string> ExecuteAsync(string command, CancellationToken ct = default)
        {
            Commands.Add(command);
            return Task.FromResult(answer(command));
        }
    }

    /// <summary>A WebSocket listener on 127.0.0.1 that refuses the first attempts, then records frames.</summary>
    private sealed class TestHub : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly Channel<JsonElement> _received = Channel.CreateUnbounded<JsonElement>();
        private WebSocket? _socket;
        private int _attempts;

        private TestHub(WebApplication app) => _app = app;

        public string Url { get; private set; } = "";
        public int Attempts => _attempts;
        public string? LastAuthorization { get; private set; }

        public static async Task<TestHub> StartAsync(int refuse = 0)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var hub = new TestHub(builder.Build());
            hub._app.UseWebSockets();
            hub._app.Map("/agent", ctx => hub.AcceptAsync(ctx, refuse));
            await hub._app.StartAsync();
            hub.Url = hub._app.Urls.Single().Replace("http://", "ws://") + "/agent";
            return hub;
        }

        private async Task AcceptAsync(HttpContext ctx, int refuse)
        {
            if (Interlocked.Increment(ref _attempts) <= refuse)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            LastAuthorization = ctx.Request.Headers.Authorization;
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            _socket = ws;
            var buffer = new byte[16384];
            try
            {
                while (true)
                {
                    var result = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    _received.Writer.TryWrite(JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone());
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
        }

        public async Task<JsonElement> NextAsync(string type)
        {
            using var cts = new CancellationTokenSource(Wait);
            var frame = await _received.Reader.ReadAsync(cts.Token);
            Assert.Equal(type, frame.GetProperty("type").GetString());
            return frame;
        }

        public Task SendAsync(object frame) =>
            _socket!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, default);

        public void Drop() => _socket!.Abort();

        public async ValueTask DisposeAsync()
        {
            _socket?.Abort();
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
