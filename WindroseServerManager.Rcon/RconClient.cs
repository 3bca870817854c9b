/*
 * Sends text commands over Source RCON and returns the body of the matching reply. ExecuteAsync
 * lets one caller in at a time through _gate. When no stream is held, it connects and logs in
 * through ConnectAsync, then writes a command packet and reads packets until one carries its id
 * and the response type. A failure or a caller cancellation disposes the socket through Drop, so
 * the next call reconnects. _failedAt holds off those reconnects for ReconnectBackoffSeconds,
 * _lostAt measures the downtime reported on reconnection, and connection changes and failed
 * commands go on the event bus.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Rcon;

/// <summary>
/// Source RCON client for the game's RCON add-on: one TCP connection to <c>Rcon.Host:Rcon.Port</c>,
/// logged in with <c>Rcon.Password</c>, one command at a time. A failure drops the connection; the
/// next call after <c>ReconnectBackoffSeconds</c> connects again. Failed calls publish their event
/// and throw.
/// </summary>
public sealed class RconClient : IRconClient, IDisposable
{
    private const int TypeResponse = 0;
    /// <summary>
    /// Command and login answer share the value 2 in Source RCON; the direction tells them apart,
    /// as this client sends 2 only as a command and reads it only as a login answer.
    /// </summary>
    private const int TypeCommand = 2;
    private const int TypeAuthResponse = 2;
    private const int TypeAuth = 3;

    private readonly IEventBus _bus;
    private readonly IOptionsMonitor<AppSettings> _settings;
    private readonly ILogger<RconClient> _log;
    /// <summary>
    /// One slot, so packets of two commands never interleave on the stream and each read loop waits
    /// for just one pending id.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Bumped for every login and every command alike, so within one connection each request gets
    /// an id unlike the ones before it.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Chooses between RconConnected for the first successful login of this instance and
    /// RconReconnected for later ones.
    /// </summary>
    private bool _everConnected;
    /// <summary>
    /// Set when a connection that was up fails; RconReconnected reports now minus this, and a
    /// successful login clears it.
    /// </summary>
    private DateTimeOffset? _lostAt;
    /// <summary>
    /// MinValue puts the first call outside any backoff. Example: backoff 10 s, failure at
    /// 12:00:00; calls before 12:00:10 throw without touching the network.
    /// </summary>
    private DateTimeOffset _failedAt = DateTimeOffset.MinValue;

    public RconClient(IEventBus bus, IOptionsMonitor<AppSettings> settings, ILogger<RconClient> log)
    {
        _bus = bus;
        _settings = settings;
        _log = log;
    }

    public async Task<string> ExecuteAsync(string command, CancellationToken ct = default)
    {
        RconSettings s = _settings.CurrentValue.Rcon;
        string endpoint = $"{s.Host}:{s.Port}";
        // Waits on the caller's token only; the command timeout starts after the slot is taken, so
        // time spent queued does not count against it.
        await _gate.WaitAsync(ct);
        try
        {
            // One linked deadline covers connecting, logging in and reading the reply together.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(s.CommandTimeoutSeconds));
            bool connected = _stream is not null;
            DateTimeOffset retryAt = _failedAt.AddSeconds(s.ReconnectBackoffSeconds);
            // Calls turned away inside the backoff do not extend it.
            bool waiting = !connected && DateTimeOffset.UtcNow < retryAt;
            try
            {
                if (waiting)
                {
                    throw new IOException($"RCON {endpoint} not connected; next attempt after {retryAt.ToLocalTime():HH:mm:ss}");
                }
                if (!connected)
                {
                    await ConnectAsync(s, endpoint, timeout.Token);
                    connected = true;
                }
                int id = ++_nextId;
                await WritePacketAsync(_stream!, id, TypeCommand, command, timeout.Token);
                // Packets with another id or type, such as late answers, are read and skipped
                // until the matching response arrives or the deadline passes.
                while (true)
                {
                    (int replyId, int type, string body) = await ReadPacketAsync(_stream!, timeout.Token);
                    if (replyId == id && type == TypeResponse) return body;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // An OperationCanceledException here comes from the deadline, since caller
                // cancellation is filtered out above.
                string reason = ex is OperationCanceledException
                    ? $"no answer within {s.CommandTimeoutSeconds}s"
                    : ex.Message;
                Drop();
                if (!waiting)
                {
                    _failedAt = DateTimeOffset.UtcNow;
                }
                // Only a connection that was up publishes RconConnectionLost; a failed connect or
                // login publishes just RconCommandFailed.
                if (connected)
                {
                    _lostAt = DateTimeOffset.UtcNow;
                    _bus.Publish(new RconConnectionLost(DateTimeOffset.UtcNow, endpoint, reason));
                }
                _log.LogWarning("RCON {Command} to {Endpoint} failed: {Reason}", command, endpoint, reason);
                _bus.Publish(new RconCommandFailed(DateTimeOffset.UtcNow, command, reason));
                if (ex is OperationCanceledException)
                {
                    // Callers can tell the deadline apart from their own cancellation, which
                    // leaves as OperationCanceledException.
                    throw new TimeoutException(reason);
                }
                // Other errors leave unchanged, for example IOException for an unreachable server,
                // a closed connection, a bad packet or a call inside the backoff, and
                // InvalidOperationException for a refused login.
                throw;
            }
            catch
            {
                // Cancelled by the caller: the connection may hold a half-read answer, so it goes.
                Drop();
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ConnectAsync(RconSettings s, string endpoint, CancellationToken ct)
    {
        // Stored before connecting so that Drop in the caller disposes it when the connect fails.
        _tcp = new TcpClient();
        try
        {
            await _tcp.ConnectAsync(s.Host, s.Port, ct);
        }
        catch (SocketException ex)
        {
            // A cancelled connect is not a SocketException and passes through, so ExecuteAsync
            // reports it as the timeout.
            throw new IOException($"cannot reach RCON at {endpoint}: {ex.Message}", ex);
        }
        _stream = _tcp.GetStream();
        int id = ++_nextId;
        await WritePacketAsync(_stream, id, TypeAuth, s.Password, ct);
        while (true)
        {
            // Some servers send an empty response packet ahead of the login answer.
            (int replyId, int type, _) = await ReadPacketAsync(_stream, ct);
            if (type != TypeAuthResponse) continue;
            // A refusal is answered with id -1; RconAuthFailed is published here, and ExecuteAsync
            // then adds RconCommandFailed for the same call.
            if (replyId == -1)
            {
                _bus.Publish(new RconAuthFailed(DateTimeOffset.UtcNow, endpoint));
                throw new InvalidOperationException($"RCON login to {endpoint} refused (check Rcon:Password)");
            }
            if (replyId == id) break;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!_everConnected)
        {
            _everConnected = true;
            _bus.Publish(new RconConnected(now, endpoint));
        }
        else
        {
            // Example: lost at 12:00:00 and logged in again at 12:00:30 gives 30 s. With no
            // recorded loss, as after a caller cancellation, it gives zero.
            _bus.Publish(new RconReconnected(now, endpoint, now - (_lostAt ?? now)));
        }
        _lostAt = null;
        _log.LogInformation("RCON connected to {Endpoint}", endpoint);
    }

    /// <summary>
    /// Clearing both fields makes the next ExecuteAsync see no stream and connect again.
    /// </summary>
    private void Drop()
    {
        _stream?.Dispose();
        _tcp?.Dispose();
        _stream = null;
        _tcp = null;
    }

    private static async Task WritePacketAsync(Stream stream, int id, int type, string body, CancellationToken ct)
    {
        byte[] text = Encoding.UTF8.GetBytes(body);
        // Layout: 4-byte size, id, type, body, then two zero bytes left from allocation. The size
        // counts everything after itself, so "info" gives size 14 in an 18-byte packet.
        byte[] packet = new byte[14 + text.Length];
        BinaryPrimitives.WriteInt32LittleEndian(packet, 10 + text.Length);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), id);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), type);
        text.CopyTo(packet, 12);
        await stream.WriteAsync(packet, ct);
    }

    private static async Task<(int Id, int Type, string Body)> ReadPacketAsync(Stream stream, CancellationToken ct)
    {
        byte[] head = new byte[4];
        await ReadExactlyAsync(stream, head, ct);
        int size = BinaryPrimitives.ReadInt32LittleEndian(head);
        // Id, type and the two trailing zeros take 10 bytes, so a smaller or negative size cannot
        // be a packet. The body is bytes 8 to size-2, e.g. 4 bytes for size 14.
        if (size < 10)
        {
            throw new IOException($"malformed RCON packet (size {size})");
        }
        byte[] rest = new byte[size];
        await ReadExactlyAsync(stream, rest, ct);
        return (BinaryPrimitives.ReadInt32LittleEndian(rest),
            BinaryPrimitives.ReadInt32LittleEndian(rest.AsSpan(4)),
            Encoding.UTF8.GetString(rest, 8, size - 10));
    }

    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, ct);
        }
        catch (EndOfStreamException)
        {
            // The stream ends before the buffer is full when the server hangs up mid-packet or
            // between packets.
            throw new IOException("connection closed by the server");
        }
    }

    public void Dispose()
    {
        // Drop first, then the gate; a call still waiting on the gate would meet a disposed
        // semaphore.
        Drop();
        _gate.Dispose();
    }
}
