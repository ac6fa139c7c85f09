/*
 * Keeps dropped packs on disk between requests. Open first sweeps stale sessions, then copies each
 * uploaded file into its own folder and registers the new session under a fresh Guid. Find and
 * Remove look sessions up by that id, and Remove also deletes the session's folder.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

using Belvonia.Tools.Core.Dlc;

namespace Belvonia.Tools.Server;

/// <summary>
/// Dropped packs, held while the sidebar is open. The inspect and build calls
/// arrive later, so the files the dialog handed us are copied out and kept under
/// the id; close and abandon both call this, the sweep catches the rest.
/// </summary>
public sealed class DlcSessionStore
{
    /// <summary>
    /// All sessions share this temp folder, with one subfolder per id in "N" form, which is 32 hex
    /// digits with no dashes.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "belvonia-dlc");
    readonly ConcurrentDictionary<Guid, Session> sessions = new();

    public async Task<Session> Open(IFormFileCollection files, string[] paths)
    {
        Sweep();
        var id = Guid.NewGuid();
        var folder = Path.Combine(Root, id.ToString("N"));
        var sources = new List<DlcSource>();
        for (var i = 0; i < files.Count; i++)
        {
            // A numbered subfolder per upload keeps two files with the same name from overwriting
            // each other.
            var dir = Path.Combine(folder, i.ToString());
            Directory.CreateDirectory(dir);
            var name = Path.GetFileName(files[i].FileName);
            if (string.IsNullOrWhiteSpace(name)) name = "dlc.rpf";
            var path = Path.Combine(dir, name);
            await using var output = File.Create(path);
            await files[i].CopyToAsync(output);
            // The display path is paths[i] when it is supplied and non-blank, and otherwise the
            // saved file name; paths may be shorter than files.
            sources.Add(new DlcSource(
                path, i < paths.Length && !string.IsNullOrWhiteSpace(paths[i])
                    ? paths[i] : name));
        }
        var session = new Session(id, folder, sources, DateTime.UtcNow);
        sessions[id] = session;
        return session;
    }

    public Session? Find(Guid id) =>
        sessions.TryGetValue(id, out var session) ? session : null;

    public void Remove(Guid id)
    {
        if (sessions.TryRemove(id, out var session)) Delete(session.Folder);
    }

    void Sweep()
    {
        // The sidebar is open for minutes at a time; two hours away is another world.
        foreach (var stale in sessions.Values
            .Where(s => DateTime.UtcNow - s.Opened > TimeSpan.FromHours(2)).ToList())
            Remove(stale.Id);
    }

    static void Delete(string folder)
    {
        try
        {
            // Delete failures are ignored; the session has already left the dictionary, so any
            // leftover folder just stays on disk.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch
        {
        }
    }

    public sealed record Session(
        Guid Id,
        string Folder,
        List<DlcSource> Sources,
        DateTime Opened);
}
