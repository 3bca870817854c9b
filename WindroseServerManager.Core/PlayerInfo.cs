namespace WindroseServerManager.Core;

/// <summary>
/// One active (or recently joined) player on a running Windrose server.
/// <para>
/// <paramref name="AccountId"/> is the account identity of the player.
/// </para>
/// <para>
/// <paramref name="Hostname"/> is an optional hint and may be empty; do
/// not treat a non-empty value as authoritative.
/// </para>
/// <para>
/// Pure value record (no filesystem, no Process). Equality is structural.
/// </para>
/// </summary>
public sealed record PlayerInfo(
    string       AccountId,
    DateTimeOffset JoinedAt,
    string Hostname);
