/*
 * The session table the car and strip stores share: in memory, gone when the process exits.
 * Sessions older than twelve hours are dropped, and at most six are held at once. The lock guards
 * only the dictionary.
 */
namespace Belvonia.Tools.Server;

public abstract class SessionStore<T>(Func<T, Guid> idOf, Func<T, DateTimeOffset> openedAt) where T : class
{
    private readonly Dictionary<Guid, T> _sessions = new();
    private readonly object _gate = new();

    protected T Keep(T session)
    {
        lock (_gate)
        {
            foreach (Guid g in _sessions.Where(p => DateTimeOffset.UtcNow - openedAt(p.Value) > TimeSpan.FromHours(12)).Select(p => p.Key).ToArray()) _sessions.Remove(g);
            while (_sessions.Count >= 6) _sessions.Remove(_sessions.OrderBy(p => openedAt(p.Value)).First().Key);
            _sessions[idOf(session)] = session;
        }
        return session;
    }

    public T? Find(Guid id)
    {
        lock (_gate) return _sessions.TryGetValue(id, out var s) ? s : null;
    }

    public void Close(Guid id)
    {
        lock (_gate) _sessions.Remove(id);
    }
}
