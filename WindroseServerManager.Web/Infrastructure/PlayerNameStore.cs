/*
 * Keeps player profiles keyed by account id in a case-insensitive dictionary guarded by one lock,
 * loaded from a JSON file at construction and rewritten in full after each change. Sighting,
 * hostname-hint, label and observed-name updates change the dictionary under the lock and then
 * call SaveLocked while still holding it. Reads hand out PlayerProfile copies, so callers do not
 * see later changes. An operator-set name takes precedence over names observed in game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WindroseServerManager.Core;

namespace WindroseServerManager.Web.Infrastructure;

/// <summary>
/// Persistent account-id → player profile store. Profiles carry
/// first-seen/last-seen/session-count, hostname hints and operator labels,
/// and are saved as JSON after every change. All access is synchronized.
/// </summary>
internal sealed class PlayerNameStore : IPlayerNameLookup
{
    /// <summary>
    /// Null DisplayName and Notes are left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Keys that differ only in case, such as "ABC" and "abc", reach the same profile; Reload swaps
    /// in a whole new dictionary rather than editing this one.
    /// </summary>
    private Dictionary<string, MutableProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shape that is both serialized to disk and edited in place; IsOperatorLabeled is stored in
    /// the file but not passed on to PlayerProfile.
    /// </summary>
    private sealed class MutableProfile
    {
        public string AccountId { get; set; } = "";
        public string? DisplayName { get; set; }
        public DateTimeOffset FirstSeenAt { get; set; }
        public DateTimeOffset LastSeenAt { get; set; }
        public int SessionCount { get; set; }
        public List<string> HostnameHints { get; set; } = new();
        public string? Notes { get; set; }
        public bool IsOperatorLabeled { get; set; }

        public PlayerProfile ToImmutable() => new(
            AccountId, DisplayName, FirstSeenAt, LastSeenAt, SessionCount, Notes,
            HostnameHints.ToArray());
    }

    /// <param name="path">Profile file path; <c>null</c> = <c>data/player-names.json</c>.</param>
    public PlayerNameStore(string? path = null)
    {
        // The default relative path resolves against the process's current directory.
        _path = path ?? Path.Combine("data", "player-names.json");
        // With no file yet, the store starts empty.
        Reload();
    }

    public string? GetDisplayName(string accountId)
    {
        lock (_gate)
            return _profiles.TryGetValue(accountId, out MutableProfile? p) ? p.DisplayName : null;
    }

    /// <summary>Full profile for accountId, or null.</summary>
    public PlayerProfile? GetProfile(string accountId)
    {
        lock (_gate)
            return _profiles.TryGetValue(accountId, out MutableProfile? p) ? p.ToImmutable() : null;
    }

    /// <summary>All known profiles, most-recently-seen first.</summary>
    public IReadOnlyList<PlayerProfile> Snapshot()
    {
        lock (_gate)
            return _profiles.Values.Select(p => p.ToImmutable()).OrderByDescending(p => p.LastSeenAt).ToArray();
    }

    /// <summary>Marks a sighting: creates the profile on first contact, bumps
    /// LastSeenAt + SessionCount.</summary>
    public void RecordSighting(string accountId, DateTimeOffset at)
    {
        // An empty id is ignored and nothing is saved.
        if (string.IsNullOrEmpty(accountId)) return;
        lock (_gate)
        {
            if (!_profiles.TryGetValue(accountId, out MutableProfile? current))
            {
                // SessionCount starts at 0 and becomes 1 just below, so after three calls it reads
                // 3.
                current = new MutableProfile { AccountId = accountId, FirstSeenAt = at };
                _profiles[accountId] = current;
            }
            current.LastSeenAt = at;
            current.SessionCount++;
            SaveLocked();
        }
    }

    /// <summary>Records a hostname hint for an already known profile.</summary>
    public void AddHostnameHint(string accountId, string hostname)
    {
        if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(hostname)) return;
        lock (_gate)
        {
            // Unknown accounts are skipped, so a hint attaches only after a sighting, label or
            // observed name has created the profile.
            if (!_profiles.TryGetValue(accountId, out MutableProfile? current)) return;
            // The duplicate check ignores case: "Host" after "host" adds nothing and does not
            // save.
            if (!current.HostnameHints.Contains(hostname, StringComparer.OrdinalIgnoreCase))
            {
                current.HostnameHints.Add(hostname);
                SaveLocked();
            }
        }
    }

    /// <summary>Sets or updates the operator label and optional notes.</summary>
    public void Label(string accountId, string? displayName, string? notes)
    {
        if (string.IsNullOrEmpty(accountId)) return;
        lock (_gate)
        {
            if (!_profiles.TryGetValue(accountId, out MutableProfile? current))
            {
                current = new MutableProfile { AccountId = accountId, FirstSeenAt = DateTimeOffset.UtcNow };
                _profiles[accountId] = current;
            }
            // Whitespace-only input clears the field. For example, Label(id, "  ", " x ") gives
            // DisplayName null, Notes "x" and IsOperatorLabeled false, so observed names can
            // overwrite the name again.
            current.DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
            current.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            current.IsOperatorLabeled = !string.IsNullOrWhiteSpace(displayName);
            SaveLocked();
        }
    }

    /// <summary>Records an observed in-game name unless the operator has labeled the profile.</summary>
    public void RecordObservedName(string accountId, string name)
    {
        if (string.IsNullOrEmpty(accountId) || string.IsNullOrWhiteSpace(name)) return;
        lock (_gate)
        {
            if (!_profiles.TryGetValue(accountId, out MutableProfile? current))
            {
                // A profile created here has SessionCount 0 until a sighting arrives.
                current = new MutableProfile { AccountId = accountId, FirstSeenAt = DateTimeOffset.UtcNow, LastSeenAt = DateTimeOffset.UtcNow };
                _profiles[accountId] = current;
            }
            // A labeled profile keeps the operator's name; any profile just created above is still
            // held in memory.
            if (current.IsOperatorLabeled) return;
            string trimmed = name.Trim();
            // Saves only when the trimmed name actually differs.
            if (current.DisplayName != trimmed)
            {
                current.DisplayName = trimmed;
                SaveLocked();
            }
        }
    }

    /// <summary>Re-reads the profile file from disk.</summary>
    public void Reload()
    {
        try
        {
            if (!File.Exists(_path))
            {
                lock (_gate)
                    _profiles = new Dictionary<string, MutableProfile>(StringComparer.OrdinalIgnoreCase);
                return;
            }

            string json = File.ReadAllText(_path);
            // A JSON null literal deserializes to null and becomes an empty list.
            List<MutableProfile> list = JsonSerializer.Deserialize<List<MutableProfile>>(json, JsonOpts) ?? new();
            lock (_gate)
                _profiles = list.ToDictionary(p => p.AccountId, p => p, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // unreadable file -> keep the current profiles, and set the file aside so the next
            // save does not overwrite it
            File.Move(_path, _path + ".corrupt", overwrite: true);
        }
    }

    /// <summary>
    /// Must be called with _gate held. It writes a temp file and then replaces or moves it, so the
    /// target holds either the old content or the complete new content.
    /// </summary>
    private void SaveLocked()
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Sorting by AccountId keeps the entry order in the file stable from one save to the next.
        List<MutableProfile> list = _profiles.Values.OrderBy(p => p.AccountId).ToList();
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, JsonOpts));
        if (File.Exists(_path))
            File.Replace(tmp, _path, null);
        else
            File.Move(tmp, _path);
    }
}
