using System.Collections.Concurrent;
using MonoTorrent;
using MonoTorrent.PieceWriter;

namespace BF2ModLauncher.Services;

/// <summary>
/// Piece writer that seeds verified files in place: a torrent file whose full path is a key of the
/// seed sources is read from the mapped path (the copy in the mod folder), and writes to it are
/// refused so that copy is never changed. Every other file passes to the inner writer.
/// </summary>
internal sealed class ReadOnlySeedWriter : IPieceWriter
{
    private readonly IPieceWriter inner;
    private readonly ConcurrentDictionary<string, string> seedSources;

    public ReadOnlySeedWriter(IPieceWriter inner, ConcurrentDictionary<string, string> seedSources)
    {
        this.inner = inner;
        this.seedSources = seedSources;
    }

    public Task<int> ReadAsync(TorrentFile file, long offset, byte[] buffer, int count) =>
        inner.ReadAsync(seedSources.TryGetValue(file.FullPath, out string? source)
            ? new TorrentFile(file.Path, file.Length, source) : file, offset, buffer, count);

    public Task WriteAsync(TorrentFile file, long offset, byte[] buffer, int count) =>
        seedSources.ContainsKey(file.FullPath)
            ? throw new InvalidOperationException("A seeded mod file is read-only: " + file.FullPath)
            : inner.WriteAsync(file, offset, buffer, count);

    public void Dispose() => inner.Dispose();
}
