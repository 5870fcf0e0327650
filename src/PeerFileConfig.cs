/*
 * Plain settable record of a torrent link, its hash and a game path.
 */
using System.Text.Json;

internal sealed class PeerFileConfig
{
    public string TorrentUrl { get; set; } = "";
    public string TorrentSha256 { get; set; } = "";
    public string GameRelativePath { get; set; } = "";
}
