namespace WindroseServerManager.Core;

/// <summary>
/// Long-lived record for one player, accumulated across restarts.
///
/// <para><paramref name="AccountId"/> is the stable key.</para>
/// <para><paramref name="DisplayName"/> is an editable display name.</para>
/// <para><paramref name="FirstSeenAt"/> / <paramref name="LastSeenAt"/> bound the observed connection
/// lifetimes.</para>
/// <para><paramref name="SessionCount"/> is the number of sessions this player has appeared in.</para>
/// <para><paramref name="Notes"/> is a free-form operator annotation field.</para>
/// <para><paramref name="HostnameHints"/> are optional hints, never the account identity.</para>
///
/// <para>
/// This record is DATA only. No I/O, no Process, no filesystem.
/// </para>
/// </summary>
public sealed record PlayerProfile(
    string                   AccountId,
    string                   DisplayName,
    DateTimeOffset           FirstSeenAt,
    DateTimeOffset           LastSeenAt,
    int                      SessionCount,
    string                   Notes,
    IReadOnlyList<string>    HostnameHints);
