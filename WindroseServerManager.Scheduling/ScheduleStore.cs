/*
 * Keeps the schedule list in memory behind one lock and persists it as indented JSON. The
 * constructor loads the file once. Each mutation that changes something rewrites the whole list
 * through SaveLocked while still holding the lock, so writes never interleave. Readers get a copy
 * of the list from Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WindroseServerManager.Scheduling;

/// <summary>
/// Thread-safe JSON-file store for <see cref="RestartSchedule"/>s:
/// read-on-load, write-on-mutation, atomic .tmp + replace.
/// </summary>
public sealed class ScheduleStore
{
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced wholesale by Reload and changed in place by the other methods, always under _gate.
    /// </summary>
    private List<RestartSchedule> _schedules = new();

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public ScheduleStore(string? path = null)
    {
        // A relative path resolves against the process's current directory.
        _path = path ?? System.IO.Path.Combine("data", "schedules.json");
        Reload();
    }

    public string FilePath => _path;

    public IReadOnlyList<RestartSchedule> Snapshot()
    {
        // ToArray copies only references, so callers can iterate without the lock. RecordFired's
        // LastFiredAt change still shows on objects they hold.
        lock (_gate) return _schedules.ToArray();
    }

    public void Reload()
    {
        try
        {
            // A missing file means an empty list, not an error.
            if (!System.IO.File.Exists(_path))
            {
                lock (_gate) _schedules = new List<RestartSchedule>();
                return;
            }
            var json = System.IO.File.ReadAllText(_path);
            // A JSON null literal deserializes to null, so it falls back to an empty list.
            var loaded = JsonSerializer.Deserialize<List<RestartSchedule>>(json, JsonOpts) ?? new List<RestartSchedule>();
            lock (_gate) _schedules = loaded;
        }
        catch (Exception)
        {
            // Corrupt or unreadable file — keep the current list rather than crash the manager,
            // and set the file aside so the next save does not overwrite it.
            System.IO.File.Move(_path, _path + ".corrupt", overwrite: true);
        }
    }

    /// <summary>Add a schedule. Returns the persisted schedule (Id filled in if blank).</summary>
    public RestartSchedule Add(RestartSchedule s)
    {
        // Format N gives 32 hex digits without hyphens.
        if (string.IsNullOrEmpty(s.Id))
            s.Id = Guid.NewGuid().ToString("N");
        lock (_gate)
        {
            _schedules.Add(s);
            SaveLocked();
        }
        return s;
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            // Every schedule with this Id is dropped, and the file is rewritten only if something
            // was removed.
            var n = _schedules.RemoveAll(s => s.Id == id);
            if (n > 0) SaveLocked();
            return n > 0;
        }
    }

    public bool Update(RestartSchedule updated)
    {
        lock (_gate)
        {
            // Only the first match is replaced, and the caller's object itself becomes the stored
            // one.
            var idx = _schedules.FindIndex(s => s.Id == updated.Id);
            if (idx < 0) return false;
            _schedules[idx] = updated;
            SaveLocked();
            return true;
        }
    }

    public void RecordFired(string id, DateTimeOffset at)
    {
        lock (_gate)
        {
            var s = _schedules.FirstOrDefault(s => s.Id == id);
            if (s is null) return;
            s.LastFiredAt = at;
            SaveLocked();
        }
    }

    private void SaveLocked()
    {
        // For a bare file name the directory is empty, so directory creation is skipped.
        var dir = System.IO.Path.GetDirectoryName(_path)!;
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
        var tmp = _path + ".tmp";
        var json = JsonSerializer.Serialize(_schedules, JsonOpts);
        // Writing a .tmp sibling first leaves the existing file intact if the write fails.
        System.IO.File.WriteAllText(tmp, json);
        // Replace swaps into an existing file; Move covers the first save.
        if (System.IO.File.Exists(_path))
            System.IO.File.Replace(tmp, _path, null);
        else
            System.IO.File.Move(tmp, _path);
    }
}
