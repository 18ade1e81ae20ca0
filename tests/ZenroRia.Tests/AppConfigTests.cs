/*
 * Tests for AppConfig.Load, run with the current directory set to a fresh temporary folder so that
 * only the .env file written by the test is found there. Each test sets ZENRORIA_* variables,
 * loads the config, then checks how values are parsed, how bad numbers fall back to defaults and
 * which defaults apply when nothing is set. Environment variables and the current directory are
 * process-wide, so LoadIn puts both back after every load.
 */
using ZenroRia.Core.Models;

namespace ZenroRia.Tests;

public class AppConfigTests
{
    /// <summary>
    /// Every variable a test may set; LoadIn clears each of them afterwards so that no value
    /// carries over into the next load.
    /// </summary>
    private static readonly string[] Keys =
    [
        "ZENRORIA_AUTH_DOMAIN", "ZENRORIA_AUTH_BACKUP_DOMAINS", "ZENRORIA_LB_DOMAINS", "ZENRORIA_DISCOVERY_PORT",
        "ZENRORIA_SINGBOX_PATH", "ZENRORIA_CLASH_API_PORT", "ZENRORIA_CLASH_API_SECRET", "ZENRORIA_DEBUG",
    ];

    /// <summary>
    /// Writes the optional .env text into a new temporary folder, sets the given variables, and
    /// loads with that folder as the current directory. The finally block restores the old
    /// directory and clears all Keys, even when Load throws.
    /// </summary>
    private static AppConfig LoadIn(string? envFile, params (string Key, string Value)[] variables)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var cwd = Directory.GetCurrentDirectory();
        if (envFile != null) File.WriteAllText(Path.Combine(dir, ".env"), envFile);
        foreach (var (key, value) in variables) Environment.SetEnvironmentVariable(key, value);
        try
        {
            Directory.SetCurrentDirectory(dir);
            return AppConfig.Load();
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            foreach (var key in Keys) Environment.SetEnvironmentVariable(key, null);
        }
    }

    [Fact]
    public void EnvFileOverridesVariablesAndIsParsedLineByLine()
    {
        var config = LoadIn("""
            # comment
            ZENRORIA_AUTH_DOMAIN="http://127.0.0.1:5000"
            ZENRORIA_AUTH_BACKUP_DOMAINS= a.example , ,b.example
            =skipped
            no equals sign
            ZENRORIA_SINGBOX_PATH='/opt/sing box/sing-box'
            ZENRORIA_CLASH_API_SECRET=a=b
            """,
            ("ZENRORIA_AUTH_DOMAIN", "https://system.example"));

        Assert.Equal("http://127.0.0.1:5000", config.AuthDomain);
        // The entries are trimmed and the empty one between the two commas is dropped.
        Assert.Equal(["a.example", "b.example"], config.AuthBackupDomains);
        Assert.Equal("/opt/sing box/sing-box", config.SingBoxPath);
        // Only the first '=' splits key from value, so the rest stays part of the secret.
        Assert.Equal("a=b", config.ClashApiSecret);
        Assert.Equal(Path.Combine(config.DataDirectory, "config"), config.ConfigDirectory);
        Assert.True(Directory.Exists(config.LogDirectory));
    }

    [Fact]
    public void VariablesSetListsPortsAndDebugFlag()
    {
        var config = LoadIn(null,
            ("ZENRORIA_LB_DOMAINS", ",,"),
            ("ZENRORIA_DISCOVERY_PORT", "70000"),
            ("ZENRORIA_CLASH_API_PORT", "nine"),
            ("ZENRORIA_DEBUG", "TRUE"));

        Assert.Empty(config.LbDomains);
        // No backup-domain variable was set, so this is the built-in default list.
        Assert.Equal(["https://auth-backup.example"], config.AuthBackupDomains);
        // 70000 is outside the TCP range but is still accepted as given.
        Assert.Equal(70000, config.DiscoveryPort);
        // "nine" does not parse as a number, so the port falls back to 9090.
        Assert.Equal(9090, config.ClashApiPort);
        // With no secret set, a 16-character one is generated.
        Assert.Equal(16, config.ClashApiSecret.Length);
        Assert.True(config.DebugMode);
        Assert.Equal("sing-box.exe", config.SingBoxPath);

        var other = LoadIn(null, ("ZENRORIA_DEBUG", "1"), ("ZENRORIA_DISCOVERY_PORT", "x"), ("ZENRORIA_CLASH_API_PORT", "9191"));
        // The debug flag accepts "TRUE" in any case, but "1" does not count as true.
        Assert.False(other.DebugMode);
        Assert.Equal(443, other.DiscoveryPort);
        Assert.Equal(9191, other.ClashApiPort);
        // The two loads produce different secrets, so a new one is made on each load.
        Assert.NotEqual(config.ClashApiSecret, other.ClashApiSecret);
    }
}
