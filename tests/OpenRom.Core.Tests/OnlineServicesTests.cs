/*
 * Runs both online lookups against a local Python server, started from stubs/online-services.py,
 * that serves a game list written by the test and reports v2.6.0 as the latest release.
 * OnlineServices finds the server through two environment variables. The finally block clears both
 * variables and kills the server whether or not the assertions pass.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using OpenRom.Gui.Services;

namespace OpenRom.Core.Tests;

/// <summary>The program's two online lookups, against stubs/online-services.py on this machine.</summary>
public sealed class OnlineServicesTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task LookupsReadTheStandInServerThatTheVariablesPointAt()
    {
        var listed = _dir.Write("listed.sfc", [1, 2, 3, 4]);
        var unlisted = _dir.Write("unlisted.sfc", [5, 6, 7]);
        // The lowercase hex MD5 of the file's bytes is the key in games.json, so the lookup must
        // hash the file the same way to find it, and it reports that hash back.
        var md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(listed)));
        var games = _dir.Write("games.json", $"{{\"{md5}\": {{\"ID\": 1446, \"Title\": \"Test Quest\", \"NumAchievements\": 42}}}}");

        // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "online-services.py"))) stubs = stubs.Parent!;
        using var server = Process.Start(new ProcessStartInfo("python3",
            [Path.Combine(stubs.FullName, "stubs", "online-services.py"), "--port", $"{port}", "--games", games, "--latest", "v2.6.0"])
            { RedirectStandardOutput = true })!;
        try
        {
            // The server prints its port as its first line, so awaiting that line also waits until
            // it is ready to accept requests.
            Assert.Equal($"{port}", await server.StandardOutput.ReadLineAsync());
            Environment.SetEnvironmentVariable(OnlineServices.RaApiVariable, $"http://127.0.0.1:{port}/API");
            Environment.SetEnvironmentVariable(OnlineServices.UpdateApiVariable, $"http://127.0.0.1:{port}/repos/o/r/releases/latest");

            var found = await OnlineServices.LookupRetroAchievementsAsync(listed, "user", "key");
            Assert.Equal((true, md5, "Test Quest", 42, ""), (found.Found, found.Hash, found.GameTitle, found.AchievementCount, found.Error));
            Assert.EndsWith("/game/1446", found.GamePageUrl);
            var unknown = await OnlineServices.LookupRetroAchievementsAsync(unlisted, "user", "key");
            Assert.Equal((false, ""), (unknown.Found, unknown.Error));
            var noKey = await OnlineServices.LookupRetroAchievementsAsync(listed, "user", "");
            // An empty key gets a 401 from the server, which comes back as Error with Found false
            // rather than as an exception.
            Assert.Equal((false, "RA API returned 401"), (noKey.Found, noKey.Error));

            var update = await OnlineServices.CheckForUpdateAsync("1.0.0");
            // The "v" prefix of the tag is dropped from LatestVersion, and the release URL is
            // built on the server's address.
            Assert.Equal((true, "2.6.0", $"http://127.0.0.1:{port}/releases/tag/v2.6.0", ""),
                (update.HasUpdate, update.LatestVersion, update.ReleaseUrl, update.Error));
            var current = await OnlineServices.CheckForUpdateAsync("2.6.0");
            // When the current version equals the latest one, no update is reported and Error
            // stays empty.
            Assert.Equal((false, ""), (current.HasUpdate, current.Error));
        }
        finally
        {
            Environment.SetEnvironmentVariable(OnlineServices.RaApiVariable, null);
            Environment.SetEnvironmentVariable(OnlineServices.UpdateApiVariable, null);
            server.Kill();
        }
    }
}
