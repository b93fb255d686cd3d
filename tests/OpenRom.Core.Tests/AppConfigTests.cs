namespace OpenRom.Core.Tests;

/// <summary>config.json, OPENROM_CONFIG_DIR and tool lookup; these change process-wide state.</summary>
[Collection("AppConfig")]
public sealed class AppConfigTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose()
    {
        AppConfig.ConfigDirectoryOverride = TestSetup.ConfigDir;
        _dir.Dispose();
    }

    [Fact]
    public void ConfigJsonSetsToolPathsAndEveryToolKeyIsPresent()
    {
        var missing = Path.Combine(_dir.Root, "nowhere", "chdman.exe");
        AppConfig.ConfigDirectoryOverride = _dir.Root;
        File.WriteAllText(AppConfig.ConfigFile, $"{{\"chdman\": \"{missing.Replace("\\", "\\\\")}\", \"maxcso\": \"rel/missing.exe\", \"retries\": 5}}");

        var config = AppConfig.LoadConfig();

        Assert.Equal(("", "5"), (config["nkit"], config["retries"]));
        Assert.Equal(missing, AppConfig.GetToolPath("chdman"));
        Assert.Equal(AppConfig.GetDefaultBundledPath("maxcso"), AppConfig.GetToolPath("maxcso"));
        Assert.EndsWith("maxcso.exe", AppConfig.GetToolPath("maxcso"));

        config["xdelta3"] = "/opt/tools/xdelta3";
        Assert.True(AppConfig.SaveConfig(config));
        Assert.Equal("/opt/tools/xdelta3", AppConfig.LoadConfig()["xdelta3"]);
    }

    [Fact]
    public void EnvironmentVariableChoosesTheFolderAndLoggerWritesADailyLog()
    {
        var folder = Path.Combine(_dir.Root, "from-env");
        AppConfig.ConfigDirectoryOverride = null;
        Environment.SetEnvironmentVariable(AppConfig.ConfigDirectoryVariable, folder);
        try
        {
            Assert.Equal(Path.Combine(folder, "config.json"), AppConfig.ConfigFile);
            Logger.Log("hello log");
            var log = Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), "openrom_*.log"));
            Assert.Contains("] hello log", File.ReadAllText(log));
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppConfig.ConfigDirectoryVariable, null);
        }
    }
}
