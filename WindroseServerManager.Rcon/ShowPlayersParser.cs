using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WindroseServerManager.Rcon;

/// <summary>
/// Parses the response Windrose returns for the <c>ShowPlayers</c> RCON command.
/// <para>
/// The payload looks like:
/// <code>
/// Players online:  1
/// Current Players:
/// 1. 0123456789abcdef0123456789abcdef   [Owner]
/// </code>
/// Each player line is a 32-char hex <c>accountId</c>; the trailing <c>[Owner]</c>/<c>[Admin]</c> role marker
/// is ignored.
/// </para>
/// </summary>
public static class ShowPlayersParser
{
    private static readonly Regex AccountIdRegex = new(@"\b[a-fA-F0-9]{32}\b", RegexOptions.Compiled);
    private static readonly Regex HeaderRegex = new(@"^\s*Players online:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// HeaderCount is null when no header line appears, letting callers tell a missing header from
    /// zero players.
    /// </summary>
    public sealed record Result(int? HeaderCount, IReadOnlyList<string> AccountIds);

    public static Result Parse(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return new Result(null, Array.Empty<string>());
        }

        int? header = null;
        List<string> ids = new();

        string[] lines = response.Split('\n');
        foreach (string rawLine in lines)
        {
            string line = rawLine.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            Match headerMatch = HeaderRegex.Match(line);
            if (headerMatch.Success)
            {
                // int.Parse throws OverflowException if the reported count exceeds int.MaxValue;
                // the regex only guarantees digits.
                header = int.Parse(headerMatch.Groups[1].Value);
                continue;
            }

            // Only the first 32-hex-digit token per line is taken; \b rejects longer hex runs, so
            // a 33-digit run matches nothing.
            Match idMatch = AccountIdRegex.Match(line);
            if (idMatch.Success)
            {
                // Upper-casing makes IDs reported in either case compare equal. Duplicates are
                // kept.
                ids.Add(idMatch.Value.ToUpperInvariant());
            }
        }

        return new Result(header, ids);
    }
}
