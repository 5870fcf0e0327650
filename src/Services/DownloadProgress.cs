using System.Globalization;

namespace BF2ModLauncher.Services;

/// <summary>One progress report of a running download; percent and bytes are for the current file.</summary>
public class DownloadProgress
{
    public int Percent { get; set; }
    public int SpeedKBps { get; set; }
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
    public string FileName { get; set; } = "";
    public int FileIndex { get; set; }
    public int TotalFiles { get; set; }

    /// <summary>Below 1024 KB/s the speed reads in KB/s ("850 KB/s"), above in MB/s ("1.4 MB/s").</summary>
    public string GetSpeedText() => SpeedKBps < 1024
        ? $"{SpeedKBps} KB/s"
        : (SpeedKBps / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + " MB/s";

    /// <summary>Time left at the current speed as minutes:seconds ("0:42"); "—" while the speed is 0.</summary>
    public string GetRemainingText()
    {
        if (SpeedKBps <= 0) return "—";
        var left = TimeSpan.FromSeconds(Math.Max(0, TotalBytes - DownloadedBytes) / 1024.0 / SpeedKBps);
        return $"{(int)left.TotalMinutes}:{left.Seconds:00}";
    }
}
