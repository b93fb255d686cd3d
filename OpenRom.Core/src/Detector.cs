/*
 * Works out the container format, size, platform and conversion options of disc and ROM image
 * files. DetectFile maps the extension to a format code, lets a TOC sniff override it, and sums
 * the referenced files for CUE, TOC and GDI sheets. It then finds the data tracks and reads a
 * fixed-size header from the first one. GuessPlatform tests that header against console signatures
 * in a fixed order, and the lookup tables supply colours, valid targets and command previews. The
 * static tables are built once at type initialization and are only read afterwards.
 */
namespace OpenRom.Core;

/// <summary>Disc/ROM format detection.</summary>
public static partial class Detector
{
    /// <summary>
    /// Keys are lowercase and start with a dot, and ".nkit.iso" is the one compound key. The
    /// dictionary uses the default case-sensitive comparer, so callers must lowercase the extension
    /// before lookup, as DetectFile and GetExtension both do.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SupportedInput = new Dictionary<string, string>
    {
        [".iso"] = "ISO", [".bin"] = "BIN", [".cue"] = "CUE", [".gdi"] = "GDI",
        [".cdi"] = "CDI", [".img"] = "IMG", [".ecm"] = "ECM", [".chd"] = "CHD",
        [".cso"] = "CSO", [".zso"] = "ZSO", [".rvz"] = "RVZ", [".wia"] = "WIA",
        [".wbfs"] = "WBFS", [".wud"] = "WUD", [".wux"] = "WUX", [".wua"] = "WUA",
        [".nkit.iso"] = "NKIT", [".gcz"] = "GCZ", [".cci"] = "CCI",
        [".zar"] = "ZAR", [".toc"] = "TOC", [".xiso"] = "XISO",
    };

    /// <summary>
    /// Maps format codes, and a few platform names, to display labels. GuessPlatform only uses it
    /// as the last fallback for formats it does not settle itself, and anything missing here
    /// becomes "ROM File".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PlatformMap = new Dictionary<string, string>
    {
        ["ISO"]  = "ISO Image",
        ["BIN"]  = "CD Image",
        ["CUE"]  = "CD Cue Sheet",
        ["TOC"]  = "CD TOC Sheet",
        ["GDI"]  = "Dreamcast GDI",
        ["CDI"]  = "Dreamcast CDI",
        ["IMG"]  = "Disk Image",
        ["ECM"]  = "ECM Compressed",
        ["CHD"]  = "CHD Archive",
        ["CSO"]  = "Compressed ISO",
        ["ZSO"]  = "Compressed ISO",
        ["XISO"] = "Xbox ISO",
        ["CCI"]  = "Xbox 360 CCI",
        ["ZAR"]  = "Xbox 360 ZAR",
        ["RVZ"]  = "GameCube / Wii",
        ["WIA"]  = "GameCube / Wii",
        ["WBFS"] = "Wii",
        ["GCZ"]  = "GameCube / Wii",
        ["WUD"]  = "Wii U",
        ["WUX"]  = "Wii U",
        ["WUA"]  = "Wii U (ZArchive)",
        ["NKIT"] = "GameCube / Wii",
        ["Saturn"]        = "Sega Saturn",
        ["Sega CD"]       = "Sega CD / Mega-CD",
        ["PC-Engine CD"]  = "PC-Engine CD / TurboGrafx-CD",
        ["Neo Geo CD"]    = "Neo Geo CD",
    };

    /// <summary>
    /// The "UNKNOWN" entry is the fallback that GetBadgeColor reads with the indexer. Removing it
    /// would make unknown formats throw KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FormatColors = new Dictionary<string, string>
    {
        ["ISO"] = "#e94560", ["BIN"] = "#f9a825", ["CUE"] = "#f9a825", ["TOC"] = "#f9a825",
        ["GDI"] = "#9c27b0", ["CDI"] = "#7b1fa2", ["IMG"] = "#673ab7",
        ["CHD"] = "#00bcd4", ["CSO"] = "#4caf50", ["ZSO"] = "#4caf50",
        ["ECM"] = "#ff9800", ["XISO"] = "#e91e63", ["CCI"] = "#4caf50", ["ZAR"] = "#388e3c",
        ["RVZ"] = "#3f51b5", ["WIA"] = "#5c6bc0", ["WBFS"] = "#7986cb",
        ["GCZ"] = "#9fa8da", ["WUD"] = "#e65100", ["WUX"] = "#ef6c00", ["WUA"] = "#e65100", ["NKIT"] = "#1a237e", ["UNKNOWN"] = "#7a8a9a",
        ["Saturn"] = "#1565c0", ["Sega CD"] = "#4a148c", ["PC-Engine CD"] = "#bf360c", ["Neo Geo CD"] = "#b71c1c",
    };

    /// <summary>Ordered format→targets.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, IReadOnlyList<string>>> ConversionList =
        [
            new("ISO",   ["CHD", "CSO", "ECM", "XISO", "RVZ", "NKIT"]),
            new("BIN",   ["CHD", "ECM"]),
            new("CUE",   ["CHD"]),
            new("TOC",   ["CHD"]),
            new("GDI",   ["CHD"]),
            new("CDI",   ["CHD"]),
            new("IMG",   ["CHD"]),
            new("CHD",   ["ISO", "BIN/CUE", "GDI"]),
            new("CSO",   ["ISO"]),
            new("ZSO",   ["ISO"]),
            new("ECM",   ["ISO", "BIN"]),
            new("XISO",  ["Files"]),
            new("RVZ",   ["ISO"]),
            new("WIA",   ["ISO"]),
            new("WBFS",  ["ISO"]),
            new("GCZ",   ["ISO"]),
            new("WUD",   ["ISO", "WUA"]),
            new("WUX",   ["ISO", "WUA"]),
            new("NKIT",  ["ISO"]),
            new("WUA",   ["ISO", "WUD"]),
            new("CCI",   ["ISO"]),
            new("ZAR",   ["ISO"]),
        ];

    /// <summary>
    /// Built from ConversionList during static initialization, so it must stay declared after that
    /// field. A duplicate format key in the list would make ToDictionary throw, and type
    /// initialization would fail with it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> ConversionMap =
        ConversionList.ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// Keys are "FORMAT-&gt;TARGET" in upper case, matching the key that GetCommandPreview builds.
    /// The placeholders {in}, {out}, {cue}, {out_cue} and {outdir} are filled in there. A pair with
    /// no template here gets only the plain "fmt -&gt; target" text.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CommandTemplates = new Dictionary<string, string>
    {
        ["ISO->CHD"] = "chdman createdvd -i \"{in}\" -o \"{out}\"",
        ["ISO->CSO"] = "maxcso \"{in}\" -o \"{out}\"",
        ["ISO->ECM"] = "ecm \"{in}\" \"{out}\"",
        ["ISO->XISO"] = "extract-xiso -r \"{in}\"",
        ["ISO->RVZ"] = "nodtool convert \"{in}\" \"{out}\"",
        ["BIN->CHD"] = "chdman createcd -i \"{cue}\" -o \"{out}\"",
        ["BIN->ECM"] = "ecm \"{in}\" \"{out}\"",
        ["CUE->CHD"] = "chdman createcd -i \"{in}\" -o \"{out}\"",
        ["GDI->CHD"] = "chdman createcd -i \"{in}\" -o \"{out}\"",
        ["CDI->CHD"] = "chdman createcd -i \"{in}\" -o \"{out}\"",
        ["IMG->CHD"] = "chdman createdvd -i \"{in}\" -o \"{out}\"",
        ["CHD->ISO"] = "chdman extractdvd -i \"{in}\" -o \"{out}\"",
        ["CHD->BIN/CUE"] = "chdman extractcd -i \"{in}\" -o \"{out_cue}\"",
        ["CHD->BIN"] = "chdman extractcd -i \"{in}\" -o \"{out_cue}\"",
        ["CSO->ISO"] = "maxcso --decompress \"{in}\" -o \"{out}\"",
        ["ZSO->ISO"] = "maxcso --decompress \"{in}\" -o \"{out}\"",
        ["ECM->ISO"] = "unecm \"{in}\" \"{out}\"",
        ["ECM->BIN"] = "unecm \"{in}\" \"{out}\"",
        ["XISO->FILES"] = "extract-xiso -x \"{in}\" -d \"{out}\"",
        ["RVZ->ISO"] = "nodtool convert \"{in}\" \"{out}\"",
        ["WIA->ISO"] = "nodtool convert \"{in}\" \"{out}\"",
        ["WBFS->ISO"] = "nodtool convert \"{in}\" \"{out}\"",
        ["GCZ->ISO"] = "nodtool convert \"{in}\" \"{out}\"",
        ["WUD->ISO"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["WUX->ISO"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["WUD->WUA"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["WUX->WUA"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["WUA->ISO"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["WUA->WUD"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["NKIT->ISO"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["ISO->NKIT"] = "nkit convert -i \"{in}\" -o \"{out}\"",
        ["CCI->ISO"] = "xgdtool --xiso \"{in}\" \"{outdir}\"",
        ["ZAR->ISO"] = "xgdtool --xiso \"{in}\" \"{outdir}\"",
    };

    // ============== EXTENSION / OUTPUT NAMING ===========================

    public static string GetExtension(string filename)
    {
        var lower = filename.ToLowerInvariant();
        // Checked before splitting, because a split on dots would return only "iso" for this
        // double extension. For example, "Game.NKIT.ISO" gives "nkit.iso", "a.b.ISO" gives "iso",
        // and "README" gives "".
        if (lower.EndsWith(".nkit.iso", StringComparison.Ordinal)) return "nkit.iso";
        var parts = lower.Split('.');
        return parts.Length <= 1 ? "" : parts[^1];
    }

    /// <summary>Strip a known extension and append <paramref name="newExt"/>
    /// (leading dot included already or omitted either way).</summary>
    public static string GetOutputName(string inputFile, string newExt)
    {
        // Accepts ".iso" or "iso" the same way. If the stem already ends in the new extension it
        // is returned as is, so that extension is never appended twice.
        var ext = newExt.StartsWith('.') ? newExt[1..] : newExt;
        // Nine characters is the length of ".nkit.iso", so the whole compound extension is removed
        // rather than just ".iso".
        var stem = inputFile.EndsWith(".nkit.iso", StringComparison.OrdinalIgnoreCase)
            ? inputFile[..^9]
            : Internal.PathUtil.StripLastExtension(inputFile);
        return stem.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase) ? stem : stem + "." + ext;
    }

    /// <summary>
    /// Upper-cases the format so that lookups like "chd" still hit. Formats with no colour get the
    /// "UNKNOWN" colour.
    /// </summary>
    public static string GetBadgeColor(string fmt) =>
        FormatColors.TryGetValue(fmt.ToUpperInvariant(), out var c) ? c : FormatColors["UNKNOWN"];

    /// <summary>
    /// Returns an empty array, never null, for formats with no conversions, so callers can
    /// enumerate the result directly.
    /// </summary>
    public static IReadOnlyList<string> GetValidTargets(string fmt) =>
        ConversionMap.TryGetValue(fmt.ToUpperInvariant(), out var t) ? t : Array.Empty<string>();

    /// <summary>
    /// Builds a human-readable command line, not something that is run here. For example, ("ISO",
    /// "CHD") finds "ISO-&gt;CHD" and fills {out} with the output name built for "chd". A target of
    /// "BIN/CUE" is lowered and stripped to "bin" first, and "Files" upper-cases to "FILES", which
    /// matches the XISO key.
    /// </summary>
    public static string GetCommandPreview(string fmt, string target, string filename = "game.iso")
    {
        var key = fmt.ToUpperInvariant() + "->" + target.ToUpperInvariant();
        if (!CommandTemplates.TryGetValue(key, out var tpl)) return fmt + " -> " + target;

        var outName = GetOutputName(filename, target.ToLowerInvariant().Replace("/cue", ""));
        // {cue} and {out_cue} both come from the input name with its last extension swapped for
        // ".cue". {outdir} is the directory part of the output name, or "." when that part is
        // empty.
        var outCue = Internal.PathUtil.StripLastExtension(filename) + ".cue";
        return tpl.Replace("{in}", filename)
                  .Replace("{out}", outName)
                  .Replace("{cue}", outCue)
                  .Replace("{out_cue}", outCue)
                  .Replace("{outdir}", Path.GetDirectoryName(outName) is { Length: > 0 } dir ? dir : ".");
    }

    // ============== DETECTION ============================================

    public static DetectionResult DetectFile(string filepath)
    {
        // A missing file gives a result that carries only the Error text. No other field is
        // filled.
        if (!File.Exists(filepath))
            return new DetectionResult { Error = "File not found: " + filepath };

        var filename = Path.GetFileName(filepath).ToLowerInvariant();
        // Path.GetExtension alone would return ".iso" for NKIT images and map them to plain ISO.
        var ext = filename.EndsWith(".nkit.iso", StringComparison.Ordinal) ? ".nkit.iso" : Path.GetExtension(filename);
        long size = new FileInfo(filepath).Length;

        var fmt = SupportedInput.TryGetValue(ext, out var mapped) ? mapped : "UNKNOWN";

        // Content sniffing can turn any file into a TOC sheet, whatever its extension says, before
        // the size and track logic below runs.
        if (fmt != "TOC" && TocSheet.IsToc(filepath)) fmt = "TOC";

        // For sheet formats, the reported size is the total of the image files the sheet points
        // to. When none of them can be found or parsed, the sheet file's own length is kept.
        if (fmt == "CUE") size = CueImageSize(filepath) ?? size;
        if (fmt == "TOC") size = TocImageSize(filepath) ?? size;
        if (fmt == "GDI") size = GdiImageSize(filepath) ?? size;

        // dataTracks[0] is the track whose header feeds platform detection. All the tracks are
        // also passed on for the PC-FX scan and the PlayStation probe.
        var dataTracks = LocateDataTracks(filepath, fmt);
        var (dataFile, dataStart) = dataTracks[0];
        // 2,162,688 bytes covers every fixed offset the header checks read, the largest being the
        // Xbox magic at 0x10000. Near the end of the file, or on a read error, the header is
        // shorter or empty.
        var header = ReadHeader(dataFile, size: 2_162_688, offset: dataStart);

        var result = new DetectionResult
        {
            Format = fmt,
            Platform = GuessPlatform(filepath, fmt, size, header, dataTracks),
            SizeBytes = size,
            SizeStr = HumanSize(size),
            NeedsEcmDecode = fmt == "ECM",
            ChdType = fmt == "CHD" ? ReadChdType(filepath) : null,
            ValidTargets = GetValidTargets(fmt),
            BadgeColor = GetBadgeColor(fmt),
        };

        // Only same-stem companions are recorded here. A BIN referenced by a differently named cue
        // is found by FindCueFor, not by this step.
        if (fmt == "BIN") result.PairedCue = FindPair(filepath, ".cue");
        else if (fmt == "CUE") result.PairedBin = FindPair(filepath, ".bin");

        return result;
    }

    /// <summary>
    /// Only files directly in the folder are scanned, not subfolders, and a missing folder gives an
    /// empty list. Files whose extension is not in SupportedInput are skipped. DetectFile does not
    /// set FilePath and FileName, so they are filled in here.
    /// </summary>
    public static List<DetectionResult> DetectFolder(string folderPath)
    {
        var results = new List<DetectionResult>();
        if (!Directory.Exists(folderPath)) return results;
        var files = Directory.EnumerateFiles(folderPath);
        foreach (var path in files)
        {
            var fname = Path.GetFileName(path);
            if (!SupportedInput.ContainsKey("." + GetExtension(fname))) continue;
            var r = DetectFile(path);
            r.FilePath = path;
            r.FileName = fname;
            results.Add(r);
        }
        return results;
    }

    public static string GetChdmanPath() => AppConfig.GetToolPath("chdman");

    /// For batch mode: decide from a *data track's* platform rather than the
    /// multi-track filename guess.
    internal static string GuessPlatformOfTracks(string fmt,
        List<(string file, long offset)> dataTracks)
    {
        // Unlike DetectFile, the size passed on is the length of the first data track's file only.
        // That size matters only for the CSO and ZSO branch of GuessPlatform.
        var (f, o) = dataTracks[0];
        return GuessPlatform(f, fmt, new FileInfo(f).Length,
                             ReadHeader(f, size: 2_162_688, offset: o), dataTracks);
    }

    /// <summary>
    /// Returns an empty array when the offset is at or past the end, or on any exception. A short
    /// read gives a trimmed array, so callers must check the length before indexing.
    /// </summary>
    private static byte[] ReadHeader(string filepath, int size, long offset = 0)
    {
        try
        {
            using var fs = File.OpenRead(filepath);
            if (offset >= fs.Length) return Array.Empty<byte>();
            fs.Position = offset;
            var buf = new byte[(int)Math.Min(size, fs.Length - offset)];
            int n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            return n == buf.Length ? buf : buf[..n];
        }
        catch { return Array.Empty<byte>(); }
    }

    /// <summary>
    /// Fills 2340 bytes, one for each byte of a 2352-byte sector after its 12-byte sync, from a
    /// 15-bit shift register seeded with 1. Each output byte gathers eight successive low bits,
    /// least significant first. After each bit, the XOR of bits 0 and 1 is shifted in at bit 14.
    /// </summary>
    private static byte[] BuildScrambleTable()
    {
        var table = new byte[2340];
        int seed = 1;
        for (int i = 0; i < table.Length; i++)
        {
            int b = 0;
            for (int j = 0; j < 8; j++)
            {
                b |= (seed & 1) << j;
                int bit = (seed & 1) ^ ((seed >> 1) & 1);
                seed = (seed >> 1) | (bit << 14);
            }
            table[i] = (byte)b;
        }
        return table;
    }

    /// <summary>
    /// Computed once at type load and shared read-only by DescrambleSectors.
    /// </summary>
    private static readonly byte[] ScrambleTable = BuildScrambleTable();

    // ============== HEADER MAGIC CHECKS ==================================
    private const uint GcMagic = 0xC2339F3D;
    /// <summary>
    /// These magic words are read big-endian: GcMagic at byte 28 and WiiMagic at 0x18 of the
    /// header.
    /// </summary>
    private const uint WiiMagic = 0x5D1C9EA3;
    private const int XboxOffset1 = 0x10000;
    private const int XboxOffset2 = 0x2090000;

    private static ReadOnlySpan<byte> ChdMagic      => "MComprHD"u8;
    private static ReadOnlySpan<byte> Ps2Magic      => "PLAYSTATION"u8;
    private static ReadOnlySpan<byte> Ps1Magic      => "PlayStation"u8;
    private static ReadOnlySpan<byte> ThreeDoMagic  => new byte[] { 1, 90, 90, 90, 90, 90, 1 };
    internal static ReadOnlySpan<byte> SectorSync   => new byte[] { 0, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 0 };
    private static ReadOnlySpan<byte> CdiMagic      => "CD-I "u8;
    private static ReadOnlySpan<byte> PcFxMagic     => "PC-FX:Hu_CD-ROM"u8;
    private static ReadOnlySpan<byte> DreamcastMagic => "SEGA SEGAKATANA"u8;
    private static ReadOnlySpan<byte> SaturnMagic1  => "SEGA SEGASATURN"u8;
    private static ReadOnlySpan<byte> SaturnMagic2  => "SEGA SATURN "u8;
    private static ReadOnlySpan<byte> SegaCdMagic1  => "SEGADISCSYSTEM"u8;
    private static ReadOnlySpan<byte> SegaCdMagic2  => "SEGA_CD"u8;
    private static ReadOnlySpan<byte> PceCdMagic    => "PC Engine CD-ROM SYSTEM"u8;
    private static ReadOnlySpan<byte> NeoGeoCdMagic => "NEO-GEO CD"u8;
    private static ReadOnlySpan<byte> XboxMagic     => "MICROSOFT*XBOX*MEDIA"u8;

    /// <summary>
    /// Container formats are settled from the format code alone, and CSO and ZSO also use the size.
    /// For example, a 3 GiB CSO gives "PSP / PS2" and a 600 MiB one gives "PSP". For raw image
    /// formats the checks run in order and the first match wins. The PlayStation filesystem probe
    /// runs before the plain "PLAYSTATION" and "PlayStation" string searches, so those searches
    /// only decide when the probe finds no readable ISO 9660 volume.
    /// </summary>
    private static string GuessPlatform(string filepath, string fmt, long size,
        ReadOnlySpan<byte> header,
        List<(string file, long offset)> dataTracks)
    {
        if (fmt == "CCI") return "Xbox 360";
        if (fmt == "ZAR") return "Xbox 360";
        if (fmt == "GDI") return "Dreamcast";
        if (fmt == "CDI") return "Dreamcast";
        if (fmt == "CSO" || fmt == "ZSO") return size >= 2L * 1024 * 1024 * 1024 ? "PSP / PS2" : "PSP";
        if (fmt == "XISO") return "Xbox";

        if (fmt == "BIN" || fmt == "CUE" || fmt == "TOC")
        {
            // A null result means no usable descrambled copy, and the original header is kept.
            var descrambled = DescrambleSectors(header);
            if (descrambled != null) header = descrambled;
        }

        if (fmt == "ISO" || fmt == "BIN" || fmt == "IMG" || fmt == "CUE" || fmt == "TOC")
        {
            if (fmt == "ISO" || fmt == "IMG")
            {
                // Only plain ISO and IMG images are tested for Xbox, PSP, GameCube and Wii.
                // Sheet-based and BIN images skip straight to the CD-based systems.
                if (HeaderHasXboxMagic(header) || FileHasXboxMagicSlow(filepath)) return "Xbox";
                if (HeaderHasPspMagic(header)) return "PSP";
                if (HeaderHasGcMagic(header)) return "GameCube";
                if (HeaderHasWiiMagic(header)) return "Wii";
            }
            if (HeaderHas3doMagic(header)) return "3DO";
            if (HeaderHasCdiMagic(header)) return "CD-i";
            if (AnyTrackHasPcFxMagic(dataTracks)) return "PC-FX";
            if (HeaderHasDreamcastMagic(header)) return "Dreamcast";
            if (HeaderHasSaturnMagic(header)) return "Saturn";
            if (HeaderHasSegaCdMagic(header)) return "Sega CD";
            if (HeaderHasPceCdMagic(header)) return "PC-Engine CD";
            if (HeaderHasNeoGeoCdMagic(header)) return "Neo Geo CD";
            var ps = ProbePlayStation(dataTracks[0].file, dataTracks[0].offset);
            if (ps != null) return ps;
            if (HeaderHasPs2Magic(header)) return "PS2";
            if (HeaderHasPs1Magic(header)) return "PS1";
            return "UNKNOWN";
        }

        return PlatformMap.TryGetValue(fmt, out var p) ? p : "ROM File";
    }

    // Raw 2352-byte sectors: accepts a clear sync pattern or a byte-swapped
    // one (swapped back pairwise first), then descrambles the payload of each
    // sector whose mode byte shows it is still scrambled.
    private static byte[]? DescrambleSectors(ReadOnlySpan<byte> header)
    {
        // This is SectorSync with each pair of bytes swapped. The flag below is set when the
        // header starts with this swapped form.
        ReadOnlySpan<byte> scrambledSync = new byte[]
            { 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0xFF };
        // At least one whole 2352-byte sector is needed. Shorter headers make the caller keep the
        // bytes as read.
        if (header.Length < 2352) return null;

        bool alreadyClear = header[..12].SequenceEqual(scrambledSync);
        if (!alreadyClear && !header[..12].SequenceEqual(SectorSync)) return null;

        // Copies the data, trimmed to whole sectors, so that the caller's span is never modified
        // and a partial last sector is never touched.
        var data = header[..(header.Length / 2352 * 2352)].ToArray();

        if (alreadyClear)
        {
            // Swaps every byte pair across the whole copy, not just the sync, so all later offsets
            // line up with normal byte order.
            for (int o = 0; o + 1 < data.Length; o += 2)
            {
                (data[o], data[o + 1]) = (data[o + 1], data[o]);
            }
        }

        // A mode byte of 0, 1 or 2 in the first sector means the payload is already plain. The
        // swapped copy is returned only if a swap happened. Otherwise null leaves the caller with
        // its identical original.
        if (data[15] <= 2)
        {
            return alreadyClear ? data : null;
        }

        // XORs bytes 12 to 2351 of each sector with the table. The loop stops at the first sector
        // whose sync is missing, so sectors after a gap stay as they were.
        for (int off = 0; off < data.Length; off += 2352)
        {
            if (!data.AsSpan(off, 12).SequenceEqual(SectorSync)) break;

            for (int k = 12; k < 2352; k++) data[off + k] ^= ScrambleTable[k - 12];
        }

        // The result is accepted only if the first sector's mode byte is now 0, 1 or 2. Any other
        // value means the XOR did not yield a valid sector, and null is returned.
        return data[15] > 2 ? null : data;
    }

    private static bool SublistEquals(ReadOnlySpan<byte> list, int offset, ReadOnlySpan<byte> sublist)
    {
        // Out-of-range offsets return false instead of throwing, which lets every fixed-offset
        // magic check run on short or empty headers.
        if (offset < 0 || offset + sublist.Length > list.Length) return false;
        return list.Slice(offset, sublist.Length).SequenceEqual(sublist);
    }
    private static ReadOnlySpan<byte> Head(ReadOnlySpan<byte> header, int max) =>
        header.Slice(0, Math.Min(header.Length, max));

    private static bool HeaderHasXboxMagic(ReadOnlySpan<byte> header) =>
        SublistEquals(header, XboxOffset1, XboxMagic); // File check is done elsewhere on FS.

    private static bool HeaderHasPspMagic(ReadOnlySpan<byte> header)
    {
        // Searches anywhere in the first 64 KiB for either marker, not at a fixed offset.
        var prefix = Head(header, 0x10000);
        return prefix.IndexOf("PSP_GAME"u8) >= 0 || prefix.IndexOf("UMD_DATA"u8) >= 0;
    }

    private static bool HeaderHasGcMagic(ReadOnlySpan<byte> header)
    {
        // The length guard makes sure the four bytes at offset 28 exist before the big-endian
        // read.
        if (header.Length < 32) return false;
        var slice = header.Slice(28, header.Length - 28);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(slice) == GcMagic;
    }

    private static bool HeaderHasWiiMagic(ReadOnlySpan<byte> header)
    {
        if (header.Length < 0x18 + 4) return false;
        var slice = header.Slice(0x18, header.Length - 0x18);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(slice) == WiiMagic;
    }

    /// <summary>
    /// 0x8000 is sector 16 of a 2048-byte-sector image. The header must be at least 0x8800 bytes
    /// long so that the whole 2048-byte slice exists.
    /// </summary>
    private static bool HeaderHasPs2Magic(ReadOnlySpan<byte> header)
        => header.Length >= 0x8800 && header.Slice(0x8000, 2048).IndexOf(Ps2Magic) >= 0;

    /// <summary>
    /// The match is a case-sensitive byte match on the mixed-case "PlayStation", so it is distinct
    /// from the upper-case PS2 string.
    /// </summary>
    private static bool HeaderHasPs1Magic(ReadOnlySpan<byte> header)
        => Head(header, 0x10000).IndexOf(Ps1Magic) >= 0;

    private static bool HeaderHas3doMagic(ReadOnlySpan<byte> header)
        => SublistEquals(header, 0, ThreeDoMagic) || SublistEquals(header, 0x10, ThreeDoMagic);

    private static bool HeaderHasCdiMagic(ReadOnlySpan<byte> header)
        => SublistEquals(header, 0x8001, CdiMagic)
        || SublistEquals(header, 37657, CdiMagic)
        || SublistEquals(header, 37649, CdiMagic);

    private static bool HeaderHasDreamcastMagic(ReadOnlySpan<byte> header)
        => SublistEquals(header, 0x10, DreamcastMagic) || SublistEquals(header, 0, DreamcastMagic);

    private static bool HeaderHasSaturnMagic(ReadOnlySpan<byte> header)
        => SublistEquals(header, 0x10, SaturnMagic1) || SublistEquals(header, 0, SaturnMagic2);

    private static bool HeaderHasSegaCdMagic(ReadOnlySpan<byte> header)
        => SublistEquals(header, 0x10, SegaCdMagic1) || SublistEquals(header, 0, SegaCdMagic2);

    /// <summary>
    /// The search covers the first 16 KiB. The Neo Geo CD search below covers only the first 0x800
    /// bytes.
    /// </summary>
    private static bool HeaderHasPceCdMagic(ReadOnlySpan<byte> header)
        => Head(header, 16 * 1024).IndexOf(PceCdMagic) >= 0;

    private static bool HeaderHasNeoGeoCdMagic(ReadOnlySpan<byte> header)
        => Head(header, 0x800).IndexOf(NeoGeoCdMagic) >= 0;

    // ============== CHD INTROSPECTION ====================================

    private static string ReadChdType(string filepath)
    {
        // Reads at most 128 bytes and closes the stream before parsing. Files without the
        // "MComprHD" magic, or shorter than 16 bytes, are typed by size alone.
        long size;
        byte[] buf;
        int n;

        try
        {
            using (var fs = File.OpenRead(filepath))
            {
                size = fs.Length;
                buf = new byte[128];
                n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            }

            var header = buf.AsSpan(0, n);
            if (header.Length < 16 || !SublistEquals(header, 0, ChdMagic))
            {
                return ChdTypeBySize(size);
            }

            // The version is big-endian at byte 12. Version 5 needs 64 bytes for the hunk size at
            // byte 60; version 4 needs 108 bytes and has its hunk size at byte 44, a whole number of
            // 2448-byte frames on CD.
            uint version = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.Slice(12, header.Length - 12));
            if (version == 5 && header.Length >= 64)
            {
                uint hunkSize = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.Slice(60, header.Length - 60));
                if (hunkSize == 2448)
                {
                    // GD-ROM shares the CD hunk size; the metadata tells them apart.
                    var firstMeta = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(header.Slice(48, header.Length - 48));
                    // The first metadata offset is the big-endian 64-bit value at byte 48.
                    // HasGdRomMetadata uses it to pick "gd" over "cd".
                    return HasGdRomMetadata(filepath, firstMeta) ? "gd" : "cd";
                }
                if (hunkSize == 512 || hunkSize == 2048 || hunkSize == 4096)
                {
                    return "dvd"; // extractable as ISO; exact media is unknowable here
                }
            }
            else if (version == 4 && header.Length >= 108)
            {
                uint hunkBytes = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.Slice(44, header.Length - 44));
                // For example, a hunk of 19,584 bytes (8 × 2448) gives "cd", while 4096 gives
                // "dvd".
                return hunkBytes % 2448 == 0 ? "cd" : "dvd";
            }

            // Other versions and hunk sizes fall back to the size guess, as does any read error;
            // if even the length can't be read the type is "cd".
            return ChdTypeBySize(size);
        }
        catch
        {
            try { return ChdTypeBySize(new FileInfo(filepath).Length); }
            catch { return "cd"; }
        }
    }

    /// <summary>
    /// Threshold of 900 MiB: a 700 MiB file is "cd", while exactly 900 MiB and above is "dvd".
    /// </summary>
    private static string ChdTypeBySize(long size) => (size / 1048576.0) < 900 ? "cd" : "dvd";

    /// <summary>
    /// Reads 64 bytes at two points in each track, its base offset and 150 × 2352 bytes past it.
    /// The magic must fall wholly inside one of those 64-byte windows. A file that cannot be opened
    /// or read is skipped, and the next track is tried.
    /// </summary>
    private static bool AnyTrackHasPcFxMagic(List<(string file, long offset)> tracks)
    {
        var magic = PcFxMagic;
        var buf = new byte[64];
        foreach (var (file, baseOffset) in tracks)
        {
            try
            {
                using var fs = File.OpenRead(file);
                foreach (var skipBytes in new[] { baseOffset, baseOffset + (150L * 2352) })
                {
                    if (skipBytes >= fs.Length) continue;
                    fs.Position = skipBytes;
                    int n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
                    // Only the n bytes just read are searched, so leftovers in the reused buffer
                    // from an earlier read cannot match.
                    if (buf.AsSpan(0, n).IndexOf(magic) >= 0) return true;
                }
            }
            catch { continue; }
        }
        return false;
    }

    /// <summary>
    /// Tries three sector layouts in turn: 2048-byte sectors, and 2352-byte sectors with user data
    /// at 16 or at 24. The first layout where sector 16 holds an ISO 9660 primary volume descriptor
    /// is used. Returns null when no layout fits, on any exception, or when the volume's system
    /// identifier is not "PLAYSTATION".
    /// </summary>
    private static string? ProbePlayStation(string file, long baseOffset)
    {
        try
        {
            using var fs = File.OpenRead(file);
            foreach (var (sectorSize, userData) in new[] { (2048, 0), (2352, 16), (2352, 24) })
            {
                // Layouts where the file cannot reach sector 17 are skipped before any read.
                if (baseOffset + 17L * sectorSize > fs.Length) continue;
                // A local function that captures the stream and the current layout. It reads 2048
                // bytes of user data at a given LBA, and a short read leaves the missing bytes
                // zero.
                byte[] Sector(long lba)
                {
                    var buf = new byte[2048];
                    fs.Position = baseOffset + lba * sectorSize + userData;
                    fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
                    return buf;
                }
                var pvd = Sector(16);
                if (pvd[0] != 1 || !pvd.AsSpan(1, 5).SequenceEqual("CD001"u8)) continue;
                // PlayStation discs name themselves "PLAYSTATION" in bytes 8..40
                // of the PVD system identifier.
                if (!pvd.AsSpan(8, 32).StartsWith(Ps2Magic)) return null;
                // The little-endian halves of the both-endian root directory fields: its extent
                // LBA at byte 158 and its byte length at byte 166.
                uint rootLba = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(pvd.AsSpan(158));
                // The length is rounded up to whole sectors and capped at 16. For example, 4096
                // bytes gives 2 sectors, and 2049 bytes also gives 2.
                int rootLen = (int)Math.Min((System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(pvd.AsSpan(166)) + 2047u) / 2048u, 16u);
                for (int r = 0; r < rootLen; r++)
                {
                    var dir = Sector(rootLba + r);
                    for (int p = 0; p + 34 <= 2048; )
                    {
                        int rec = dir[p];
                        // A record length under 34 ends the scan of this sector. That covers the
                        // zero padding after the last record, and avoids looping forever on a zero
                        // length.
                        if (rec < 34) break;
                        int nameLen = dir[p + 32];
                        if (p + 33 + nameLen > 2048) break;
                        if (dir.AsSpan(p + 33, nameLen).StartsWith("SYSTEM.CNF"u8))
                        {
                            // The file's extent LBA is the little-endian value at record offset 2.
                            // Only the first 2048 bytes of SYSTEM.CNF are searched for "BOOT2".
                            var cnf = Sector(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(p + 2)));
                            return cnf.AsSpan().IndexOf("BOOT2"u8) >= 0 ? "PS2" : "PS1";
                        }
                        p += rec;
                    }
                }
                return "PS1"; // no SYSTEM.CNF in the root directory
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns file and byte-offset pairs for the non-audio tracks, with the first pair used as the
    /// header source. TOC sheets fall back first to any track with an existing file, then to the
    /// sheet itself at offset 0. Formats other than CUE, BIN and TOC always return the file itself
    /// at offset 0.
    /// </summary>
    private static List<(string file, long offset)> LocateDataTracks(string filepath, string fmt)
    {
        if (fmt == "TOC")
        {
            try
            {
                var tracks = TocSheet.Parse(filepath)
                    .Where(t => !t.IsAudio && t.File != null && File.Exists(t.File))
                    .Select(t => (t.File!, t.Offset)).ToList();
                if (tracks.Count > 0) return tracks;
                var first = TocSheet.Parse(filepath).FirstOrDefault(t => t.File != null && File.Exists(t.File));
                if (first != null) return [(first.File!, first.Offset)];
            }
            catch { }
            return [(filepath, 0L)];
        }

        if (fmt != "CUE" && fmt != "BIN")
            return [(filepath, 0L)];

        // A BIN file gets its track layout from a cue that references it, when one can be found.
        var firstCue = fmt == "CUE" ? filepath : FindCueFor(filepath);

        if (firstCue != null)
        {
            try
            {
                var dataTracks = new List<(string file, long offset)>();
                foreach (var t in BinMerger.ParseCue(firstCue))
                {
                    if (t.Mode.Equals("AUDIO", StringComparison.OrdinalIgnoreCase)) continue;
                    if (t.File == null || !File.Exists(t.File)) continue;
                    var idx = t.Indexes.FirstOrDefault(i => i.Number == 1);
                    long fileOffset = 0;
                    if (idx != null)
                    {
                        var parts = idx.Msf.Split(':');
                        if (parts.Length == 3)
                        {
                            // INDEX 01 is minutes:seconds:frames at 75 frames per second. For
                            // example, "00:02:00" is 150 sectors, which is 352,800 bytes in a
                            // 2352-byte mode. The offset is relative to that track's own file.
                            long sector = (int.Parse(parts[0]) * 60 + int.Parse(parts[1])) * 75 + int.Parse(parts[2]);
                            int secSize = t.Mode.Contains("2048") ? 2048 : 2352;
                            fileOffset = sector * secSize;
                        }
                    }
                    dataTracks.Add((t.File, fileOffset));
                }
                // Any parse error, including a non-numeric MSF field, discards every track found
                // so far and falls through to the raw scan below.
                if (dataTracks.Count > 0) return dataTracks;
            }
            catch { }
        }

        // For a CUE file the fallback data file is the first existing file the cue lists, then a
        // same-stem .bin, then the cue itself.
        string dataFile = fmt == "CUE"
            ? FirstCueFile(filepath) ?? FindPair(filepath, ".bin") ?? filepath
            : filepath;
        return RawDataTrackStarts(dataFile)
            .Select(offset => (dataFile, offset)).ToList();
    }

    /// <summary>
    /// Returns null both when no listed file exists and when the cue cannot be parsed.
    /// </summary>
    private static string? FirstCueFile(string cuePath)
    {
        try
        {
            return BinMerger.ParseCue(cuePath).Select(t => t.File)
                            .FirstOrDefault(f => f != null && File.Exists(f));
        }
        catch { return null; }
    }

    private static long? CueImageSize(string cuePath)
    {
        try
        {
            // Files listed by several tracks are counted once, compared case-insensitively. For
            // example, one 300 MB bin shared by ten tracks plus a 20 MB bin gives 320 MB.
            var files = BinMerger.ParseCue(cuePath).Select(t => t.File).OfType<string>()
                                 .Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
            return files.Count == 0 ? null : files.Sum(f => new FileInfo(f).Length);
        }
        catch { return null; }
    }

    private static long? TocImageSize(string tocPath)
    {
        try
        {
            var files = TocSheet.Parse(tocPath).Select(t => t.File).OfType<string>()
                                .Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
            return files.Count == 0 ? null : files.Sum(f => new FileInfo(f).Length);
        }
        catch { return null; }
    }

    private static long? GdiImageSize(string gdiPath)
    {
        try
        {
            var tracks = GdiReader.ParseGdi(gdiPath).Where(t => File.Exists(t.FileName))
                                  .DistinctBy(t => t.FileName, StringComparer.OrdinalIgnoreCase).ToList();
            // Sizes come from the parsed GDI tracks' FileSize, not from FileInfo. Duplicate file
            // names are counted once.
            return tracks.Count == 0 ? null : tracks.Sum(t => t.FileSize);
        }
        catch { return null; }
    }

    public static string? FindCueFor(string binPath)
    {
        // A same-stem .cue is preferred. Only when none exists are the other cue sheets in the
        // folder parsed.
        string? pair = FindPair(binPath, ".cue");
        if (pair != null) return pair;
        try
        {
            string? dir = Path.GetDirectoryName(Path.GetFullPath(binPath));
            if (dir == null) return null;
            int scanned = 0;
            foreach (var candidate in Directory.EnumerateFiles(dir, "*.cue"))
            {
                // At most 200 cue files are tried, and sheets of 64 KiB or more are skipped.
                // Because directory enumeration order is not fixed, which one wins when several
                // cues list the same BIN depends on the file system.
                if (++scanned > 200) break;
                try
                {
                    if (new FileInfo(candidate).Length >= 64 * 1024) continue;
                    if (BinMerger.ParseCue(candidate).Any(t =>
                            t.File != null && Internal.PathUtil.PathsEqual(t.File, binPath)))
                        return candidate;
                }
                catch { /* unreadable cue sheet */ }
            }
        }
        catch { }
        return null;
    }

    private static string? FindPair(string filepath, string targetExt)
    {
        string stem = Internal.PathUtil.StripLastExtension(filepath);
        // The target extension may be given with or without a leading dot. The result is the
        // existing path or null.
        var path = stem + (targetExt.StartsWith('.') ? targetExt : "." + targetExt);
        return File.Exists(path) ? path : null;
    }


    /// <summary>
    /// Divides by 1024 for each step up, with one decimal in invariant culture. For example, 1536
    /// gives "1.5 KB", 1023 gives "1023.0 B", and anything of 1024 GB or more is shown in TB.
    /// </summary>
    private static string HumanSize(long size)
    {
        var units = new[] { "B", "KB", "MB", "GB" };
        double s = size;
        foreach (var u in units)
        {
            if (s < 1024) return s.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " " + u;
            s /= 1024;
        }
        return s.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " TB";
    }
}
