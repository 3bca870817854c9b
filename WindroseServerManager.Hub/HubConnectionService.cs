/*
 * Keeps one outbound WebSocket session to the Hub at a time and rebuilds it whenever it ends.
 * ExecuteAsync subscribes to the bus once, then loops over RunConnectionAsync; each session sends
 * a hello, starts PumpEventsAsync to drain the shared event queue, and reads frames until the
 * socket fails or closes. HandleFrame answers pings and starts RCON commands without waiting on
 * them, so the receive loop keeps reading. Every outbound message goes through SendAsync, whose
 * semaphore serializes the event pump, pongs and command results on the one socket. The status
 * properties are read by other threads while the loop updates them.
 */
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Rcon;

namespace WindroseServerManager.Hub;

/// <summary>
/// The Agent's outbound WebSocket to the management Hub: says hello on every (re)connect,
/// forwards bus events, answers pings and runs the Hub's console commands over RCON. A failed or
/// dropped connection is retried with a doubling delay.
/// </summary>
public sealed class HubConnectionService : BackgroundService, IHubConnection {
    /// <summary>
    /// Used only for event payloads: camelCase names with enums written as strings. The message
    /// envelopes themselves go through SendAsync with default options.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web) {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IOptionsMonitor<AppSettings> _options;
    private readonly IEventBus _bus;
    private readonly IRconClient _rcon;
    private readonly ILogger<HubConnectionService> _logger;
    // Bus handlers run on the publisher's thread, so events are queued here and sent by the
    // connection; while disconnected the oldest are dropped once the queue is full.
    private readonly Channel<ServerEvent> _events = Channel.CreateBounded<ServerEvent>(
        new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Held only around the socket write, so a slow send delays other senders but not
    /// serialization.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private long _eventsSent;
    private long _commandsReceived;
    /// <summary>
    /// Volatile because status readers poll it from other threads; it becomes true only on
    /// hello-ack, not on TCP connect.
    /// </summary>
    private volatile bool _isConnected;

    public HubConnectionService(
        IOptionsMonitor<AppSettings> options,
        IEventBus bus,
        IRconClient rcon,
        ILogger<HubConnectionService> logger) {
        _options = options;
        _bus = bus;
        _rcon = rcon;
        _logger = logger;
    }

    /// <summary>
    /// Read from CurrentValue on each access, so URL, token and backoff changes take effect on the
    /// next connection attempt.
    /// </summary>
    private HubSettings Settings => _options.CurrentValue.Hub;

    public bool Enabled => Settings.Enabled;
    public bool IsConnected => _isConnected;
    public string Url => Settings.Url;
    public string AgentName => string.IsNullOrWhiteSpace(Settings.AgentName) ? Environment.MachineName : Settings.AgentName;
    public DateTimeOffset? ConnectedAt { get; private set; }
    public DateTimeOffset? LastEventSentAt { get; private set; }
    public long EventsSent => Interlocked.Read(ref _eventsSent);
    public long CommandsReceived => Interlocked.Read(ref _commandsReceived);
    public string? LastError { get; private set; }

    /// <summary>
    /// Enabled is checked once at startup; turning it on later needs a host restart for this loop
    /// to run.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        if (!Settings.Enabled) {
            return;
        }
        // One subscription for the whole service lifetime, so events published between sessions
        // wait in the queue for the next connection.
        using var subscription = _bus.Subscribe(evt => _events.Writer.TryWrite(evt));
        // Clamped to at least one second so a zero or negative setting cannot make the loop spin.
        var delay = Math.Max(1, Settings.InitialReconnectBackoffSeconds);
        while (!stoppingToken.IsCancellationRequested) {
            try {
                await RunConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
                break;
            }
            catch (Exception ex) {
                LastError = ex.Message;
                _logger.LogWarning("Hub connection to {Url} failed: {Error}", Url, ex.Message);
            }
            // A session that got as far as hello-ack starts the backoff over.
            if (_isConnected) {
                delay = Math.Max(1, Settings.InitialReconnectBackoffSeconds);
            }
            _isConnected = false;
            _logger.LogInformation("Reconnecting to the Hub in {Delay} s", delay);
            try {
                await Task.Delay(TimeSpan.FromSeconds(delay), stoppingToken);
            }
            catch (OperationCanceledException) {
                break;
            }
            // Doubles up to the maximum: with an initial value of 2 and a maximum of 60 the waits
            // run 2, 4, 8, 16, 32, 60, 60. If the maximum is below the current delay, the inner
            // Max keeps the delay where it is instead of shrinking it.
            delay = Math.Min(delay * 2, Math.Max(delay, Settings.MaxReconnectBackoffSeconds));
        }
    }

    private async Task RunConnectionAsync(CancellationToken stoppingToken) {
        using var ws = new ClientWebSocket();
        // The agent token is sent as a bearer header on the upgrade request.
        ws.Options.SetRequestHeader("Authorization", $"Bearer {Settings.AgentToken}");
        await ws.ConnectAsync(new Uri(Settings.Url), stoppingToken);
        _logger.LogInformation("Connected to the Hub at {Url}", Url);

        // Linked to the host token so that either host shutdown or the end of this session stops
        // the pump and any running commands.
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var ct = connectionCts.Token;
        await SendAsync(ws, new HelloMessage {
            AgentName = AgentName,
            AgentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "",
            Hostname = System.Net.Dns.GetHostName(),
            Os = RuntimeInformation.OSDescription,
        }, ct);
        // Started only after the hello send completes, so the Hub always receives hello before any
        // event.
        var pump = PumpEventsAsync(ws, ct);
        try {
            while (true) {
                // A close frame is turned into an exception, so the outer loop logs it and
                // reconnects just as it does after a socket error.
                var frame = await ReceiveFrameAsync(ws, ct)
                    ?? throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "The Hub closed the connection.");
                HandleFrame(ws, frame, ct);
            }
        }
        finally {
            // Cancels the pump before awaiting it; otherwise it could wait forever on an empty
            // queue.
            connectionCts.Cancel();
            try {
                await pump;
            }
            catch (Exception) {
                // The pump stops with the connection; its error is the connection's.
            }
        }
    }

    private void HandleFrame(WebSocket ws, string frame, CancellationToken ct) {
        // Malformed JSON throws here and ends the session, which then reconnects.
        using var doc = JsonDocument.Parse(frame);
        var type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
        switch (type) {
            case HubProtocol.TypeHelloAck:
                ConnectedAt = DateTimeOffset.UtcNow;
                _isConnected = true;
                LastError = null;
                _logger.LogInformation("Hub acknowledged agent {Agent}", AgentName);
                break;
            case HubProtocol.TypePing:
                // Not awaited, so replying never holds up the receive loop; SendSafeAsync logs
                // send errors instead of throwing them.
                _ = SendSafeAsync(ws, new PingPongMessage { Type = HubProtocol.TypePong }, ct);
                break;
            case HubProtocol.TypeCommand:
                Interlocked.Increment(ref _commandsReceived);
                var command = doc.RootElement.Deserialize<CommandMessage>()!;
                // Runs in the background so a slow RCON command does not block pings or further
                // frames.
                _ = RunCommandAsync(ws, command, ct);
                break;
            default:
                _logger.LogDebug("Ignoring Hub frame of type {Type}", type);
                break;
        }
    }

    private async Task RunCommandAsync(WebSocket ws, CommandMessage command, CancellationToken ct) {
        // The result echoes the command's Id so the Hub can pair it with its request; an RCON
        // failure goes back in Error and leaves Output unset.
        var result = new CommandResultMessage { Id = command.Id };
        try {
            result.Output = await _rcon.ExecuteAsync(command.Command, ct);
        }
        catch (Exception ex) {
            result.Error = ex.Message;
        }
        await SendSafeAsync(ws, result, ct);
    }

    private async Task PumpEventsAsync(WebSocket ws, CancellationToken ct) {
        // An event is taken off the queue before it is sent, so one whose send throws is gone when
        // the session ends.
        await foreach (var evt in _events.Reader.ReadAllAsync(ct)) {
            await SendAsync(ws, new EventMessage {
                EventType = evt.GetType().Name,
                Payload = JsonSerializer.SerializeToElement(evt, evt.GetType(), PayloadJson),
            }, ct);
            Interlocked.Increment(ref _eventsSent);
            LastEventSentAt = DateTimeOffset.UtcNow;
        }
    }

    private async Task SendSafeAsync<T>(WebSocket ws, T message, CancellationToken ct) {
        try {
            await SendAsync(ws, message, ct);
        }
        catch (Exception ex) {
            _logger.LogDebug("Could not send {Message} to the Hub: {Error}", typeof(T).Name, ex.Message);
        }
    }

    private async Task SendAsync<T>(WebSocket ws, T message, CancellationToken ct) {
        // Serialized before the lock is taken, which keeps the lock held only for the network
        // write.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        // A WebSocket allows one send at a time; events, pongs and command results share it.
        await _sendLock.WaitAsync(ct);
        try {
            await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally {
            _sendLock.Release();
        }
    }

    /// <summary>Reads one whole text frame; null when the Hub closes the connection.</summary>
    private static async Task<string?> ReceiveFrameAsync(WebSocket ws, CancellationToken ct) {
        // Frames longer than this arrive in several reads, and the memory stream joins them.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true) {
            var result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) {
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) {
                // GetBuffer can be longer than the data it holds, so only Length bytes are
                // decoded.
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }
}
