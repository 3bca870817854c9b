using System.Text.Json;
using System.Text.Json.Serialization;

namespace WindroseServerManager.Hub;

/// <summary>
/// The wire contract for the Hub: one frame = one JSON object,
/// distinguished by <c>type</c>.
/// </summary>
public static class HubProtocol {
    /// <summary>The protocol version this Agent speaks.</summary>
    public const int Version = 1;

    /// <summary>
    /// These strings are matched against each frame's type field, so changing one breaks
    /// compatibility with the Hub.
    /// </summary>
    public const string TypeHello = "hello";
    public const string TypeHelloAck = "hello-ack";
    public const string TypeEvent = "event";
    public const string TypePing = "ping";
    public const string TypePong = "pong";
    public const string TypeCommand = "command";
    public const string TypeCommandResult = "command-result";
}

/// <summary>Agent announces itself on (re)connect.</summary>
public sealed class HelloMessage {
    /// <summary>
    /// Defaults let a new instance serialize as a valid hello frame without setting type or
    /// version.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = HubProtocol.TypeHello;
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; set; } = HubProtocol.Version;
    [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
    [JsonPropertyName("agentVersion")] public string AgentVersion { get; set; } = "";
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
    [JsonPropertyName("os")] public string Os { get; set; } = "";
}

public sealed class PingPongMessage {
    /// <summary>
    /// Defaults to ping; set Type to pong when answering, so one class covers both frames.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = HubProtocol.TypePing;
}

/// <summary>A bus event forwarded to the Hub: its type name and the event itself as JSON.</summary>
public sealed class EventMessage {
    [JsonPropertyName("type")] public string Type { get; set; } = HubProtocol.TypeEvent;
    [JsonPropertyName("eventType")] public string EventType { get; set; } = "";
    [JsonPropertyName("payload")] public JsonElement Payload { get; set; }
}

/// <summary>The Hub asks this manager to run a console command on its server.</summary>
public sealed class CommandMessage {
    [JsonPropertyName("type")] public string Type { get; set; } = HubProtocol.TypeCommand;
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("command")] public string Command { get; set; } = "";
}

/// <summary>
/// Answer to a <see cref="CommandMessage"/> with the same id: the server's reply, or the error
/// when the command could not be run.
/// </summary>
public sealed class CommandResultMessage {
    [JsonPropertyName("type")] public string Type { get; set; } = HubProtocol.TypeCommandResult;
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("output")] public string? Output { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
