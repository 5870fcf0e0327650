// Stand-in for the MonoTorrent library, which the package registry here does not serve. It holds
// only the members the launcher calls: it parses real torrent metadata, hash-checks real pieces
// and downloads missing pieces from the torrent's web seeds, but it makes no peer connections
// (peers stay 0 and nothing is uploaded) and its engine takes single-file torrents only.
using System.IO;
using System.Text;

namespace MonoTorrent;

/// <summary>One file of a torrent; FullPath is set once a manager has placed it on disk.</summary>
public sealed class TorrentFile
{
    public TorrentFile(string path, long length, string fullPath = "")
    {
        Path = path;
        Length = length;
        FullPath = fullPath;
    }

    public string Path { get; }
    public long Length { get; }
    public string FullPath { get; }
}

/// <summary>Torrent metadata read from a bencoded .torrent file.</summary>
public sealed class Torrent
{
    private Torrent(string name, IList<TorrentFile> files, int pieceLength, byte[] pieceHashes, IList<string> webSeeds)
    {
        Name = name;
        Files = files;
        PieceLength = pieceLength;
        PieceHashes = pieceHashes;
        WebSeeds = webSeeds;
    }

    public string Name { get; }
    public IList<TorrentFile> Files { get; }
    public long Size => Files.Sum(f => f.Length);
    internal int PieceLength { get; }
    /// <summary>The SHA-1 of every piece, 20 bytes each, in piece order.</summary>
    internal byte[] PieceHashes { get; }
    /// <summary>The url-list (BEP 19): HTTP sources that serve the payload by byte range.</summary>
    internal IList<string> WebSeeds { get; }
    internal int PieceCount => (int)((Size + PieceLength - 1) / PieceLength);

    public static Task<Torrent> LoadAsync(byte[] data)
    {
        try
        {
            int position = 0;
            var root = (Dictionary<string, object>)ReadValue(data, ref position);
            var info = (Dictionary<string, object>)root["info"];
            string name = Text(info["name"]);
            List<TorrentFile> files = info.TryGetValue("files", out object? list)
                ? ((List<object>)list).Cast<Dictionary<string, object>>()
                    .Select(f => new TorrentFile(string.Join("/", ((List<object>)f["path"]).Select(Text)), (long)f["length"])).ToList()
                : [new TorrentFile(name, (long)info["length"])];
            IList<string> webSeeds = !root.TryGetValue("url-list", out object? seeds) ? []
                : seeds is List<object> many ? many.Select(Text).ToList() : [Text(seeds)];
            var torrent = new Torrent(name, files, checked((int)(long)info["piece length"]), (byte[])info["pieces"], webSeeds);
            if (torrent.PieceLength <= 0 || torrent.PieceHashes.Length != 20 * torrent.PieceCount)
                throw new InvalidDataException("Torrent pieces do not match its length");
            return Task.FromResult(torrent);
        }
        catch (Exception ex) when (ex is InvalidCastException or KeyNotFoundException or IndexOutOfRangeException
                                       or FormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("Malformed torrent metadata", ex);
        }
    }

    private static string Text(object value) => Encoding.UTF8.GetString((byte[])value);

    /// <summary>Reads one bencoded value: a dictionary, list, integer or byte string.</summary>
    private static object ReadValue(byte[] data, ref int position)
    {
        switch ((char)data[position])
        {
            case 'd':
                var dictionary = new Dictionary<string, object>();
                for (position++; data[position] != 'e';)
                {
                    string key = Text(ReadValue(data, ref position));
                    dictionary[key] = ReadValue(data, ref position);
                }
                position++;
                return dictionary;
            case 'l':
                var list = new List<object>();
                for (position++; data[position] != 'e';) list.Add(ReadValue(data, ref position));
                position++;
                return list;
            case 'i':
                int end = Array.IndexOf(data, (byte)'e', position);
                long number = long.Parse(Encoding.ASCII.GetString(data, position + 1, end - position - 1));
                position = end + 1;
                return number;
            default:
                int colon = Array.IndexOf(data, (byte)':', position);
                int length = int.Parse(Encoding.ASCII.GetString(data, position, colon - position));
                var bytes = new byte[length];
                Buffer.BlockCopy(data, colon + 1, bytes, 0, length);
                position = colon + 1 + length;
                return bytes;
        }
    }
}
