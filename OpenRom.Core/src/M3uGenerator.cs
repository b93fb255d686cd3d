namespace OpenRom.Core;

/// <summary>Writes an M3U playlist for a multi-disc game.</summary>
public static class M3uGenerator
{
    /// <summary>
    /// One line per disc, in the caller's order. With relativePaths each disc is named relative
    /// to the playlist's folder, otherwise by its full path. Returns the path written.
    /// </summary>
    public static string GenerateM3u(IEnumerable<string> discPaths, string outputPath, bool relativePaths)
    {
        var fullOutput = Path.GetFullPath(outputPath);
        var dir = Path.GetDirectoryName(fullOutput)!;
        Directory.CreateDirectory(dir);
        var lines = discPaths.Select(p => relativePaths
            ? Path.GetRelativePath(dir, Path.GetFullPath(p))
            : Path.GetFullPath(p));
        File.WriteAllText(fullOutput, string.Concat(lines.Select(l => l + "\n")));
        return fullOutput;
    }
}
