/*
 * Checks the anti-cheat run against a local panel server, and which panel URLs are accepted. It
 * builds a manifest and mod folder in a temp folder and reads back what the server received.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using BF2ModLauncher.Models;
using BF2ModLauncher.Services;

namespace BF2ModLauncher.Tests;

// One class, so the tests that set the panel URL, which is static, never run at once.
public class AntiCheatTests
{
    [Fact]
    public async Task ReportsMissingAndModifiedFilesToThePanel()
    {
        using var folder = new TempFolder();
        using var panel = new LocalServer();
        byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
        var manifest = new Manifest { Version = "3.1" };
        // Each file's listed size and MD5 come from its own name's text, so only a file whose
        // content is its name matches. intact.txt matches; edited.txt has the same ten bytes in
        // other letters, so only its MD5 differs; gone.txt is never written.
        foreach (string name in new[] { "intact.txt", "edited.txt", "gone.txt" })
            manifest.Files[name] = new ModFileInfo { Size = name.Length, Md5 = TestData.Md5(Text(name)) };
        folder.Write("mods/bf2rw/launcher_manifest.json", Text(JsonSerializer.Serialize(manifest)));
        folder.Write("mods/bf2rw/intact.txt", Text("intact.txt"));
        folder.Write("mods/bf2rw/edited.txt", Text("EDITED.txt"));

        await WebPanelIntegration.ConfigureAsync(panel.Url + "panel");
        await new AntiCheatService().RunAsync(folder.Path, consent: true);
        await new AntiCheatService().RunAsync(folder.Path, consent: false);

        // Across both runs exactly two posts are expected: first one with a "p2p" field, then the
        // file report.
        Assert.Equal(2, panel.Posts.Count);
        Assert.Contains("\"p2p\":", panel.Posts[0]);
        var report = JsonDocument.Parse(panel.Posts[1]).RootElement;
        Assert.Equal(3, report.GetProperty("checkedFiles").GetInt32());
        Assert.Equal("gone.txt", report.GetProperty("missing").EnumerateArray().Single().GetString());
        Assert.Equal("edited.txt", report.GetProperty("modified").EnumerateArray().Single().GetString());
    }

    [Fact]
    public async Task PanelUrlMustBeBlankOrHttp()
    {
        using var panel = new LocalServer();
        await WebPanelIntegration.ConfigureAsync(panel.Url);
        await WebPanelIntegration.ConfigureAsync(" ");
        // Exactly one POST is expected to reach the server across these three calls.
        await WebPanelIntegration.ReportAsync(new { type = "test" });
        Assert.Single(panel.Posts);

        // Other schemes and a URL with no scheme are both refused as invalid data.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => WebPanelIntegration.ConfigureAsync("ftp://x"));
        Assert.Contains("WebPanelUrl", error.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => WebPanelIntegration.ConfigureAsync("panel.example/report"));
    }
}
