/*
 * Launches programs built from the stubs/ projects through dotnet and collects their standard
 * output and error lines in one thread-safe queue, which WaitForLine polls. BackendFixture uses it
 * to start the Backend program on a free port and blocks until it is listening.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ZenroRia.Tests;

/// <summary>A program of stubs/ run as its own process, with its output lines kept.</summary>
public sealed class StubProcess : IDisposable
{
    private readonly Process _process;

    public StubProcess(string name, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(BuiltFile(name, name + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no line is
        // read without one. A null Data marks the end of a stream and is dropped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public ConcurrentQueue<string> Lines { get; } = new();

    /// <summary>A file in the build output of stubs/{project}, built in the tests' configuration.</summary>
    public static string BuiltFile(string project, string file)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZenroRia.sln"))) dir = dir.Parent!;
        // Takes the configuration from the parent folder's name; for example,
        // …/bin/Release/net10.0/ gives Release.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        return Path.Combine(dir.FullName, "stubs", project, "bin", configuration, "net10.0", file);
    }

    public string WaitForLine(Func<string, bool> match)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; Thread.Sleep(50))
        {
            // Returns the latest matching line, checking every 50 ms for up to 20 s.
            var line = Lines.LastOrDefault(match);
            if (line != null) return line;
        }
        throw new TimeoutException("The stand-in printed no such line:\n" + string.Join("\n", Lines));
    }

    public void Dispose()
    {
        // Kills the whole process tree, not just the dotnet host.
        _process.Kill(true);
        _process.Dispose();
    }
}

public sealed class BackendFixture : IDisposable
{
    public BackendFixture()
    {
        Url = $"http://127.0.0.1:{LoopbackServer.FreePort()}";
        Process = new StubProcess("Backend", "--urls", Url);
        // Blocks until ASP.NET Core's startup line appears, so no test calls the backend before it
        // accepts requests.
        Process.WaitForLine(line => line.Contains("Now listening on"));
    }

    public string Url { get; }
    public StubProcess Process { get; }

    public void Dispose() => Process.Dispose();
}
