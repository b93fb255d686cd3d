/*
 * Immutable results for an update check and a RetroAchievements hash lookup; Error defaults to an
 * empty string, not null.
 */
using System.Net.Http;
using System.Text.Json;

namespace OpenRom.Gui.Services;

public sealed record UpdateCheckResult(bool HasUpdate = false, string? LatestVersion = null, string? ReleaseUrl = null, string? Error = "");
public sealed record RaHashResult(string Hash, bool Found = false, string? GameTitle = null, int? AchievementCount = null, string? GamePageUrl = null, string? Error = "");
