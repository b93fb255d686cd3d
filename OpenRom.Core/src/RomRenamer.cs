/*
 * Identifies ROM files by CRC-32 against DAT XML catalogs and renames them to the catalog's ROM
 * names. DATs are imported into a dats folder under the app config directory, and their headers
 * are read for name, game count and source. ScanFolder merges the index of each given DAT, hashes
 * every ROM-extension file in a folder and fills a RomScanResult per file; RenameRoms then takes
 * those results and moves matched files to their suggested names in the same folder, by default
 * only as a dry run.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace OpenRom.Core;

public static partial class RomRenamer
{
    /// <summary>
    /// Checked against the lowercased extension, so ".SFC" also qualifies.
    /// </summary>
    private static readonly HashSet<string> RomExtensions = new()
    {
        ".smc", ".sfc", ".nes", ".gba", ".gb", ".gbc", ".n64", ".z64", ".v64", ".ndd",
        ".md", ".gen", ".sms", ".gg", ".32x", ".pce", ".iso", ".bin", ".img",
        ".chd", ".ws", ".wsc", ".ngp", ".ngc", ".lnx", ".vb", ".vec", ".a26", ".a52", ".j64"
    };

    /// <summary>
    /// Any character outside letters, digits, space, dot, underscore, hyphen and parentheses
    /// becomes an underscore when naming a stored DAT.
    /// </summary>
    [GeneratedRegex(@"[^a-zA-Z0-9\ ._\-\(\)]")]
    private static partial Regex UnsafeNameCharsRegex();

    private static readonly uint[] Crc32Table = BuildCrc32Table();

    /// <summary>
    /// Reflected table for the standard CRC-32 polynomial 0xEDB88320, one entry per byte value.
    /// </summary>
    private static uint[] BuildCrc32Table()
    {
        var table = new uint[256];
        const uint poly = 0xedb88320;
        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;
            for (int j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? poly ^ (crc >> 1) : crc >> 1;
            table[i] = crc;
        }
        return table;
    }

    /// <summary>
    /// Pre- and post-inverting lets a previous result be passed back as crc to continue over the
    /// next chunk, which CalcCrc32 relies on; starting from 0 gives the usual CRC-32 of the span.
    /// </summary>
    public static uint GetCrc32(ReadOnlySpan<byte> bytes, uint crc = 0)
    {
        crc = crc ^ 0xffffffff;
        foreach (var b in bytes)
            crc = Crc32Table[(crc ^ b) & 0xff] ^ (crc >> 8);
        return crc ^ 0xffffffff;
    }

    /// <summary>
    /// Creates the folder if needed on every call, so callers can write into it straight away.
    /// </summary>
    public static string GetDatsDir()
    {
        var dir = Path.Combine(AppConfig.GetConfigDirectory(), "dats");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// DTDs are skipped and no resolver is set, so external references in a DAT are not fetched.
    /// </summary>
    private static XmlReader OpenDat(string datPath)
        => XmlReader.Create(datPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });

    /// <summary>
    /// Streams the whole file once: counts every game element and takes the first text inside a
    /// name and a url element, wherever they appear. Text counts only while its element is the most
    /// recently opened one, since any end tag clears currentEl.
    /// </summary>
    private static DatInfo ReadDatHeader(string datPath)
    {
        string datName = string.Empty, url = string.Empty;
        int gameCount = 0;
        bool headerDone = false;
        string? currentEl = null;

        using (var reader = OpenDat(datPath))
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        currentEl = reader.Name;
                        if (reader.Name == "game") gameCount++;
                        break;
                    case XmlNodeType.Text:
                        if (currentEl == "name" && datName.Length == 0)
                            datName = reader.Value.Trim();
                        else if (currentEl == "url" && url.Length == 0)
                            url = reader.Value.Trim();
                        break;
                    case XmlNodeType.EndElement:
                        if (reader.Name == "header") headerDone = true;
                        currentEl = null;
                        break;
                }
            }
        }

        // The file name is used only when no header end tag was seen and no name text was found.
        if (!headerDone && datName.Length == 0)
            datName = Path.GetFileName(datPath);

        // Source is inferred from the URL, case-insensitively; anything else stays "Unknown".
        string source = "Unknown";
        if (url.Contains("no-intro", StringComparison.OrdinalIgnoreCase)) source = "No-Intro";
        else if (url.Contains("redump", StringComparison.OrdinalIgnoreCase)) source = "Redump";

        return new DatInfo { Name = datName, Source = source, GameCount = gameCount, Url = url };
    }

    /// <summary>
    /// Throws ArgumentException for a missing file. The copy is named from the sanitized header
    /// name, so importing another DAT with the same header name replaces the stored one.
    /// </summary>
    public static DatInfo ImportDat(string datPath)
    {
        if (!File.Exists(datPath))
            throw new ArgumentException($"File not found: {datPath}");

        var info = ReadDatHeader(datPath);
        var safeName = UnsafeNameCharsRegex().Replace(info.Name, "_");

        var storedPath = Path.Combine(GetDatsDir(), $"{safeName}.dat");
        File.Copy(datPath, storedPath, overwrite: true);
        info.StoredPath = storedPath;
        return info;
    }

    /// <summary>
    /// Lists stored DATs in ordinal path order; only names ending in lowercase ".dat" are read, and
    /// a file whose header read throws is skipped.
    /// </summary>
    public static List<DatInfo> ListDats()
    {
        var result = new List<DatInfo>();
        foreach (var f in Directory.EnumerateFiles(GetDatsDir()).Order(StringComparer.Ordinal))
        {
            if (!f.EndsWith(".dat", StringComparison.Ordinal)) continue;
            try
            {
                var info = ReadDatHeader(f);
                info.StoredPath = f;
                result.Add(info);
            }
            catch { /* skip corrupt dat files */ }
        }
        return result;
    }

    /// <summary>
    /// Does nothing if the file is already gone.
    /// </summary>
    public static void RemoveDat(string storedPath)
    {
        if (File.Exists(storedPath)) File.Delete(storedPath);
    }

    /// <summary>
    /// Reads in 1 MiB chunks, chaining GetCrc32 and reporting cumulative percent after each chunk;
    /// empty files report no progress. The result is eight lowercase hex digits, e.g. 0x1a2b
    /// becomes "00001a2b", the same form as the DAT index keys.
    /// </summary>
    public static string CalcCrc32(string filepath, Action<double>? onProgress = null)
    {
        using var fs = File.OpenRead(filepath);
        var total = fs.Length;
        long processed = 0;
        var buf = new byte[1024 * 1024];
        uint crc = 0;

        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            crc = GetCrc32(buf.AsSpan(0, n), crc);
            processed += n;
            if (onProgress != null && total > 0)
                onProgress((double)processed / total * 100);
        }

        return crc.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a CRC lookup for every rom element that has a crc attribute. Each is stored under
    /// "crc_size", where a later duplicate replaces an earlier one, and under the bare CRC, where
    /// the first one stays. A rom takes the game's description only if the description element came
    /// before it, otherwise the game name.
    /// </summary>
    public static Dictionary<string, DatEntry> LoadDatIndex(string datPath)
    {
        var index = new Dictionary<string, DatEntry>();
        string gameName = string.Empty, description = string.Empty;
        bool inDescription = false;

        using var reader = OpenDat(datPath);
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    if (reader.Name == "game")
                    {
                        gameName = reader.GetAttribute("name") ?? string.Empty;
                        description = string.Empty;
                    }
                    else if (reader.Name == "description")
                        inDescription = !reader.IsEmptyElement;
                    else if (reader.Name == "rom")
                    {
                        var rawCrc = reader.GetAttribute("crc");
                        if (rawCrc != null)
                        {
                            // Normalizes a DAT CRC like "1A2B" to "00001a2b" so it compares equal
                            // to CalcCrc32 output.
                            var crc = rawCrc.Trim().ToLowerInvariant().PadLeft(8, '0');
                            var sizeStr = reader.GetAttribute("size");
                            // A missing or unparsable size becomes 0, which FindInIndex treats as
                            // size unknown.
                            long size = long.TryParse(sizeStr,
                                System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var s) ? s : 0L;
                            var entry = new DatEntry(
                                Name: gameName,
                                Description: (description.Length > 0 ? description : gameName),
                                RomName: reader.GetAttribute("name") ?? string.Empty,
                                Size: size,
                                Md5: (reader.GetAttribute("md5") ?? string.Empty).Trim().ToLowerInvariant(),
                                Sha1: (reader.GetAttribute("sha1") ?? string.Empty).Trim().ToLowerInvariant(),
                                Crc: crc);
                            index[$"{crc}_{size}"] = entry;
                            index.TryAdd(crc, entry);
                        }
                    }
                    break;
                case XmlNodeType.Text:
                    if (inDescription)
                        description = reader.Value.Trim();
                    break;
                case XmlNodeType.EndElement:
                    if (reader.Name == "description") inDescription = false;
                    break;
            }
        }

        return index;
    }

    /// <summary>
    /// Tries the exact CRC and size key, then the key of an entry stored with size 0, then the bare
    /// CRC if that entry's size is 0 or equals the file's. For CRC "00001a2b" and 1024 bytes:
    /// "00001a2b_1024", then "00001a2b_0", then "00001a2b".
    /// </summary>
    private static DatEntry? FindInIndex(Dictionary<string, DatEntry> index, string crc32, long fileSize)
    {
        if (index.TryGetValue($"{crc32}_{fileSize}", out var exact))
            return exact;
        if (index.TryGetValue($"{crc32}_0", out var noSize))
            return noSize;
        if (index.TryGetValue(crc32, out var bare) && (bare.Size == 0 || bare.Size == fileSize))
            return bare;
        return null;
    }

    public static List<RomScanResult> ScanFolder(
        string folder,
        IEnumerable<string> datPaths,
        Action<string, double>? onProgress = null,
        Action<RomScanResult>? onResult = null)
    {
        if (!Directory.Exists(folder))
            throw new ArgumentException($"Folder not found: {folder}");

        // TryAdd keeps the first DAT's entry for each key, so earlier DATs take precedence; each
        // entry is relabeled with its DAT's source. Every DAT is parsed twice, once for the header
        // and once for the index.
        var mergedIndex = new Dictionary<string, DatEntry>();
        foreach (var datPath in datPaths)
        {
            try
            {
                var source = ReadDatHeader(datPath).Source;
                foreach (var (k, v) in LoadDatIndex(datPath))
                    mergedIndex.TryAdd(k, v with { Source = source });
            }
            catch (Exception ex)
            {
                // A failing DAT is reported through onProgress with 0 percent and skipped rather
                // than ending the scan.
                onProgress?.Invoke($"[WARN] Skipped unreadable DAT: {Path.GetFileName(datPath)} ({ex.Message})", 0);
            }
        }

        var results = new List<RomScanResult>();

        // Only top-level files with a known ROM extension, in ordinal name order.
        var fileNames = Directory.EnumerateFiles(folder)
            .Select(f => Path.GetFileName(f))
            .Where(f => RomExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Order(StringComparer.Ordinal)
            .ToList();

        foreach (var fname in fileNames)
        {
            var fpath = Path.Combine(folder, fname);
            var result = new RomScanResult { FilePath = fpath, FileName = fname };
            // A per-file failure is stored in Error and the scan goes on; the result is still
            // added and reported.
            try
            {
                result.Crc32 = CalcCrc32(fpath, pct => onProgress?.Invoke(fname, pct));
                var entry = FindInIndex(mergedIndex, result.Crc32, new FileInfo(fpath).Length);
                if (entry != null)
                {
                    result.Matched = true;
                    result.CanonicalName = entry.Name;
                    result.RomName = entry.RomName;
                    result.DatSource = entry.Source;
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            results.Add(result);
            onResult?.Invoke(result);
        }

        return results;
    }

    /// <summary>
    /// Skips unmatched results and those already named as suggested. Each remaining file gets a
    /// RenameResult, also passed to onRenamed, and is moved only when dryRun is false. A dry run
    /// reports success after the folder check alone, without looking for an existing target.
    /// </summary>
    public static List<RenameResult> RenameRoms(
        IEnumerable<RomScanResult> results,
        bool dryRun = true,
        Action<RenameResult>? onRenamed = null)
    {
        var renameResults = new List<RenameResult>();

        foreach (var result in results)
        {
            if (!result.Matched || result.FileName == result.SuggestedFileName)
                continue;

            var folder = Path.GetDirectoryName(result.FilePath) ?? string.Empty;
            var newPath = Path.Combine(folder, result.SuggestedFileName);

            var rr = new RenameResult
            {
                OriginalPath = result.FilePath,
                NewPath = newPath
            };

            try
            {
                // RomName comes from the DAT, so a name with directory parts could point outside
                // the folder; such targets are refused.
                if (!IsWithinFolder(folder, newPath))
                {
                    rr.Error = $"Invalid target name: {result.SuggestedFileName}";
                }
                else if (dryRun)
                {
                    rr.Success = true;
                }
                else if (File.Exists(newPath) && !Internal.PathUtil.PathsEqual(newPath, result.FilePath))
                {
                    rr.Error = $"Target already exists: {result.SuggestedFileName}";
                }
                else
                {
                    // Reached when no file holds the target name, or Internal.PathUtil.PathsEqual
                    // reports the target as the source itself.
                    File.Move(result.FilePath, newPath);
                    rr.Success = true;
                }
            }
            catch (Exception ex)
            {
                rr.Error = ex.Message;
            }

            renameResults.Add(rr);
            onRenamed?.Invoke(rr);
        }

        return renameResults;
    }

    /// <summary>
    /// Resolves both paths and requires the target to start with the folder plus a separator, so
    /// "/roms2/x" does not pass for folder "/roms" and "../x.sfc" resolves outside it. An empty
    /// folder means the current directory; comparison is ordinal.
    /// </summary>
    private static bool IsWithinFolder(string folder, string path)
    {
        var baseFull = Path.GetFullPath(folder.Length == 0 ? "." : folder);
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(prefix, StringComparison.Ordinal);
    }
}
