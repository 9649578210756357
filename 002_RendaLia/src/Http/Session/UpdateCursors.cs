/*
 * Records when each client instance last took updates, so that Take returns the point from which
 * that client should receive changes. One lock guards all of the state. Callers without an id
 * share the session cursor. The table is capped at 32 clients, and room is made for new clients by
 * eviction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RendaLia.Http.Session;

public class UpdateCursors
{
    private const int MaxTrackedClients = 32;
    private static readonly TimeSpan _staleAfter = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, DateTime> _cursors = new();
    private readonly object _lock = new();
    private DateTime _sessionCursor;

    public DateTime SessionCursor
    {
        get { lock (_lock) return _sessionCursor; }
        set { lock (_lock) _sessionCursor = value; }
    }

    public int TrackedClientCount { get { lock (_lock) return _cursors.Count; } }

    /// <summary>
    /// A known client gets its previous time and is advanced to now. A new client starts from the
    /// session cursor but does not move it. An empty id reads the session cursor and advances it.
    /// </summary>
    public DateTime Take(string clientInstanceId, DateTime now)
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(clientInstanceId))
            {
                var result = _sessionCursor;
                _sessionCursor = now;
                return result;
            }
            if (_cursors.TryGetValue(clientInstanceId, out var prior))
            {
                _cursors[clientInstanceId] = now;
                return prior;
            }
            EvictStaleClients(now);
            _cursors[clientInstanceId] = now;
            return _sessionCursor;
        }
    }

    /// <summary>
    /// Pulls every cursor later than currentTime back to currentTime, so no cursor stays ahead of
    /// it.
    /// </summary>
    public void Clamp(DateTime currentTime)
    {
        lock (_lock)
        {
            if (_sessionCursor > currentTime) _sessionCursor = currentTime;
            foreach (var key in _cursors.Where(x => x.Value > currentTime).Select(x => x.Key).ToList()) _cursors[key] = currentTime;
        }
    }

    /// <summary>
    /// Acts only once 32 clients are tracked. It first drops clients idle for more than 10 minutes,
    /// then removes the oldest cursors until fewer than 32 remain, which leaves room for the
    /// caller's new entry.
    /// </summary>
    private void EvictStaleClients(DateTime now)
    {
        if (_cursors.Count < MaxTrackedClients) return;
        foreach (var key in _cursors.Where(x => now - x.Value > _staleAfter).Select(x => x.Key).ToList()) _cursors.Remove(key);
        while (_cursors.Count >= MaxTrackedClients)
            _cursors.Remove(_cursors.OrderBy(x => x.Value).First().Key);
    }
}
