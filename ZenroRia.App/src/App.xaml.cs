using H.NotifyIcon;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Sentry;
using ZenroRia.Core.Models;
using ZenroRia.Core.Services;
using ZenroRia.Core.Services.Api;
using ZenroRia.Core.Services.Auth;
using ZenroRia.Core.Services.Storage;
using ZenroRia.SingBox;
using ZenroRia.App.Services;
using ZenroRia.App.ViewModels;
using ZenroRia.App.Views;
using Serilog;

namespace ZenroRia.App;

public partial class App : Application
{
    /// <summary>
    /// Built in OnStartup only by the first instance; stays null in a process that exits as a
    /// second instance, and OnExit allows for that.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Last deep link seen, from the launch arguments or from the pipe; ConsumePendingDeepLink
    /// hands it out once.
    /// </summary>
    private string? _pendingDeepLinkUri;
    /// <summary>
    /// Held for the whole life of the first instance so later launches find the name taken; null in
    /// a second instance, so OnExit skips the release.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Being non-null also marks that OnSignedIn has already run, which is what its early return
    /// checks.
    /// </summary>
    private TrayIconManager? _trayIconManager;
    /// <summary>
    /// Cancelled in OnExit to end the pipe listener loop.
    /// </summary>
    private CancellationTokenSource? _pipeCts;
    /// <summary>
    /// The server in the first instance and the client in a second instance both open this name, so
    /// the two must match.
    /// </summary>
    private const string IpcPipeName = "ZenroRia_IPC_F47AC10B";
    /// <summary>
    /// Raised on the UI thread, either from OnStartup or through the dispatcher in the pipe
    /// listener.
    /// </summary>
    public event EventHandler<string>? DeepLinkReceived;

    /// <summary>
    /// Set from the host right after it is built; reading it before that gives null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// The order of steps matters: Sentry comes before Serilog because the Sentry sink does not
    /// initialise the SDK, the exception handlers come before the host, and the host is started
    /// before anything is resolved from Services.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // crash.log sits under local app data next to the logs folder and is written with plain
        // appends, independent of Serilog.
        var crashPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenroRia", "crash.log");
        Directory.CreateDirectory(Path.GetDirectoryName(crashPath)!);

        File.AppendAllText(crashPath, $"[{DateTime.Now:O}] OnStartup entered\n");

        try
        {
            base.OnStartup(e);

            File.AppendAllText(crashPath, $"[{DateTime.Now:O}] base.OnStartup OK\n");

            // Single-instance check — if a second instance launches (e.g. zenroria:// deep link),
            // forward the URI via IPC pipe and exit this instance.
            _singleInstanceMutex = new Mutex(true, "ZenroRia_SingleInstance_F47AC10B", out var isFirstInstance);
            var deepLinkArg = e.Args.Length > 0 ? e.Args[0] : null;

            if (!isFirstInstance)
            {
                // Forward deep link URI to the running first instance via named pipe
                if (deepLinkArg != null && deepLinkArg.StartsWith("zenroria://"))
                {
                    File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Forwarding deep link to first instance: {deepLinkArg}\n");
                    TryForwardToFirstInstance(deepLinkArg);
                }
                else
                {
                    // Normal second launch — ask first instance to bring MainWindow to foreground
                    File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Requesting window activation via IPC\n");
                    // Any other launch, including one with no arguments, sends the fixed
                    // ACTIVATE_WINDOW line that the pipe listener recognises.
                    TryForwardToFirstInstance("ACTIVATE_WINDOW");
                }
                
                File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Another instance running — exiting\n");
                // This instance does not own the mutex, so it must not release it on exit
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                // Shutdown still leads to OnExit, where the null mutex, host and tray icon leave
                // only the Sentry and Serilog flushes to run.
                Shutdown();
                return;
            }

            // Initialize Sentry ONCE at top-level (not in host builder — avoid double init)
            InitSentry();
            File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Sentry initialized\n");

            // Configure Serilog logging (with Sentry sink for production error reporting)
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    GetLogPath(),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Sentry(o =>
                {
                    o.Dsn = "https://public-key-placeholder@sentry.zenroria.example/1";
                    // Information and higher become breadcrumbs attached to later events; only
                    // Error and Fatal are sent as events of their own.
                    o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Information;
                    o.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
                    o.InitializeSdk = false; // Already init'd above, don't re-init
                })
                .CreateLogger();

            // From here Log writes to a daily file, keeping the seven newest. Each file is capped
            // at 1024*1024*1024 = 1,073,741,824 bytes, after which Serilog stops writing until the
            // next day's file. Log also forwards to Sentry.
            File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Serilog configured (with Sentry sink)\n");

            // Global exception handlers
            DispatcherUnhandledException += (s, args) =>
            {
                Serilog.Log.Error(args.Exception, "Unhandled WPF exception");
                Sentry.SentrySdk.CaptureException(args.Exception, scope => scope.SetTag("exception.source", "DispatcherUnhandled"));
                // Blocks the UI thread for up to two seconds so the event is sent before anything
                // else happens.
                Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
                File.AppendAllText(crashPath, $"[{DateTime.Now:O}] DispatcherUnhandled: {args.Exception}\n");
                // Marks the exception handled, so the dispatcher keeps running instead of ending
                // the process.
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject may be an object that is not an Exception, which gives null
                // here; the log entry and the flushes still happen.
                var ex = args.ExceptionObject as Exception;
                Serilog.Log.Fatal(ex, "AppDomain unhandled exception (terminating={Terminating})", args.IsTerminating);
                if (ex != null)
                {
                    Sentry.SentrySdk.CaptureException(ex, scope =>
                    {
                        scope.SetTag("exception.source", "AppDomain.UnhandledException");
                        scope.SetTag("terminating", args.IsTerminating.ToString());
                        scope.Level = Sentry.SentryLevel.Fatal;
                    });
                }
                // This handler cannot stop a terminating crash, so Sentry and Serilog are flushed
                // synchronously. CloseAndFlush leaves later Log calls with no sink, which is why
                // crash.log is appended directly as the last step.
                Sentry.SentrySdk.FlushAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
                Serilog.Log.CloseAndFlush();
                File.AppendAllText(crashPath, $"[{DateTime.Now:O}] AppDomainUnhandled: {ex}\n");
            };
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                Serilog.Log.Error(args.Exception, "Unobserved task exception");
                Sentry.SentrySdk.CaptureException(args.Exception, scope => scope.SetTag("exception.source", "UnobservedTaskException"));
                // Marks the exception observed once it is reported, so the runtime takes no
                // further action on it.
                args.SetObserved();
            };

            // Build host with DI
            _host = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureServices((context, services) =>
                {
                    // Configuration
                    services.AddSingleton<AppConfig>(_ => AppConfig.Load());

                    // Secure storage
                    services.AddSingleton<ISecureStorage, DpapiSecureStorage>();

                    // Core services
                    services.AddSingleton<SessionManager>();
                    services.AddSingleton<TokenManager>();
                    services.AddSingleton<IZenroRiaApi, ZenroRiaApiClient>();
                    services.AddSingleton<TelegramAuthService>();
                    services.AddSingleton<GoogleAuthService>();
                    services.AddSingleton<EmailAuthService>();
                    // The desktop client ID wins when configured; an empty or null one falls back
                    // to the web client ID. AppConfig comes from its singleton factory, so it is
                    // loaded once, on first resolve.
                    services.AddSingleton<GoogleOAuthHelper>(sp =>
                    {
                        var config = sp.GetRequiredService<AppConfig>();
                        return new GoogleOAuthHelper(
                            !string.IsNullOrEmpty(config.GoogleDesktopClientId)
                                ? config.GoogleDesktopClientId
                                : config.GoogleWebClientId);
                    });

                    // sing-box integration
                    services.AddSingleton<ISingBoxManager, SingBoxRunner>();
                    services.AddSingleton<ClashApiClient>();
                    services.AddSingleton<VpnConnectionManager>();

                    // UI
                    services.AddSingleton<TrayIconManager>();

                    // ViewModels
                    services.AddTransient<LoginViewModel>();
                    services.AddTransient<MainViewModel>();
                    services.AddTransient<HomeViewModel>();
                    services.AddTransient<ServersViewModel>();
                    services.AddTransient<AccountViewModel>();
                    services.AddTransient<AppSettingsViewModel>();
                    services.AddTransient<StatisticsViewModel>();

                    // Views
                    services.AddTransient<LoginWindow>();
                    // Windows and view models are transient, so every resolve builds a new
                    // instance; OnSessionExpired relies on this to get a fresh LoginWindow.
                    services.AddTransient<MainWindow>();
                })
                .Build();

            File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Host built\n");

            // Published before StartAsync, so the static accessor is ready for everything below,
            // including the handlers that OnSignedIn attaches.
            Services = _host.Services;

            await _host.StartAsync();

            File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Host started\n");

            // Start IPC pipe server — allows second instances to forward deep link URIs
            StartIpcPipeServer();

            // Register zenroria:// protocol handler in HKCU (no admin required)
            RegisterProtocolHandler();

            // Handle deep link from initial launch
            if (deepLinkArg != null && deepLinkArg.StartsWith("zenroria://"))
            {
                // Stored before the event is raised because no window exists yet to receive it; a
                // window created later can still fetch the link through ConsumePendingDeepLink.
                _pendingDeepLinkUri = deepLinkArg;
                HandleDeepLink(deepLinkArg);
            }

            // Try to restore session
            var sessionManager = Services.GetRequiredService<SessionManager>();
            // IsLoggedIn is read right after this restore attempt and decides which window opens.
            await sessionManager.TryRestoreSessionAsync();

            File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Session restored. LoggedIn={sessionManager.IsLoggedIn}\n");

            if (sessionManager.IsLoggedIn)
            {
                // Runs before the main window is resolved, so the tray icon exists even when
                // --minimized keeps the window hidden.
                OnSignedIn();

                var mainWindow = Services.GetRequiredService<MainWindow>();
                
                // With --minimized the window is still constructed, and so is listed in Windows
                // for ActivateMainWindow, but it is not shown.
                var startMinimized = e.Args.Contains("--minimized");
                if (!startMinimized)
                {
                    mainWindow.Show();
                }
                File.AppendAllText(crashPath, $"[{DateTime.Now:O}] MainWindow created (minimized={startMinimized})\n");
                File.AppendAllText(crashPath, $"[{DateTime.Now:O}] Power-state handler registered\n");
            }
            else
            {
                var loginWindow = Services.GetRequiredService<LoginWindow>();
                loginWindow.Show();
                File.AppendAllText(crashPath, $"[{DateTime.Now:O}] LoginWindow shown\n");
            }
        }
        catch (Exception ex)
        {
            // The failure goes to crash.log first, then to Serilog, which is flushed so the entry
            // reaches disk before the rethrow.
            File.AppendAllText(crashPath, $"[{DateTime.Now:O}] FATAL: {ex}\n");
            Serilog.Log.Fatal(ex, "Fatal error in OnStartup");
            Serilog.Log.CloseAndFlush();
            throw;
        }
    }

    /// <summary>
    /// Also reached through a second instance's Shutdown, where the tray icon, pipe source, mutex
    /// and host are all null and those steps are skipped.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Dispose tray icon first (prevents ghost icon)
        _trayIconManager?.Dispose();

        // Stop pipe server
        _pipeCts?.Cancel();
        _pipeCts?.Dispose();

        // Release single-instance mutex
        _singleInstanceMutex?.ReleaseMutex();
        // ReleaseMutex has to run on the thread that acquired the mutex; both this and the
        // constructor call in OnStartup run on the UI thread.
        _singleInstanceMutex?.Dispose();

        // Stop sing-box before exit. OnExit waits for it, since the process ends once this
        // returns; the stop runs off the UI thread, which this wait blocks.
        var singBox = _host?.Services.GetService<ISingBoxManager>();
        if (singBox != null) Task.Run(singBox.StopAsync).GetAwaiter().GetResult();
        // Disposed only after the stop completes, so the container's singletons are torn down only
        // once sing-box is down.
        _host?.Dispose();

        // Flush pending Sentry events with a short timeout
        SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        // Close comes after the flush, so queued events get up to two seconds to leave first.
        Sentry.SentrySdk.Close();

        // Serilog closes last, so anything logged during the steps above still reaches the file.
        Serilog.Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Shows the tray icon and attaches the resume and expiry handlers, once per run, for a
    /// session restored at startup or signed in at the login window.
    /// </summary>
    internal void OnSignedIn()
    {
        // A new sign-in after an expiry returns here, so PowerModeChanged and SessionExpired never
        // get duplicate handlers and TrayIconManager is initialised only once.
        if (_trayIconManager != null) return;

        // Show tray icon
        _trayIconManager = Services.GetRequiredService<TrayIconManager>();
        _trayIconManager.Initialize();

        // Handle system resume from sleep/hibernation
        var sessionManager = Services.GetRequiredService<SessionManager>();
        var vpnManager = Services.GetRequiredService<VpnConnectionManager>();
        // The lambda captures the two singletons. SystemEvents is static, so this handler stays
        // attached for the life of the process.
        SystemEvents.PowerModeChanged += (s, args) => OnPowerModeChanged(vpnManager, sessionManager, args);

        // Session expired → stop VPN, then show login and close main window
        sessionManager.SessionExpired += OnSessionExpired;
    }

    /// <summary>
    /// Called on the UI thread by the pipe listener. It does nothing when no MainWindow exists, as
    /// while only the login window is open.
    /// </summary>
    internal void ActivateMainWindow()
    {
        try
        {
            var mainWindow = Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow != null)
            {
                mainWindow.Show();
                mainWindow.Activate();
                mainWindow.Focus();
                // Brings a minimised window back to normal size, since Show and Activate alone
                // leave it minimised.
                mainWindow.WindowState = WindowState.Normal;
                Serilog.Log.Information("Main window activated");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to activate main window");
        }
    }

    /// <summary>
    /// Only Resume is acted on; suspend and status changes fall through. The work moves to the
    /// thread pool, so the system event's raiser returns at once.
    /// </summary>
    private void OnPowerModeChanged(VpnConnectionManager vpnManager, SessionManager sessionManager, PowerModeChangedEventArgs args)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (args.Mode == PowerModes.Resume)
                {
                    Log.Information("System resumed from sleep — checking VPN state");
                    // Wait for network stack to initialize after wake
                    await Task.Delay(2000);
                    // Refresh token before attempting reconnect
                    if (!await sessionManager.EnsureFreshTokenAsync(TimeSpan.FromMinutes(5)))
                    {
                        Log.Warning("Skipping post-resume reconnect — session expired");
                        return;
                    }
                    // If VPN was connected, connecting or in error, reconnect
                    if (vpnManager.CurrentState == Core.Models.ConnectionState.Connected ||
                        vpnManager.CurrentState == Core.Models.ConnectionState.Connecting ||
                        vpnManager.CurrentState == Core.Models.ConnectionState.Error)
                    {
                        // Error counts as worth a retry, so a connection that had failed before
                        // sleep is attempted again; a Disconnected state is left alone.
                        Log.Information("Attempting to reconnect VPN after system resume");
                        await vpnManager.ConnectAsync(null, true, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Caught here because the task is discarded; otherwise the exception would surface
                // only as an unobserved task exception.
                Log.Warning(ex, "Error handling system resume");
            }
        });
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the work below is queued to the dispatcher, and
    /// each step has its own try so one failure does not skip the rest.
    /// </summary>
    private void OnSessionExpired(object? sender, SessionExpiredEventArgs args)
    {
        Log.Warning("SessionExpired event received: {Reason}", args.Reason);

        // Dispatch to UI thread: stop VPN, show login window, then close main window.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            // 1) Stop VPN immediately — traffic must stop on session loss
            try
            {
                // GetService rather than GetRequiredService, so a missing manager just skips the
                // stop.
                var vpnManager = Services.GetService<VpnConnectionManager>();
                if (vpnManager != null)
                {
                    await vpnManager.DisconnectAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to stop VPN on session expiry");
            }

            // 2) Show LoginWindow (user will re-auth)
            try
            {
                var loginWindow = Services.GetRequiredService<LoginWindow>();
                loginWindow.Show();
                loginWindow.Activate();
                // MessageBox.Show is modal, so the main window closes only after the user
                // dismisses it. Its empty catch keeps a message-box failure from being logged as a
                // LoginWindow failure.
                try { MessageBox.Show(args.Reason, "Session expired", MessageBoxButton.OK, MessageBoxImage.Information); } catch { }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to show LoginWindow on session expiry");
            }

            // 3) Close MainWindow via ForceClose
            foreach (Window w in Current.Windows)
            {
                // When step 2 succeeded, the login window is already open as the main window
                // closes, so the application never passes through a moment with no window.
                if (w is MainWindow mw)
                {
                    // Each MainWindow found gets its own try, so one failing ForceClose does not
                    // stop the others.
                    try { mw.ForceClose(); } catch (Exception ex) { Log.Warning(ex, "MainWindow ForceClose failed"); }
                }
            }
        }));
    }

    /// <summary>
    /// Both callers run this on the UI thread, so subscribers can touch the UI directly.
    /// </summary>
    private void HandleDeepLink(string uri)
    {
        Log.Information("Deep link received: {Uri}", uri);
        // Kept even when a subscriber handles the event, until ConsumePendingDeepLink clears it.
        _pendingDeepLinkUri = uri;
        DeepLinkReceived?.Invoke(this, uri);
    }
    private void StartIpcPipeServer()
    {
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        IpcPipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    // Cancelling _pipeCts in OnExit throws OperationCanceledException here, which
                    // ends the loop.
                    await server.WaitForConnectionAsync(token);

                    using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                    // Only the first line is read, matching the single line
                    // TryForwardToFirstInstance writes.
                    var message = await reader.ReadLineAsync();

                    if (!string.IsNullOrEmpty(message))
                    {
                        if (message == "ACTIVATE_WINDOW")
                        {
                            // Second instance requested window activation — bring MainWindow forward
                            Log.Information("IPC: window activation requested from second instance");
                            // Awaited, so the next connection is accepted only after the UI work
                            // finishes.
                            await Dispatcher.InvokeAsync(() => ActivateMainWindow());
                        }
                        else if (message.StartsWith("zenroria://"))
                        {
                            Log.Information("IPC: deep link received from second instance: {Uri}", message);
                            await Dispatcher.InvokeAsync(() => HandleDeepLink(message));
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "IPC pipe server error — will retry");
                    // Waits half a second before recreating the pipe, so a repeating failure does
                    // not spin the loop.
                    await Task.Delay(500, token).ConfigureAwait(false);
                }
            }
        }, token);
    }

    /// <summary>
    /// Connect to the running first instance's named pipe and send the URI.
    /// Times out after 2 seconds.
    /// </summary>
    private static void TryForwardToFirstInstance(string uri)
    {
        // Runs in the second instance before it shuts down. A timeout or a missing server throws
        // into the catch. The failure goes to crash.log because Serilog is never configured in
        // that process.
        try
        {
            using var client = new NamedPipeClientStream(".", IpcPipeName, PipeDirection.Out);
            client.Connect(timeout: 2000);
            // leaveOpen leaves the pipe to its own using. The writer is declared later, so it is
            // disposed first.
            using var writer = new StreamWriter(client, System.Text.Encoding.UTF8, leaveOpen: true);
            writer.WriteLine(uri);
            // Pushes the line into the pipe before the writer and client are disposed.
            writer.Flush();
        }
        catch (Exception ex)
        {
            File.AppendAllText(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenroRia", "crash.log"),
                $"[{DateTime.Now:O}] IPC forward failed: {ex.Message}\n");
        }
    }

    /// <summary>Returns the pending deep link URI, if any, and clears it.</summary>
    public string? ConsumePendingDeepLink()
    {
        // A second call returns null until a new link arrives.
        var uri = _pendingDeepLinkUri;
        _pendingDeepLinkUri = null;
        return uri;
    }

    /// <summary>
    /// Registers the zenroria:// protocol handler in HKCU (no admin required).
    /// Windows launches the executable with the URI as %1, which hits the single-instance path above.
    /// </summary>
    private void RegisterProtocolHandler()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            // Environment.ProcessPath can be null or blank, in which case nothing is registered.
            if (string.IsNullOrWhiteSpace(exePath)) return;

            // Rewritten on every first-instance launch, so the command follows the path of the
            // executable that is running now.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\zenroria");
            if (key == null) return;

            // The "URL Protocol" value, even when empty, is what makes Windows treat the zenroria
            // key as a URL scheme.
            key.SetValue("", "URL:ZenroRia Protocol");
            key.SetValue("URL Protocol", "");
            using var defaultIcon = key.CreateSubKey("DefaultIcon");
            defaultIcon?.SetValue("", exePath);
            using var shell = key.CreateSubKey(@"shell\open\command");
            // %1 is quoted so the URI arrives as one argument, which OnStartup reads as e.Args[0].
            shell?.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            // A registration failure is logged and startup carries on.
            Serilog.Log.Warning(ex, "Failed to register zenroria:// protocol handler");
        }
    }

    private static void InitSentry()
    {
        SentrySdk.Init(options =>
        {
            options.Dsn = "https://public-key-placeholder@sentry.zenroria.example/1";

            const string sharedRelease = "0.4.6-rc.1";
            if (!string.IsNullOrEmpty(sharedRelease))
            {
                options.Release = $"zenroria-windows@{sharedRelease}";
            }
            options.Environment = "production";
            options.Debug = false;
            options.AutoSessionTracking = true;
            // About one transaction in five is sampled for performance tracing.
            options.TracesSampleRate = 0.2;
            options.MaxBreadcrumbs = 100;
            options.AttachStacktrace = true;

            // Returning null drops the event, so cancellations are never reported as errors.
            options.SetBeforeSend((sentryEvent, hint) =>
            {
                var ex = sentryEvent.Exception;
                if (ex is TaskCanceledException or OperationCanceledException)
                    return null;
                return sentryEvent;
            });

            options.DefaultTags["platform"] = "windows";
            // The OS architecture as text, for example X64 or Arm64.
            options.DefaultTags["arch"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        });
    }

    /// <summary>
    /// Creates the logs folder before the path is handed to the file sink; an existing folder is
    /// left as it is.
    /// </summary>
    private static string GetLogPath()
    {
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenroRia", "logs");

        Directory.CreateDirectory(logDir);
        // The trailing hyphen is where Serilog's daily rolling inserts the date, giving names like
        // zenroria-yyyyMMdd.log.
        return Path.Combine(logDir, "zenroria-.log");
    }
}
