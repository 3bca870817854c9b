namespace WindroseServerManager.Hub;

/// <summary>
/// Read-only status of the Agent's outbound connection to the management Hub.
/// </summary>
public interface IHubConnection {
    /// <summary>
    /// When false, the connection's state and counters stay at their defaults; callers should check
    /// this before reading the rest.
    /// </summary>
    bool Enabled { get; }
    bool IsConnected { get; }
    string Url { get; }
    string AgentName { get; }
    DateTimeOffset? ConnectedAt { get; }
    DateTimeOffset? LastEventSentAt { get; }
    long EventsSent { get; }
    long CommandsReceived { get; }
    string? LastError { get; }
}
