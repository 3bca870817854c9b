using System.Threading;
using System.Threading.Tasks;

namespace WindroseServerManager.Rcon;

/// <summary>
/// Minimal RCON transport surface.
/// </summary>
public interface IRconClient
{
    /// <summary>
    /// Returns the raw response text for the command, which callers such as ShowPlayersParser
    /// interpret.
    /// </summary>
    Task<string> ExecuteAsync(string command, CancellationToken ct = default);
}
