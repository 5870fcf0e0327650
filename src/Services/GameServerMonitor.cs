using System.Net.Http;
using System.Text.Json;

namespace BF2ModLauncher.Services;

/// <summary>A game server to query.</summary>
/// <param name="Name">Display name of the server.</param>
/// <param name="Ip">Server address.</param>
/// <param name="Port">Server game port.</param>
internal record GameServerTarget(string Name, string Ip, int Port);

/// <summary>Status of a single configured game server.</summary>
/// <param name="Target">The configured server.</param>
/// <param name="Available">True when the server is online and reporting capacity.</param>
/// <param name="Players">Current player count.</param>
/// <param name="MaxPlayers">Maximum player slots.</param>
/// <param name="Map">Current map name, or "—" when unavailable.</param>
/// <param name="Mode">Current game type, or "—" when unavailable.</param>
/// <param name="Updated">Last query timestamp.</param>
internal record GameServerStatus(
    GameServerTarget Target, bool Available,
    int Players = 0, int MaxPlayers = 0,
    string Map = "—", string Mode = "—",
    DateTime? Updated = null);

/// <summary>
/// Queries the bflist.io status API for the configured servers. Offline servers,
/// API failures and malformed responses are all reported as unavailable.
/// </summary>
internal sealed class GameServerMonitor : IDisposable
{
    /// <summary>
    /// RefreshAsync returns statuses in this array's order, because Task.WhenAll keeps the order of
    /// its input tasks.
    /// </summary>
    internal static readonly GameServerTarget[] Targets =
    [
        new("Real War 3", "203.0.113.10", 20567),
        new("Real War 3 =FL=", "203.0.113.11", 16567),
    ];

    private readonly HttpClient http;

    internal GameServerMonitor(HttpMessageHandler? handler = null)
    {
        // Tests supply a handler so no real network request is made.
        http = handler is not null ? new HttpClient(handler) : new HttpClient();
        // The timeout bounds every query, so a refresh finishes within about ten seconds even when
        // a server never answers.
        http.Timeout = TimeSpan.FromSeconds(10);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RW3Launcher/2.0.3");
    }

    /// <summary>Queries every configured server concurrently. All results come
    /// back together so a slow server cannot block updating the others.</summary>
    public Task<GameServerStatus[]> RefreshAsync(CancellationToken ct) =>
        Task.WhenAll(Targets.Select(t => QueryAsync(t, ct)));

    internal async Task<GameServerStatus> QueryAsync(GameServerTarget target, CancellationToken ct)
    {
        string url = $"https://api.bflist.io/bf2/v1/servers/{target.Ip}:{target.Port}";
        try
        {
            using HttpResponseMessage response = await http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return new GameServerStatus(target, false);

            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            JsonElement root = doc.RootElement;
            // The API shape differs between endpoints: single-server responses
            // wrap the data in a "result" object, while server-list responses
            // have the server directly at the root. Handle both.
            if (root.TryGetProperty("result", out JsonElement wrapped))
                root = wrapped;

            // A server without a positive maxPlayers, or with a negative player count, counts as
            // unavailable, so an online server always has MaxPlayers >= 1.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("numPlayers", out JsonElement pe) || !pe.TryGetInt32(out int players)
                || !root.TryGetProperty("maxPlayers", out JsonElement me) || !me.TryGetInt32(out int maxPlayers)
                || players < 0 || maxPlayers <= 0)
            {
                return new GameServerStatus(target, false);
            }

            return new GameServerStatus(target, true, players, maxPlayers,
                Str("mapName"), Str("gameType"), DateTime.Now);

            // This reads root after the "result" unwrapping, and a missing or non-string value
            // becomes "—".
            string Str(string key) =>
                root.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() ?? "—" : "—";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException or InvalidOperationException)
        {
            return new GameServerStatus(target, false);
        }
    }

    public void Dispose() => http.Dispose();
}
