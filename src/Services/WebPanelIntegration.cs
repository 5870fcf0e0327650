using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BF2ModLauncher.Services;

/// <summary>
/// Reports to the community web panel (WebPanelUrl in launcher_settings.json). A blank URL keeps
/// reporting off, and nothing is sent then.
/// </summary>
internal static class WebPanelIntegration
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static string? panelUrl;

    /// <summary>Keeps the panel URL and sends the first report: launcher version and P2P status.</summary>
    public static async Task ConfigureAsync(string? url)
    {
        panelUrl = null;
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidDataException("Set an http(s) WebPanelUrl in launcher_settings.json.");
        panelUrl = uri.AbsoluteUri;
        await ReportAsync(new { type = "status", launcher = Application.ProductVersion, p2p = PeerDownloadService.Instance.Snapshot });
    }

    /// <summary>Posts one report as JSON to the panel URL.</summary>
    public static async Task ReportAsync(object report)
    {
        if (panelUrl is null) return;
        using var content = new StringContent(JsonSerializer.Serialize(report), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(panelUrl, content);
        response.EnsureSuccessStatusCode();
    }
}
