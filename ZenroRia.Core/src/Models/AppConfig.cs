/*
 * Builds the application settings at startup. It begins from built-in defaults and creates the
 * local data, config and log folders. It then copies key=value lines from a .env file into the
 * process environment and overrides each setting from ZENRORIA_* variables. Because the .env
 * values are written into the environment before any lookup, a .env entry replaces a system
 * variable of the same name. If no sing-box path was given, the first existing candidate file is
 * used, or else the bare file name.
 */
namespace ZenroRia.Core.Models;

public class AppConfig
{
    // URL-резолвинг. Основной Auth-домен и список резервных.
    public string AuthDomain { get; set; } = "https://auth.example";
    public List<string> AuthBackupDomains { get; set; } = ["https://auth-backup.example"];

    // Доступные LB-ноды и порт discovery.
    public List<string> LbDomains { get; set; } = ["lb.example"];
    public int DiscoveryPort { get; set; } = 443;

    public string TelegramBotUsername { get; set; } = "";
    // OAuth desktop клиенты.
    public string GoogleWebClientId { get; set; } = "";
    public string GoogleDesktopClientId { get; set; } = "";
    public string AppleClientId { get; set; } = "";
    public string DeepLinkScheme { get; set; } = "zenroria";

    // sing-box путь и рабочие директории.
    // sing-box.exe ищется рядом с приложением, затем в data dir,
    // затем в Program Files. Если не найден — берётся "sing-box.exe" (PATH).
    public string SingBoxPath { get; set; } = "";
    public string DataDirectory { get; set; } = "";
    public string ConfigDirectory { get; set; } = "";
    public string LogDirectory { get; set; } = "";

    // Clash API для управления sing-box.
    // Секрет генерируется случайно при каждом запуске, если не задан в env.
    public int ClashApiPort { get; set; } = 9090;
    public string ClashApiSecret { get; set; } = "";

    public string Environment { get; set; } = "production";
    public bool DebugMode { get; set; }

    public static AppConfig Load()
    {
        var config = new AppConfig();

        // Пути к директориям данных.
        var appData = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "ZenroRia");

        config.DataDirectory   = appData;
        config.ConfigDirectory = Path.Combine(appData, "config");
        config.LogDirectory    = Path.Combine(appData, "logs");

        // CreateDirectory does nothing for a folder that already exists, so Load can run on every
        // start.
        Directory.CreateDirectory(config.DataDirectory);
        Directory.CreateDirectory(config.ConfigDirectory);
        Directory.CreateDirectory(config.LogDirectory);

        // Загрузка .env из директории с exe или рабочей директории.
        var envFile = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env"),
            Path.Combine(Directory.GetCurrentDirectory(), ".env"),
        }.FirstOrDefault(File.Exists);

        // The exe folder is checked before the working directory, and only the first .env found is
        // read.
        if (envFile is not null)
        {
            foreach (var line in File.ReadAllLines(envFile))
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;
                var idx = trimmed.IndexOf('=');
                // Skips lines with no '=' or an empty key, such as "=x".
                if (idx <= 0) continue;
                var key = trimmed[..idx].Trim();
                // Splitting at the first '=' turns "A=b=c" into key A with value "b=c". Quote
                // characters are stripped from both ends, so 'x' becomes x.
                var val = trimmed[(idx + 1)..].Trim().Trim('"', '\'');
                // An empty value removes the variable, so the later lookup falls back to the
                // default.
                System.Environment.SetEnvironmentVariable(key, val);
            }
        }

        // Применяем переменные окружения (из .env и/или системных).
        config.AuthDomain = GetEnv("ZENRORIA_AUTH_DOMAIN", config.AuthDomain);

        var backupDomains = GetEnv("ZENRORIA_AUTH_BACKUP_DOMAINS", "");
        // An empty or absent variable keeps the default list instead of clearing it.
        if (!string.IsNullOrEmpty(backupDomains))
            config.AuthBackupDomains = ParseList(backupDomains);

        var lbDomains = GetEnv("ZENRORIA_LB_DOMAINS", "");
        if (!string.IsNullOrEmpty(lbDomains))
            config.LbDomains = ParseList(lbDomains);

        // A missing or non-numeric port keeps the current value.
        config.DiscoveryPort = int.TryParse(GetEnv("ZENRORIA_DISCOVERY_PORT", ""), out var dp) ? dp : config.DiscoveryPort;
        config.TelegramBotUsername    = GetEnv("ZENRORIA_TELEGRAM_BOT_USERNAME", config.TelegramBotUsername);
        config.GoogleWebClientId      = GetEnv("ZENRORIA_GOOGLE_WEB_CLIENT_ID", config.GoogleWebClientId);
        config.GoogleDesktopClientId  = GetEnv("ZENRORIA_GOOGLE_DESKTOP_CLIENT_ID", config.GoogleDesktopClientId);
        config.AppleClientId          = GetEnv("ZENRORIA_APPLE_CLIENT_ID", config.AppleClientId);
        config.DeepLinkScheme         = GetEnv("ZENRORIA_DEEP_LINK_SCHEME", config.DeepLinkScheme);
        config.SingBoxPath            = GetEnv("ZENRORIA_SINGBOX_PATH", config.SingBoxPath);

        // Clash API: порт из env или 9090; секрет из env или новый при каждом запуске.
        config.ClashApiPort   = int.TryParse(GetEnv("ZENRORIA_CLASH_API_PORT", ""), out var cp) ? cp : 9090;
        // The default secret is the 32-hex-digit "N" GUID cut to its first 16 characters. It is
        // computed even when the variable is set and differs on every call.
        config.ClashApiSecret = GetEnv("ZENRORIA_CLASH_API_SECRET", Guid.NewGuid().ToString("N")[..16]);

        config.Environment  = GetEnv("ZENRORIA_ENV", config.Environment);
        // Only the text "true", in any letter case, enables debug; "1" or "yes" leave it off.
        config.DebugMode    = GetEnv("ZENRORIA_DEBUG", "false").Equals("true", StringComparison.OrdinalIgnoreCase);

        // Ищем sing-box.exe: рядом с приложением → data dir → Program Files.
        if (string.IsNullOrEmpty(config.SingBoxPath))
        {
            // Checked in order: the exe folder, the data folder's bin, then ProgramFiles\ZenroRia.
            var candidates = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe"),
                Path.Combine(appData, "bin", "sing-box.exe"),
                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "ZenroRia", "sing-box.exe"),
            };
            // The bare name leaves the OS to resolve the file through PATH when the process is
            // launched.
            config.SingBoxPath = candidates.FirstOrDefault(File.Exists) ?? "sing-box.exe";
        }

        return config;
    }

    private static string GetEnv(string key, string defaultValue) =>
        System.Environment.GetEnvironmentVariable(key) ?? defaultValue;

    /// <summary>
    /// Trimming happens before empty entries are removed, so "a, ,b," yields ["a","b"].
    /// </summary>
    private static List<string> ParseList(string csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? []
            : [.. csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
}
