/*
 * Does two network lookups over one shared HttpClient: it compares the latest release tag with the
 * running version, and it finds a file on RetroAchievements by the MD5 of its bytes. Base
 * addresses are read again from environment variables on each request. Both lookups catch all
 * exceptions and put them in the result's message, so a negative result with an empty message
 * means nothing newer or no match, not an error.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace OpenRom.Gui.Services;

public static class OnlineServices
{
    private const string RepoApi =
        "https://api.github.com/repos/example-dev/OpenRom-csharp/releases/latest";

    private const string RaBaseUrl = "https://retroachievements.org/API";

    /// <summary>
    /// Each replaces its address when set, read at every request, so a stand-in server can answer.
    /// </summary>
    public const string RaApiVariable = "OPENROM_RA_API";
    public const string UpdateApiVariable = "OPENROM_UPDATE_API";

    /// <summary>
    /// A variable that is set but has no characters also falls back, because the pattern requires
    /// Length &gt; 0.
    /// </summary>
    private static string Address(string variable, string fallback) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } address ? address : fallback;

    /// <summary>
    /// Created once and reused for every request, so its 10-second timeout, User-Agent and GitHub
    /// Accept header also apply to RetroAchievements calls.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("OpenROM");
        c.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return c;
    }

    // ── Update check (GitHub Releases API) ─────────────────────

    public static async Task<UpdateCheckResult> CheckForUpdateAsync(string currentVersion)
    {
        try
        {
            using var response = await Http.GetAsync(Address(UpdateApiVariable, RepoApi));
            if (!response.IsSuccessStatusCode)
                return new UpdateCheckResult(false, null, null, $"GitHub API returned {(int)response.StatusCode}");

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // A missing or non-string tag_name becomes an empty string, which ParseVersion
            // rejects, so IsNewer returns false; the leading 'v' is stripped so "v1.4.0" compares
            // as 1.4.0.
            var tag = (GetString(doc.RootElement, "tag_name") ?? string.Empty).TrimStart('v');
            var url = GetString(doc.RootElement, "html_url");
            return new UpdateCheckResult(IsNewer(tag, currentVersion), tag, url, "");
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(false, null, null, ex.Message);
        }
    }

    // true if remote > current, comparing dot-separated numeric parts
    public static bool IsNewer(string remote, string current)
    {
        // Example: "1.10" gives [1,10,0] and "1.9.3" gives [1,9,3]; the first part that differs,
        // 10 against 9, decides, so the remote is newer. Equal versions, or either side failing to
        // parse, give false.
        var r = ParseVersion(remote);
        var c = ParseVersion(current);
        if (r is null || c is null) return false;
        for (int i = 0; i < 3; i++)
            if (r[i] != c[i]) return r[i] > c[i];
        return false;
    }

    internal static int[]? ParseVersion(string version)
    {
        var parts = version.Split('.');
        var nums = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                return null;
            if (i < 3) nums[i] = v;
        }
        return nums;
    }

    // ── RetroAchievements hash scan (GetGameInfoByMD5.php) ─────

    public static async Task<RaHashResult> LookupRetroAchievementsAsync(
        string filePath, string username, string apiKey)
    {
        // Declared before the try so every failure result can carry it; it stays empty when
        // opening or hashing the file failed.
        string hash = string.Empty;
        try
        {
            await using var stream = File.OpenRead(filePath);
            hash = Convert.ToHexStringLower(await MD5.HashDataAsync(stream));
        }
        catch (Exception ex)
        {
            return new RaHashResult(hash, false, null, null, null, ex.Message);
        }

        try
        {
            var url = $"{Address(RaApiVariable, RaBaseUrl)}/API_GetGameInfoByMD5.php" +
                      $"?z={Uri.EscapeDataString(username)}&y={Uri.EscapeDataString(apiKey)}&m={hash}";

            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return new RaHashResult(hash, false, null, null, null, $"RA API returned {(int)response.StatusCode}");

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing, non-integer or zero ID means the hash is not known, which gives not found
            // with an empty message, unlike an error. A root that is not an object makes
            // TryGetProperty throw, and the catch reports that.
            int gameId = root.TryGetProperty("ID", out var idEl) && idEl.TryGetInt32(out var id) ? id : 0;
            if (gameId == 0)
                return new RaHashResult(hash, false, null, null, null, "");

            var title = GetString(root, "Title");
            // A missing count leaves it null, and the game still counts as found.
            int? count = root.TryGetProperty("NumAchievements", out var nEl) && nEl.TryGetInt32(out var n) ? n : null;
            var pageUrl = $"https://retroachievements.org/game/{gameId}";
            return new RaHashResult(hash, true, title, count, pageUrl, "");
        }
        catch (Exception ex)
        {
            return new RaHashResult(hash, false, null, null, null, ex.Message);
        }
    }

    // ── JSON helpers ───────────────────────────────────────────

    private static string? GetString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (!element.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
