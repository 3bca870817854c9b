namespace WindroseServerManager.Discord;

using System.Text.Json;
using WindroseServerManager.Core.Config;

/// <summary>
/// File-backed routing rules edited at /routing: which event types post to which channels. The
/// event router reads them from here.
/// </summary>
public sealed class RoutingRuleStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private List<EventRoutingRule> _rules = new();

    /// <summary>
    /// As with DiscordChannelStore, an existing file wins over the seed, so seeding happens once,
    /// on first run, and is written to disk immediately.
    /// </summary>
    public RoutingRuleStore(string? path = null, IEnumerable<EventRoutingRule>? seed = null)
    {
        _path = path ?? Path.Combine("data", "routing-rules.json");
        if (File.Exists(_path))
        {
            try { _rules = JsonSerializer.Deserialize<List<EventRoutingRule>>(File.ReadAllText(_path), JsonOpts) ?? new(); }
            // An unreadable file is set aside, so the next save does not overwrite it.
            catch { File.Move(_path, _path + ".corrupt", overwrite: true); }
            return;
        }
        if (seed is not null) { _rules = seed.Select(Clone).ToList(); SaveLocked(); }
    }

    /// <summary>Copies of all rules, so editing one never changes the store.</summary>
    public IReadOnlyList<EventRoutingRule> Snapshot()
    {
        lock (_gate) return _rules.Select(Clone).ToArray();
    }

    /// <summary>
    /// Sets the channels of the rule for this event type (matched case-insensitively), adding the
    /// rule if there is none. An empty list keeps the rule and silences the event.
    /// </summary>
    public void SetChannelsForEvent(string eventType, List<string> channels)
    {
        lock (_gate)
        {
            var rule = _rules.Find(r => string.Equals(r.EventType, eventType, StringComparison.OrdinalIgnoreCase));
            if (rule is null) _rules.Add(rule = new EventRoutingRule { EventType = eventType });
            rule.Channels = channels.ToList();
            SaveLocked();
        }
    }

    /// <summary>
    /// Replaces every rule. The rules are copied, so later edits leave the caller's list (the
    /// appsettings defaults for Reset) untouched.
    /// </summary>
    public void Replace(List<EventRoutingRule> rules)
    {
        lock (_gate)
        {
            _rules = rules.Select(Clone).ToList();
            SaveLocked();
        }
    }

    private static EventRoutingRule Clone(EventRoutingRule r) => new() { EventType = r.EventType, Channels = r.Channels.ToList() };

    private void SaveLocked()
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_rules, JsonOpts));
        if (File.Exists(_path)) File.Replace(tmp, _path, null);
        else File.Move(tmp, _path);
    }

    private static readonly JsonSerializerOptions JsonOpts =
        new() { WriteIndented = true };
}
