// Stand-in for MonoTorrent's factories and piece writers (see Torrent.cs).
using System.IO;
using MonoTorrent.PieceWriter;

namespace MonoTorrent
{
    /// <summary>Creates the engine's parts; a plain disk writer unless replaced.</summary>
    public sealed class Factories
    {
        private readonly Func<int, IPieceWriter> pieceWriterCreator;

        private Factories(Func<int, IPieceWriter> pieceWriterCreator) => this.pieceWriterCreator = pieceWriterCreator;

        public static Factories Default { get; } = new(_ => new DiskWriter());

        public Factories WithPieceWriterCreator(Func<int, IPieceWriter> creator) => new(creator);

        public IPieceWriter CreatePieceWriter(int maximumOpenFiles) => pieceWriterCreator(maximumOpenFiles);
    }
}

namespace MonoTorrent.PieceWriter
{
    /// <summary>Reads and writes torrent payload bytes at an offset of one file.</summary>
    public interface IPieceWriter : IDisposable
    {
        /// <summary>Fills buffer[0..count) from the file; returns how many bytes were read, 0 for a missing file.</summary>
        Task<int> ReadAsync(TorrentFile file, long offset, byte[] buffer, int count);
        Task WriteAsync(TorrentFile file, long offset, byte[] buffer, int count);
    }

    /// <summary>Opens the file for each call, so no handle stays open.</summary>
    internal sealed class DiskWriter : IPieceWriter
    {
        public async Task<int> ReadAsync(TorrentFile file, long offset, byte[] buffer, int count)
        {
            if (!File.Exists(file.FullPath)) return 0;
            using var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Position = offset;
            int total = 0;
            for (int read; total < count && (read = await stream.ReadAsync(buffer, total, count - total)) > 0;) total += read;
            return total;
        }

        public async Task WriteAsync(TorrentFile file, long offset, byte[] buffer, int count)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath)!);
            using var stream = new FileStream(file.FullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            stream.Position = offset;
            await stream.WriteAsync(buffer, 0, count);
        }

        public void Dispose() { }
    }
}
