using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WindroseServerManager.Rcon;

/// <summary>
/// Parses the response Windrose returns for the <c>banlist</c> RCON command.
/// <para>
/// The payload looks like:
/// <code>
/// Bans: 2
/// 0123456789abcdef0123456789abcdef - griefing
/// fedcba9876543210fedcba9876543210
/// </code>
/// Each ban line is a 32-char hex <c>accountId</c>, followed by <c> - reason</c> when one was given.
/// </para>
/// </summary>
public static class BanlistParser
{
    private static readonly Regex BanRegex = new(@"\b([a-fA-F0-9]{32})\b(?:\s+-\s*(.*))?", RegexOptions.Compiled);
    private static readonly Regex HeaderRegex = new(@"^\s*Bans:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public sealed record Ban(string AccountId, string? Reason);

    /// <summary>
    /// HeaderCount is null when no header line appears, as in <see cref="ShowPlayersParser.Result"/>.
    /// </summary>
    public sealed record Result(int? HeaderCount, IReadOnlyList<Ban> Bans);

    public static Result Parse(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return new Result(null, Array.Empty<Ban>());
        }

        int? header = null;
        List<Ban> bans = new();

        foreach (string rawLine in response.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            Match headerMatch = HeaderRegex.Match(line);
            if (headerMatch.Success)
            {
                header = int.Parse(headerMatch.Groups[1].Value);
                continue;
            }

            Match banMatch = BanRegex.Match(line);
            if (banMatch.Success)
            {
                string reason = banMatch.Groups[2].Value.Trim();
                bans.Add(new Ban(banMatch.Groups[1].Value.ToUpperInvariant(), reason.Length == 0 ? null : reason));
            }
        }

        return new Result(header, bans);
    }
}
