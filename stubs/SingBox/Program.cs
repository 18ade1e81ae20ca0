// Stand-in for sing-box, the VPN core the client runs (a whole core is not rebuilt here).
// `sing-box run -c <file> [-D <dir>]` reads the config, serves the Clash API at
// experimental.clash_api (secret checked; /traffic streams rates, /connections gives totals),
// prints sing-box-style lines for discovering and connecting to the first server of its lb
// outbound, and `connected GEO: <geo>` when the geo is not "auto", then runs until killed.
// It moves no traffic, so every rate and total it reports is zero.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

string? configPath = null;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "-c") configPath = args[i + 1];
    if (args[i] == "-D") Directory.CreateDirectory(args[i + 1]);
}
if (args.FirstOrDefault() != "run" || configPath == null)
{
    Console.Error.WriteLine("Usage: sing-box run -c <config.json> [-D <dir>]");
    return 2;
}

JsonNode config;
try
{
    config = JsonNode.Parse(File.ReadAllText(configPath))!;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"FATAL[0000] decode config at {configPath}: {ex.Message}");
    return 1;
}

var clashApi = config["experimental"]?["clash_api"];
var controller = (string?)clashApi?["external_controller"] ?? "127.0.0.1:9090";
var secret = (string?)clashApi?["secret"] ?? "";
var listener = new HttpListener();
listener.Prefixes.Add($"http://{controller}/");
listener.Start();
Console.WriteLine($"INFO[0000] clash-api: restful api listening at {controller}");
_ = Task.Run(async () =>
{
    while (true)
    {
        var context = await listener.GetContextAsync();
        _ = Task.Run(() => ServeAsync(context));
    }
});

var lb = config["outbounds"]?.AsArray().FirstOrDefault(o => ((string?)o?["type"])?.EndsWith("-lb") == true);
if (lb != null)
{
    var type = (string)lb["type"]!;
    var tag = (string?)lb["tag"];
    var server = (string?)lb["servers"]?[0] ?? "";
    var geo = (string?)lb["geo"] ?? "auto";
    Console.WriteLine($"INFO[0000] outbound/{type}[{tag}]: discovery started on {server}:{lb["discovery_port"]}");
    Console.WriteLine($"INFO[0000] outbound/{type}[{tag}]: backend found ({server})");
    Console.WriteLine($"INFO[0001] outbound/{type}[{tag}]: connected to backend ({server}) source={tag}");
    if (geo != "auto")
        Console.WriteLine($"INFO[0001] outbound/{type}[{tag}]: connected GEO: {geo}");
}
Console.WriteLine("INFO[0001] sing-box started");

await Task.Delay(Timeout.Infinite);
return 0;

async Task ServeAsync(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        if (secret != "" && context.Request.Headers["Authorization"] != $"Bearer {secret}")
        {
            response.StatusCode = 401;
            await WriteAsync(response, "{\"message\":\"Unauthorized\"}");
        }
        else if (context.Request.Url!.AbsolutePath == "/traffic")
        {
            response.SendChunked = true;
            while (true)
            {
                await WriteAsync(response, "{\"up\":0,\"down\":0}\n");
                await response.OutputStream.FlushAsync();
                await Task.Delay(1000);
            }
        }
        else if (context.Request.Url.AbsolutePath == "/connections")
        {
            await WriteAsync(response, "{\"downloadTotal\":0,\"uploadTotal\":0,\"connections\":[]}");
        }
        else
        {
            response.StatusCode = 404;
        }
        response.Close();
    }
    catch (Exception)
    {
        // The client went away.
        response.Abort();
    }
}

static Task WriteAsync(HttpListenerResponse response, string text) =>
    response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask();
