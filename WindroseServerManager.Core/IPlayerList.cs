namespace WindroseServerManager.Core;

/// <summary>Currently-online players.</summary>
public interface IPlayerList
{
    /// <summary>
    /// Returns the players online as of LastUpdatedAt. The read-only interface gives callers no way
    /// to change the tracked list.
    /// </summary>
    IReadOnlyList<PlayerInfo> Snapshot();

    /// <summary>
    /// Null means the list has never been filled. An empty Snapshot at that point does not prove
    /// that nobody is online.
    /// </summary>
    DateTimeOffset? LastUpdatedAt { get; }
}

/// <summary>
/// Cross-service lookup for "what do we call this account?".
/// </summary>
public interface IPlayerNameLookup
{
    /// <summary>
    /// Resolves the best display name for an account.
    /// </summary>
    string GetDisplayName(string accountId);

    /// <summary>Full profile, or null if the account has never been observed.</summary>
    PlayerProfile? GetProfile(string accountId);

    /// <summary>Snapshot of every profile (for the dashboard's player table).</summary>
    IReadOnlyList<PlayerProfile> Snapshot();

    /// <summary>
    /// Record that the account was seen at the given time.
    /// </summary>
    void RecordSighting(string accountId, DateTimeOffset at);

    /// <summary>
    /// Attach a hostname hint to the account.
    /// </summary>
    void AddHostnameHint(string accountId, string hostname);

    /// <summary>
    /// Set/overwrite the local display name + notes shown in the manager GUI.
    /// </summary>
    void Label(string accountId, string displayName, string notes);

    /// <summary>
    /// Add an observed player name alongside the account id.
    /// </summary>
    void RecordObservedName(string accountId, string name);
}
