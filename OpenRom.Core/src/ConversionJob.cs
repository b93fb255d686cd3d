namespace OpenRom.Core;

/// <summary>A conversion job handed to <see cref="Converter"/>.</summary>
public sealed class ConversionJob
{
    /// <summary>Path of the source ROM file to convert.</summary>
    public required string FilePath { get; init; }
    /// <summary>Directory where converted files should be written.</summary>
    public required string OutputDir { get; init; }
    /// <summary>Output format name.</summary>
    public required string TargetFormat { get; set; }
    /// <summary>Compression level name.</summary>
    public string Compression { get; init; } = "Normal";
    /// <summary>Verify the conversion.</summary>
    public bool Verify { get; init; }
    /// <summary>Optional platform that overrides the detected one.</summary>
    public string? ForcePlatform { get; init; }
    /// <summary>Optional media override.</summary>
    public string? Media { get; init; }
    /// <summary>Optional audio codec.</summary>
    public string? AudioCodec { get; init; }

    /// <summary>0–100 progress.</summary>
    public double Progress { get; set; }
    /// <summary>Lifecycle status; starts as Queued.</summary>
    public string Status { get; set; } = "Queued";
    /// <summary>Last error message, or null when the job succeeded / has not run.</summary>
    public string? Error { get; set; }
    /// <summary>Per-file log lines captured during the run.</summary>
    public List<string> LogLines { get; } = new();
    /// <summary>Intermediate files to clean up after the run.</summary>
    public List<string> TempFiles { get; } = new();

    /// <summary>Detection result for the file, computed once per job and cached; <see cref="ForcePlatform"/> overrides the detected platform.</summary>
    public DetectionResult GetFileInfo()
    {
        // Detection runs once and the same instance is returned afterwards, so changes a caller
        // makes to it are visible to later calls.
        if (_fileInfo == null)
        {
            _fileInfo = Detector.DetectFile(FilePath);
            // A null, empty or whitespace-only ForcePlatform is ignored. Otherwise the trimmed
            // value replaces the detected platform. ForcePlatform is init-only, so the cached
            // result cannot go stale.
            if (!string.IsNullOrWhiteSpace(ForcePlatform))
                _fileInfo.Platform = ForcePlatform.Trim();
        }
        return _fileInfo;
    }
    private DetectionResult? _fileInfo;
}
