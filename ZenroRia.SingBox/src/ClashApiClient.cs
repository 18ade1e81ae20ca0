using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZenroRia.Core.Models;

namespace ZenroRia.SingBox;

public record TrafficSnapshot(long Up, long Down);

public class ClashConnections
{
    public long UploadTotal { get; set; }
    public long DownloadTotal { get; set; }
}

/// <summary>
/// sing-box's Clash API on 127.0.0.1; port and secret are read from the config on every request,
/// since the connection manager may change the port before each start.
/// </summary>
public class ClashApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly AppConfig _config;
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public ClashApiClient(AppConfig config)
    {
        _config = config;
    }

    /// <summary>GET /traffic: one JSON object {"up":N,"down":N} per line, about once a second.</summary>
    public async IAsyncEnumerable<TrafficSnapshot> StreamTrafficAsync([EnumeratorCancellation] CancellationToken ct)
    {
        using var response = await _http.SendAsync(CreateRequest("/traffic"), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var snapshot = JsonSerializer.Deserialize<TrafficSnapshot>(line, JsonOptions);
            if (snapshot != null) yield return snapshot;
        }
    }

    /// <summary>GET /connections: the upload and download totals.</summary>
    public async Task<ClashConnections?> GetConnectionsAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var response = await _http.SendAsync(CreateRequest("/connections"), cts.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClashConnections>(JsonOptions, cts.Token);
    }

    private HttpRequestMessage CreateRequest(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{_config.ClashApiPort}{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.ClashApiSecret);
        return request;
    }
}
