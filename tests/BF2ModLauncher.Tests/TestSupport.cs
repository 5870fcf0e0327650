/*
 * Shared test helpers: a stub HTTP handler, a synchronous progress reporter, a temp folder, and a
 * loopback HTTP server that acts as web seed and web panel. Also builders for random payloads,
 * lowercase hex hashes and bencoded torrent metadata with 16 KiB pieces.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BF2ModLauncher.Tests;

/// <summary>Answers every request from a function and records the URLs asked for.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request that is already cancelled throws before it is recorded, so Requests lists only
        // calls that got a reply.
        cancellationToken.ThrowIfCancellationRequested();
        // The lock keeps concurrent sends from corrupting the list.
        lock (Requests) Requests.Add(request.RequestUri!);
        return Task.FromResult(respond(request));
    }

    /// <summary>
    /// Each call builds a new response and content, so a response disposed by one caller never
    /// reaches another.
    /// </summary>
    public static HttpResponseMessage Reply(HttpStatusCode status, byte[] body) => new(status) { Content = new ByteArrayContent(body) };
    public static HttpResponseMessage Reply(HttpStatusCode status, string body) => Reply(status, Encoding.UTF8.GetBytes(body));
}

/// <summary>Reports synchronously, unlike Progress, so a test sees every report at once.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps tests that run in parallel from sharing a folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rw3-tests-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string Write(string relative, byte[] data)
    {
        string full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, data);
        return full;
    }

    /// <summary>
    /// The recursive delete removes everything the test and the services wrote beneath the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>
/// An HTTP server on 127.0.0.1: GET answers byte ranges of the payload (a web seed), POST bodies
/// are recorded (a web panel).
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly byte[] payload;

    public LocalServer(byte[]? payload = null)
    {
        this.payload = payload ?? [];
        // Binding port 0 lets the system pick a free port. The probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public List<string> Posts { get; } = new();
    public int RangeRequests { get; private set; }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var response = context.Response;
            if (context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream);
                lock (Posts) Posts.Add(reader.ReadToEnd());
            }
            else
            {
                // "bytes=first-last"
                var range = context.Request.Headers["Range"]!.Substring(6).Split('-').Select(long.Parse).ToArray();
                RangeRequests++;
                response.StatusCode = 206;
                // Substring(6) drops the bytes= prefix, and the last index is inclusive. So
                // bytes=16384-32767 writes 16384 bytes starting at offset 16384.
                response.OutputStream.Write(payload, (int)range[0], (int)(range[1] - range[0] + 1));
            }
            response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

internal static class TestData
{
    public static byte[] Random(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    public static string Md5(byte[] data) { using var md5 = MD5.Create(); return Hex(md5.ComputeHash(data)); }
    public static string Sha256(byte[] data) { using var sha = SHA256.Create(); return Hex(sha.ComputeHash(data)); }
    /// <summary>
    /// BitConverter yields dash-separated uppercase pairs. Removing the dashes and lowercasing
    /// gives 32 hex characters for MD5 and 64 for SHA-256.
    /// </summary>
    private static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

    /// <summary>Bencoded metadata of the given files, 16 KiB pieces, with one web seed.</summary>
    public static byte[] Torrent(string name, string webSeed, params (string Path, byte[] Data)[] files)
    {
        byte[] all = files.SelectMany(f => f.Data).ToArray();
        using var sha1 = SHA1.Create();
        // One SHA-1 per 16384-byte piece, the last piece shorter. For example, 40000 bytes give 3
        // hashes (60 bytes), the last over 7232 bytes.
        byte[] pieces = Enumerable.Range(0, (all.Length + 16383) / 16384)
            .SelectMany(i => sha1.ComputeHash(all, i * 16384, Math.Min(16384, all.Length - i * 16384))).ToArray();
        // Ordinal sorted dictionaries write keys in byte order, as bencoded dictionaries require.
        // Integers are boxed as long because Encode handles no other integer type.
        var info = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["name"] = name, ["piece length"] = 16384L, ["pieces"] = pieces };
        // One file gets a top-level length. Several files get a files list in which each path has
        // a single segment.
        if (files.Length == 1) info["length"] = (long)all.Length;
        else info["files"] = files.Select(f => new SortedDictionary<string, object>(StringComparer.Ordinal) { ["length"] = (long)f.Data.Length, ["path"] = new object[] { f.Path } }).ToArray();
        var output = new MemoryStream();
        // url-list is written as one string, a form Torrent.LoadAsync accepts as well as a list.
        Encode(output, new SortedDictionary<string, object>(StringComparer.Ordinal) { ["info"] = info, ["url-list"] = webSeed });
        return output.ToArray();
    }

    private static void Encode(Stream output, object value)
    {
        void Raw(string text) { byte[] b = Encoding.UTF8.GetBytes(text); output.Write(b, 0, b.Length); }
        // Case order matters: string, byte[] and SortedDictionary all implement IEnumerable, so
        // each must match before the list case or it would be written as a list.
        switch (value)
        {
            case string text: Encode(output, Encoding.UTF8.GetBytes(text)); break;
            case byte[] bytes: Raw($"{bytes.Length}:"); output.Write(bytes, 0, bytes.Length); break;
            case long number: Raw($"i{number}e"); break;
            case SortedDictionary<string, object> map:
                Raw("d");
                foreach (var pair in map) { Encode(output, pair.Key); Encode(output, pair.Value); }
                Raw("e");
                break;
            case System.Collections.IEnumerable list:
                Raw("l");
                foreach (object item in list) Encode(output, item);
                Raw("e");
                break;
        }
    }
}
