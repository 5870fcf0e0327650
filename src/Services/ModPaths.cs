using System.IO;

namespace BF2ModLauncher.Services;

/// <summary>Manifest-path confinement: safe manifest paths map under the mod folder, links are rejected.</summary>
internal static class ModPaths
{
    /// <summary>Resolves the real path of a safe manifest-relative path under <paramref name="root"/>.</summary>
    public static string LocalPath(string root, string relative)
    {
        // Rejecting ':' also blocks drive-relative paths such as "C:x" and NTFS alternate data
        // streams such as "file:stream".
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Contains(':'))
            throw new InvalidDataException("Invalid mod path");

        var parts = relative.Replace('\\', '/').Split('/');
        // Windows drops trailing dots and spaces, so "a." would open "a". Empty segments come from
        // "a//b" or a leading slash.
        if (parts.Any(p => p is ".." or "." or "" || p.EndsWith('.') || p.EndsWith(' ')))
            throw new InvalidDataException("Unsafe mod path");

        // The trailing separator stops a sibling folder such as "mods\rw3x" from passing the
        // StartsWith check against "mods\rw3".
        string normalizedRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string rooted = Path.GetFullPath(Path.Combine(normalizedRoot, Path.Combine(parts)));

        if (!rooted.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Path escapes mod folder");

        // Reject symlinks and directory junctions in the target and every existing parent directory.
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(rooted)!);
             dir is not null;
             dir = dir.Parent)
        {
            if (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Links are not supported in mod paths");
        }
        if (File.Exists(rooted) && File.GetAttributes(rooted).HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Linked file is not allowed");
        return rooted;
    }
}
