/*
 * Keeps named Discord webhook channels in memory and persists them as indented JSON. One lock
 * guards the list, and every successful change rewrites the file while that lock is held. The
 * write goes to a temp file first, which then replaces or becomes the real file. Names match
 * case-insensitively. Snapshot hands out copies, so callers cannot alter stored entries.
 */
namespace WindroseServerManager.Discord;

using System.Text.Json;
using WindroseServerManager.Core.Config;

/// <summary>
/// File-backed dashboard-managed list of Discord webhook channels. Operators
/// can register a channel name + webhook URL; announcements look the URL up by name.
/// </summary>
public sealed class DiscordChannelStore
{
    private readonly string _path;
    public string FilePath => _path;
    private readonly object _gate = new();
    /// <summary>
    /// Reload swaps in a whole new list instead of editing this one.
    /// </summary>
    private List<DiscordChannel> _channels = new();

    public DiscordChannelStore(string? path = null, IEnumerable<DiscordChannel>? seed = null)
    {
        _path = path ?? Path.Combine("data", "discord-channels.json");
        // An existing file wins over the seed, so the seed is written only on first start.
        if (File.Exists(_path)) { Reload(); return; }
        if (seed is not null) { _channels = seed.ToList(); SaveLocked(); }
    }

    /// <summary>Live snapshot of all registered channels (clones for safety).</summary>
    public IReadOnlyList<DiscordChannel> Snapshot()
    {
        lock (_gate) return _channels.Select(Clone).ToArray();
    }

    public void Reload()
    {
        try
        {
            if (!File.Exists(_path)) { lock (_gate) _channels = new(); return; }
            // A file containing JSON null loads as an empty list.
            var fresh = JsonSerializer.Deserialize<List<DiscordChannel>>(File.ReadAllText(_path), JsonOpts)
                        ?? new List<DiscordChannel>();
            lock (_gate) _channels = fresh;
        }
        // An unreadable file is set aside, so the next save does not overwrite it.
        catch { File.Move(_path, _path + ".corrupt", overwrite: true); }
    }

    public void AddOrUpdate(DiscordChannel ch)
    {
        if (string.IsNullOrWhiteSpace(ch.Name)) throw new ArgumentException("Name required");
        lock (_gate)
        {
            // Adding "General" when "general" exists overwrites that entry in place and keeps its
            // position.
            var idx = _channels.FindIndex(c => string.Equals(c.Name, ch.Name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) _channels[idx] = ch;
            else _channels.Add(ch);
            SaveLocked();
        }
    }

    public bool Remove(string name)
    {
        lock (_gate)
        {
            // RemoveAll drops every case-insensitive match, and the file is rewritten only when
            // something was removed.
            var removed = _channels.RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed) SaveLocked();
            return removed;
        }
    }

    private static DiscordChannel Clone(DiscordChannel c) => new() { Name = c.Name, WebhookUrl = c.WebhookUrl };

    private void SaveLocked()
    {
        var dir = Path.GetDirectoryName(_path);
        // Creates the folder for paths such as the default "data" directory before the first
        // write.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_channels, JsonOpts));
        // File.Replace needs an existing target, so the first save moves the temp file into place
        // instead.
        if (File.Exists(_path)) File.Replace(tmp, _path, null);
        else File.Move(tmp, _path);
    }

    private static readonly JsonSerializerOptions JsonOpts =
        new() { WriteIndented = true };
}
