/*
 * Describes one table-of-contents track, and IsAudio matches Mode case-insensitively.
 */
using System;
using System.IO;

namespace OpenRom.Core;

public sealed record TocTrack(
    string Mode,
    string File,
    long Offset,
    long? Frames = null,
    bool Swap = false)
{
    public bool IsAudio => Mode.Equals("AUDIO", StringComparison.OrdinalIgnoreCase);
}
