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
