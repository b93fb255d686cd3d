using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using OpenRom.Core.Internal;

namespace OpenRom.Core
{
/// <summary>
/// Result of identifying a disc image's format and platform.
/// </summary>
public sealed class DetectionResult
{
    /// <summary>Non-empty when detection failed; mutually exclusive with success fields.</summary>
    public string? Error { get; init; }

    public string Format    { get; init; } = "UNKNOWN";
    /// <summary>
    /// Platform and the paired paths can be set after construction, unlike the other detection
    /// fields.
    /// </summary>
    public string Platform  { get; set; }  = "UNKNOWN";
    public long   SizeBytes { get; init; }
    public string SizeStr   { get; init; } = string.Empty;

    /// <summary>
    /// True when the input image needs a preprocessing step before the
    /// standard pipeline can run on it.
    /// </summary>
    public bool NeedsEcmDecode { get; init; }

    /// <summary>Path of the paired .cue, if any.</summary>
    public string? PairedCue { get; set; }

    /// <summary>Path of the paired .bin, if any.</summary>
    public string? PairedBin { get; set; }

    /// <summary>For CHD input: the disc type, null otherwise.</summary>
    public string? ChdType   { get; init; }

    public IReadOnlyList<string> ValidTargets { get; init; } = Array.Empty<string>();
    public string BadgeColor                  { get; init; } = string.Empty;

    /// <summary>
    /// Any non-null Error, even an empty string, counts as failure.
    /// </summary>
    public bool HasError => Error is not null;

    /// <summary>Serialize to a JSON-friendly dictionary. Key names use snake_case.</summary>
    public Dictionary<string, object?> ToJson()
    {
        var d = new Dictionary<string, object?>();
        // A failed result serializes only the error and drops all format fields.
        if (HasError)
        {
            d["error"] = Error;
        }
        else
        {
            d["format"]           = Format;
            d["platform"]         = Platform;
            d["size_bytes"]       = SizeBytes;
            d["size_str"]         = SizeStr;
            d["needs_ecm_decode"] = NeedsEcmDecode;
            d["paired_cue"]       = PairedCue;
            d["paired_bin"]       = PairedBin;
            d["chd_type"]         = ChdType;
            d["valid_targets"]    = ValidTargets;
            d["badge_color"]      = BadgeColor;
        }
        // These two are written in both branches but omitted when null, unlike the success fields,
        // which are emitted with null values.
        if (FilePath is not null)  d["filepath"]  = FilePath;
        if (FileName is not null)  d["filename"]  = FileName;
        return d;
    }

    public string? FilePath { get; set; }
    public string? FileName { get; set; }
}
}
