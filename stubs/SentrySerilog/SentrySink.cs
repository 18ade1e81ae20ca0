// Stand-in for the Sentry.Serilog package, which is not served here: `WriteTo.Sentry(...)` adds a
// Serilog sink that hands log events to the real Sentry SDK. Entries at or above
// MinimumEventLevel are captured as Sentry events; lower ones at or above MinimumBreadcrumbLevel
// become breadcrumbs.
using Sentry;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog;

public class SentrySerilogOptions : SentryOptions
{
    public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
    public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
    /// <summary>When true, the sink initialises the Sentry SDK with these options.</summary>
    public bool InitializeSdk { get; set; } = true;
}

public static class SentrySinkExtensions
{
    public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
    {
        var options = new SentrySerilogOptions();
        configure(options);
        if (options.InitializeSdk) SentrySdk.Init(options);
        return sinkConfiguration.Sink(new SentrySink(options));
    }
}

internal class SentrySink(SentrySerilogOptions options) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        var message = logEvent.RenderMessage();
        if (logEvent.Level >= options.MinimumEventLevel)
        {
            var sentryEvent = new SentryEvent(logEvent.Exception)
            {
                Message = message,
                Level = logEvent.Level switch
                {
                    LogEventLevel.Fatal => SentryLevel.Fatal,
                    LogEventLevel.Error => SentryLevel.Error,
                    LogEventLevel.Warning => SentryLevel.Warning,
                    LogEventLevel.Information => SentryLevel.Info,
                    _ => SentryLevel.Debug,
                },
            };
            SentrySdk.CaptureEvent(sentryEvent);
        }
        else if (logEvent.Level >= options.MinimumBreadcrumbLevel)
        {
            SentrySdk.AddBreadcrumb(message, level: logEvent.Level switch
            {
                LogEventLevel.Warning => BreadcrumbLevel.Warning,
                LogEventLevel.Information => BreadcrumbLevel.Info,
                _ => BreadcrumbLevel.Debug,
            });
        }
    }
}
