namespace BF2ModLauncher.Services;

/// <summary>Numeric comparison of dotted versions: "2.0.10" is newer than "2.0.9", "2.0.4" equals "2.0.4.0".</summary>
public static class VersionComparison
{
    /// <summary>True only when both texts are versions and <paramref name="remote"/> is the higher one.</summary>
    public static bool IsNewer(string remote, string current)
    {
        int[]? r = Parse(remote), c = Parse(current);
        if (r is null || c is null) return false;
        // Missing trailing parts count as zero.
        for (int i = 0; i < Math.Max(r.Length, c.Length); i++)
        {
            int a = i < r.Length ? r[i] : 0, b = i < c.Length ? c[i] : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    private static int[]? Parse(string? version)
    {
        var parts = (version ?? "").Trim().Split('.');
        var numbers = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i])) return null;
        return numbers;
    }
}
