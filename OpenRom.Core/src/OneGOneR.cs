/*
 * Picks one preferred file per game in a folder and sets the rest aside. Filter groups non-hidden
 * files by their name with extension and bracketed tags removed, then sorts each group by region
 * priority, then higher revision, then dump-quality marks, then ordinal name. The first file in
 * each group is kept; the others are moved into a _duplicates subfolder unless dryRun is set or
 * moveDuplicates is false, and every decision is returned in a summary.
 */
using System.Text.RegularExpressions;

namespace OpenRom.Core;

public static partial class OneGOneR
{
    /// <summary>
    /// Used when Filter gets no priority list; a file's rank is the index of the first entry it
    /// matches.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultRegionPriority = ["USA", "Europe", "Japan"];

    /// <summary>
    /// Matches one (...) or [...] group without nesting, such as "(USA)" or "[!]"; either closing
    /// bracket ends it.
    /// </summary>
    [GeneratedRegex(@"[\(\[][^\)\]]*[\)\]]")]
    private static partial Regex TagRegex();

    /// <summary>
    /// Captures the token after rev or revision, e.g. "rev 1", "rev_a" or "revision.2"; only
    /// lowercased names are passed in.
    /// </summary>
    [GeneratedRegex(@"\b(?:revision|rev)[\s\._]*([0-9a-z]+)\b")]
    private static partial Regex RevisionRegex();

    /// <summary>
    /// Captures the major and optional minor number of a version tag such as "v1.2".
    /// </summary>
    [GeneratedRegex(@"\bv(\d+)(?:\.(\d+))?\b")]
    private static partial Regex VersionRegex();

    /// <summary>
    /// "Game (USA) [!].sfc" becomes "Game"; Filter uses this string as the grouping key, compared
    /// case-sensitively.
    /// </summary>
    public static string ExtractCleanTitle(string filename)
    {
        var namePart = Path.GetFileNameWithoutExtension(filename);
        return TagRegex().Replace(namePart, string.Empty).Trim();
    }

    /// <summary>
    /// Lower is better: returns the index of the first priority entry matching any bracket tag, or
    /// 9999 when none does. With the default list, "Game (Europe).sfc" has tag "(europe)", misses
    /// usa and gets 1.
    /// </summary>
    private static int GetRegionRank(string filename, IReadOnlyList<string> regionPriority)
    {
        var lower = filename.ToLowerInvariant();
        var matches = TagRegex().Matches(lower);
        var tags = matches.Select(m => m.Value).ToList();

        for (int i = 0; i < regionPriority.Count; i++)
        {
            var region = regionPriority[i].Trim().ToLowerInvariant();
            // Blank priority entries are skipped so they never produce a rank.
            if (region.Length == 0) continue;

            var hit = tags.Any(tag => TagMatchesRegion(tag, region));
            if (hit) return i;
        }

        return 9999;
    }

    /// <summary>
    /// Tags keep their brackets, so "us)" and "us," match a tag ending in or listing "us"; any
    /// other region falls back to a plain substring test.
    /// </summary>
    private static bool TagMatchesRegion(string tagContent, string region) => region switch
    {
        "usa" or "us" =>
            tagContent.Contains("usa") ||
            tagContent.Contains("us,") ||
            tagContent.Contains("us)") ||
            tagContent.Contains("america"),
        "eur" or "eu" or "europe" =>
            tagContent.Contains("europe") ||
            tagContent.Contains("eur") ||
            tagContent.Contains("eu,") ||
            tagContent.Contains("eu)"),
        "jpn" or "jp" or "japan" =>
            tagContent.Contains("japan") ||
            tagContent.Contains("jpn") ||
            tagContent.Contains("jp,") ||
            tagContent.Contains("jp)"),
        _ => tagContent.Contains(region)
    };

    /// <summary>
    /// Higher means newer, and a rev token wins over a version tag: "rev 2" gives 2, "rev b" 2,
    /// "rev c" 3 and any other non-numeric token 1; otherwise "v1.2" gives 1*10+2 = 12 and "v2"
    /// gives 20; with neither, 0.
    /// </summary>
    private static int GetRevisionLevel(string filename)
    {
        var lower = filename.ToLowerInvariant();

        var revMatch = RevisionRegex().Match(lower);
        if (revMatch.Success)
        {
            var rev = revMatch.Groups[1].Value;
            if (int.TryParse(rev, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var numeric))
                return numeric;
            return rev switch
            {
                "b" => 2,
                "c" => 3,
                _ => 1
            };
        }

        var verMatch = VersionRegex().Match(lower);
        if (verMatch.Success)
        {
            var major = int.TryParse(verMatch.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 1;
            var minor = verMatch.Groups[2].Success && int.TryParse(verMatch.Groups[2].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0;
            return major * 10 + minor;
        }

        return 0;
    }

    /// <summary>
    /// Checked on the original case: "[!]" adds 10 and a tag starting "[b" or "[h" subtracts 10, so
    /// "[!][h1]" scores 0.
    /// </summary>
    private static int GetDumpScore(string filename)
    {
        int score = 0;
        if (filename.Contains("[!]")) score += 10;
        if (filename.Contains("[b") || filename.Contains("[h")) score -= 10;
        return score;
    }

    public static OneGOneRSummary Filter(
        string folderPath,
        IReadOnlyList<string>? regionPriority = null,
        bool dryRun = false,
        bool moveDuplicates = true)
    {
        regionPriority ??= DefaultRegionPriority;

        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException($"Folder does not exist: {folderPath}");

        // Only files directly in the folder are read, so the _duplicates subfolder's contents are
        // not; names starting with a dot are ignored.
        var allFiles = Directory.EnumerateFiles(folderPath)
            .Where(f => !Path.GetFileName(f).StartsWith('.'))
            .ToList();

        // groups keeps titles in first-seen order so results follow enumeration order; groupMap
        // holds the files for each title.
        var groups = new List<string>();
        var groupMap = new Dictionary<string, List<string>>();

        foreach (var file in allFiles)
        {
            var name = Path.GetFileName(file);
            var cleanTitle = ExtractCleanTitle(name);
            // Names made only of tags give an empty title and join no group, though they still
            // count in TotalFiles.
            if (cleanTitle.Length == 0) continue;

            if (!groupMap.TryGetValue(cleanTitle, out var list))
            {
                groupMap[cleanTitle] = list = new List<string>();
                groups.Add(cleanTitle);
            }
            list.Add(file);
        }

        var results = new List<OneGOneRFileResult>();
        int kept = 0, moved = 0;
        var dupFolderPath = Path.Combine(folderPath, "_duplicates");

        foreach (var cleanTitle in groups)
        {
            var files = groupMap[cleanTitle];

            // Ascending region rank, then descending revision, then descending dump score, then
            // ordinal name so the order is deterministic.
            files.Sort((a, b) =>
            {
                var nameA = Path.GetFileName(a);
                var nameB = Path.GetFileName(b);

                int regionA = GetRegionRank(nameA, regionPriority);
                int regionB = GetRegionRank(nameB, regionPriority);
                if (regionA != regionB) return regionA.CompareTo(regionB);

                int revA = GetRevisionLevel(nameA);
                int revB = GetRevisionLevel(nameB);
                if (revA != revB) return revB.CompareTo(revA);

                int scoreA = GetDumpScore(nameA);
                int scoreB = GetDumpScore(nameB);
                if (scoreA != scoreB) return scoreB.CompareTo(scoreA);

                return string.CompareOrdinal(nameA, nameB);
            });

            var winnerPath = files[0];
            var winnerName = Path.GetFileName(winnerPath);

            results.Add(new OneGOneRFileResult
            {
                OriginalPath = winnerPath,
                FileName = winnerName,
                CleanTitle = cleanTitle,
                IsWinner = true,
                Reason = "Preferred regional/revision version"
            });
            kept++;

            foreach (var dupPath in files.Skip(1))
            {
                var dupName = Path.GetFileName(dupPath);
                var dest = Path.Combine(dupFolderPath, dupName);

                // The destination is reported even when nothing moves; the folder is created only
                // when a move really happens.
                if (!dryRun && moveDuplicates)
                {
                    Directory.CreateDirectory(dupFolderPath);
                    // overwrite: true replaces a same-named file already in _duplicates.
                    File.Move(dupPath, dest, overwrite: true);
                }

                results.Add(new OneGOneRFileResult
                {
                    OriginalPath = dupPath,
                    FileName = dupName,
                    CleanTitle = cleanTitle,
                    IsWinner = false,
                    DestinationPath = dest,
                    Reason = $"Duplicate of {winnerName}"
                });
                // Counted as moved whether or not the file was actually moved.
                moved++;
            }
        }

        return new OneGOneRSummary
        {
            TotalFiles = allFiles.Count,
            KeptCount = kept,
            MovedCount = moved,
            Results = results
        };
    }
}
