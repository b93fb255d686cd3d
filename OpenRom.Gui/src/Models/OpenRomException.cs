/*
 * Defines the kinds of failure the app reports and an exception that carries one of them plus
 * optional technical detail. Extension methods turn a kind into dialog copy: a title, a body, a
 * suggested action, an action button label, an icon glyph and a tint. Title and Action return
 * fixed English text, Message always looks up a localized string through Loc.Instance, and
 * ActionLabel does so for some kinds. Each switch ends in a default arm, so UnknownError and any
 * value outside the enum get the generic copy.
 */
using System.Windows.Media;
using OpenRom.Core;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.Models;

/// <summary>Kinds of failure the app tells the user about.</summary>
public enum OpenRomError
{
    UnsupportedFormat,
    DiskSpaceLow,
    ToolFailed,
    ConversionFailed,
    FileNotFound,
    OutputDirNotFound,
    PermissionDenied,
    CorruptedFile,
    UnknownError,
}

/// <summary>
/// App-level representation of a failure with a typed classification.
/// </summary>
public sealed class OpenRomException : Exception
{
    /// <summary>
    /// Exception.Message falls back to the enum name when details is null. For example,
    /// DiskSpaceLow with null details gives Message "DiskSpaceLow", while Details stays null.
    /// </summary>
    public OpenRomException(OpenRomError error, string? details)
        : base(details ?? error.ToString())
    {
        Error = error;
        Details = details;
    }

    public OpenRomError Error { get; }

    /// <summary>Technical detail worth putting in the copy-able log.</summary>
    public string? Details { get; }
}

/// <summary>User-facing copy for each <see cref="OpenRomError"/> (title, body, action, icon).</summary>
public static class OpenRomErrorExtensions
{
    public static string Title(this OpenRomError error) => error switch
    {
        OpenRomError.UnsupportedFormat => "Unsupported Format",
        OpenRomError.DiskSpaceLow => "Low Disk Space",
        OpenRomError.ToolFailed => "Tool Crashed",
        OpenRomError.ConversionFailed => "Conversion Failed",
        OpenRomError.FileNotFound => "File Not Found",
        OpenRomError.OutputDirNotFound => "Output Folder Missing",
        OpenRomError.PermissionDenied => "Permission Denied",
        OpenRomError.CorruptedFile => "Corrupted File",
        _ => "Unexpected Error",
    };

    /// <summary>
    /// Only the resource key is chosen per kind; the indexer does the lookup on each call, so the
    /// returned text depends on the strings Loc holds at that time.
    /// </summary>
    public static string Message(this OpenRomError error) => Loc.Instance[error switch
    {
        OpenRomError.UnsupportedFormat => "errorUnsupportedFormat",
        OpenRomError.DiskSpaceLow => "errorDiskSpace",
        OpenRomError.ToolFailed => "errorToolFailed",
        OpenRomError.ConversionFailed => "errorConversionFailed",
        OpenRomError.FileNotFound => "errorFileNotFound",
        OpenRomError.OutputDirNotFound => "errorOutputDirNotFound",
        OpenRomError.PermissionDenied => "errorPermissionDenied",
        OpenRomError.CorruptedFile => "errorCorruptedFile",
        _ => "errorUnknown",
    }];

    public static string Action(this OpenRomError error) => error switch
    {
        OpenRomError.UnsupportedFormat => "Check the conversion matrix in the docs.",
        OpenRomError.DiskSpaceLow => "Free up disk space and try again.",
        OpenRomError.ToolFailed => "The ROM file might be corrupted or unsupported.",
        OpenRomError.ConversionFailed => "Check the terminal log for details.",
        OpenRomError.FileNotFound => "Re-add the file to the queue.",
        OpenRomError.OutputDirNotFound => "Choose a different output folder in Settings.",
        OpenRomError.PermissionDenied => "Choose a folder you have write access to.",
        OpenRomError.CorruptedFile => "Try re-downloading or re-ripping the ROM.",
        _ => "Please report this on GitHub with the terminal log."
    };

    /// <summary>
    /// Several kinds share a label: ToolFailed and UnknownError share the bug-report label, and
    /// FileNotFound and CorruptedFile share the close label. The default arm gives
    /// OutputDirNotFound and PermissionDenied "Open Settings".
    /// </summary>
    public static string ActionLabel(this OpenRomError error) => error switch
    {
        OpenRomError.UnsupportedFormat => "Open Docs",
        OpenRomError.DiskSpaceLow => Loc.Instance["retryButton"],
        OpenRomError.ToolFailed or OpenRomError.UnknownError => Loc.Instance["reportBugButton"],
        OpenRomError.ConversionFailed => "View Log",
        OpenRomError.FileNotFound or OpenRomError.CorruptedFile => Loc.Instance["closeButton"],
        _ => "Open Settings"
    };

    /// <summary>
    /// Returns a single glyph character per kind; the default arm serves UnknownError and unlisted
    /// values.
    /// </summary>
    public static string Icon(this OpenRomError error) => error switch
    {
        OpenRomError.UnsupportedFormat => "\uE733",
        OpenRomError.DiskSpaceLow => "\uEDA2",
        OpenRomError.ToolFailed => "\uE90F",
        OpenRomError.ConversionFailed => "\uEA39",
        OpenRomError.FileNotFound => "\uE8B7",
        OpenRomError.OutputDirNotFound => "\uE8F4",
        OpenRomError.PermissionDenied => "\uE72E",
        OpenRomError.CorruptedFile => "\uE8B9",
        _ => "\uEBE8"
    };

    /// <summary>
    /// UnsupportedFormat, DiskSpaceLow, FileNotFound and OutputDirNotFound are tinted orange; every
    /// other kind gets the one fixed RGB color.
    /// </summary>
    public static Color Color(this OpenRomError error) => error switch
    {
        OpenRomError.UnsupportedFormat or OpenRomError.DiskSpaceLow or OpenRomError.FileNotFound or OpenRomError.OutputDirNotFound
            => Colors.Orange,
        _ => System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36),
    };
}
