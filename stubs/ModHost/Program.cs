// Stand-in for the launcher's servers on this machine: the download mirror, the P2P catalog and
// torrent metadata, the launcher update host, the api.bflist.io game-server status API and the web
// panel. It serves a content folder as it is (with byte ranges, for web seeds), computes the
// mirror's manifest.json, one single-file torrent per mirror file (web seed: that file's own URL)
// and the catalog torrents/p2p-files.json, and appends every POST to panel.log.
// Usage: ModHost <content folder> <cert.pem> <key.pem> [https port] [http port]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

string content = Path.GetFullPath(args[0]);
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
int httpsPort = args.Length > 3 ? int.Parse(args[3]) : 443;
int httpPort = args.Length > 4 ? int.Parse(args[4]) : 8787;
string site = httpsPort == 443 ? "https://localhost/" : $"https://localhost:{httpsPort}/";
Dictionary<string, byte[]> generated = BuildMirror(content, site);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(httpsPort, listen => listen.UseHttps(certificate));
    kestrel.ListenLocalhost(httpPort);
});
var app = builder.Build();

app.MapGet("/{**path}", (string? path) =>
{
    if (generated.TryGetValue(path ?? "", out byte[]? data))
        return Results.Bytes(data, "application/octet-stream", enableRangeProcessing: true);
    string file = Path.GetFullPath(Path.Combine(content, path ?? ""));
    return file.StartsWith(content + Path.DirectorySeparatorChar) && File.Exists(file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    string body = await reader.ReadToEndAsync();
    await File.AppendAllTextAsync("panel.log", $"{DateTime.Now:O} {request.Path} {body}\n");
    return Results.Ok();
});

Console.WriteLine($"ModHost: {site} and http://localhost:{httpPort}/ serve {content}");
app.Run();

static Dictionary<string, byte[]> BuildMirror(string content, string site)
{
    var generated = new Dictionary<string, byte[]>();
    var files = new SortedDictionary<string, object>(StringComparer.Ordinal);
    var catalog = new SortedDictionary<string, object>(StringComparer.Ordinal);
    string mirror = Path.Combine(content, "mirror");
    foreach (string path in Directory.EnumerateFiles(mirror, "*", SearchOption.AllDirectories))
    {
        string key = Path.GetRelativePath(mirror, path).Replace('\\', '/');
        byte[] data = File.ReadAllBytes(path);
        string md5 = Convert.ToHexStringLower(MD5.HashData(data));
        files[key] = new { Size = data.LongLength, Md5 = md5 };
        string url = site + "mirror/" + string.Join("/", key.Split('/').Select(Uri.EscapeDataString));
        byte[] torrent = SingleFileTorrent(Path.GetFileName(key), data, url);
        generated[$"torrents/{md5}.torrent"] = torrent;
        catalog[md5] = new
        {
            TorrentUrl = $"{site}torrents/{md5}.torrent",
            TorrentSha256 = Convert.ToHexStringLower(SHA256.HashData(torrent)),
            GameRelativePath = key
        };
    }
    generated["mirror/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { Version = "3.1", Files = files });
    generated["torrents/p2p-files.json"] = JsonSerializer.SerializeToUtf8Bytes(new { p2pFiles = catalog });
    return generated;
}

// Bencoded metadata, keys in sorted order: {info: {length, name, piece length, pieces}, url-list}.
static byte[] SingleFileTorrent(string name, byte[] data, string webSeed)
{
    const int pieceLength = 16384;
    var pieces = new MemoryStream();
    for (int offset = 0; offset < data.Length; offset += pieceLength)
        pieces.Write(SHA1.HashData(data.AsSpan(offset, Math.Min(pieceLength, data.Length - offset))));
    var output = new MemoryStream();
    void Raw(string text) => output.Write(Encoding.UTF8.GetBytes(text));
    void String(byte[] bytes) { Raw($"{bytes.Length}:"); output.Write(bytes); }
    Raw($"d4:infod6:lengthi{data.Length}e4:name");
    String(Encoding.UTF8.GetBytes(name));
    Raw($"12:piece lengthi{pieceLength}e6:pieces");
    String(pieces.ToArray());
    Raw("e8:url-list");
    String(Encoding.UTF8.GetBytes(webSeed));
    Raw("e");
    return output.ToArray();
}
