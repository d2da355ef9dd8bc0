using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using GameScan.App.Updates;
using GameScan.App.ViewModels;
using GameScan.Core;
using GameScan.Core.Api;
using GameScan.Core.Auth;
using GameScan.Core.Configuration;
using GameScan.Core.Detection;
using Microsoft.Win32;

namespace GameScan.App;

/// <summary>The application: wires the core to its view models and the network.</summary>
public partial class App : Application, IDisposable
{
    /// <summary>
    /// Both are created in startup and released together in Dispose; either stays null when
    /// settings fail to load, so disposal has to tolerate null.
    /// </summary>
    private HttpClient? _http;
    private AuthSessionBase? _session;

    /// <inheritdoc/>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        // Any failure other than SettingsException is not caught here and ends up at the
        // unhandled-exception handler once it is wired.
        GameScanSettings settings;
        try
        {
            // The installed settings and an optional local copy next to them.
            var paths = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                Path.Combine(AppContext.BaseDirectory, "appsettings.Local.json"),
            };

            // Later paths override earlier ones, so the local copy wins over the
            // installed file; environment variables are passed in as a lookup.
            settings = GameScanSettings.Load(paths, Environment.GetEnvironmentVariable);
        }
        catch (SettingsException problem)
        {
            // This happens before anything is on screen, so a message box is the only way to say it.
            MessageBox.Show(problem.Message, "GameScan", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(exitCode: 2);
            return;
        }

        // Three parts only, for example "1.4.2"; "0.0.0" when the assembly carries no version.
        var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        // One client serves both sign-in and the catalog API, so this 60-second timeout applies to
        // every request.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"AlviLia-GameScan/{version}");

        var store = new ProtectedSessionStore();
        // Null against the production API; otherwise the sign-in screen names the host it is
        // talking to.
        var serverNote = settings.IsProductionApi ? null : $"Connected to {settings.ApiBaseUrl.Authority}.";
        // No-op defaults: only the delegate matching the configured method is replaced, and the
        // other form is never shown.
        Func<CancellationToken, Task> signInWithCaldeTor = _ => Task.CompletedTask;
        Func<string, string, CancellationToken, Task> signInWithAccount = (_, _, _) => Task.CompletedTask;

        if (settings.SignInMethod == SignInMethod.Account)
        {
            var session = new AccountSession(_http, settings.ApiBaseUrl, store);
            signInWithAccount = session.SignInAsync;
            _session = session;
        }
        else
        {
            // CaldeTor is taken as non-null here; settings loading is relied on to require it when
            // this method is chosen.
            var session = new CaldeTorSession(
                settings.CaldeTor!, settings.ApiBaseUrl, settings.AllowInsecureHttp, store, _http, OpenInBrowser);
            signInWithCaldeTor = session.SignInAsync;
            _session = session;
        }

        var api = new AlviLiaApiClient(
            _http,
            settings.ApiBaseUrl,
            _session,
            new ClientInfo(version, RuntimeInformation.OSDescription, Environment.MachineName));

        var scanner = GameScanner.CreateDefault();
        var shell = new ShellViewModel(
            _session,
            signedIn => new SignInViewModel(settings.SignInMethod, serverNote, signInWithCaldeTor, signInWithAccount, signedIn),
            sessionExpired => new LibraryViewModel(
                scanner.SourceNames,
                scanner.ScanAsync,
                api,
                settings.WebBaseUrl,
                PickSavePath,
                OpenInBrowser,
                sessionExpired),
            version,
            CreateUpdater(settings.UpdateFeedUrl));

        // Browser sign-in leaves the user in another window, so the app pulls itself forward when
        // it completes.
        shell.SignInCompleted += (_, _) => BringToFront();

        MainWindow = new MainWindow { DataContext = shell };
        MainWindow.Show();

        // Not awaited on purpose, so the update check runs alongside startup instead of holding it
        // up.
        shell.Updates.CheckAsync(quiet: true);
        // This is an async void override; an exception after this await reaches the dispatcher
        // handler rather than a caller.
        await shell.StartAsync();
    }

    /// <inheritdoc/>
    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the session before the HTTP client it was built on.
        Dispose();
        base.OnExit(e);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _session?.Dispose();
        _http?.Dispose();
        GC.SuppressFinalize(this);
    }

    private static IAppUpdater CreateUpdater(Uri feed)
    {
        try
        {
            // Construction throws when the app wasn't installed by Velopack, so any exception
            // falls back to an updater that does nothing.
            return new VelopackUpdater(feed);
        }
        catch (Exception)
        {
            // Not installed through Velopack: a debug build, or a copy run straight from a folder.
            return new NoUpdater();
        }
    }

    private void BringToFront()
    {
        var window = MainWindow;
        if (window is null)
        {
            return;
        }

        // Activate alone does not restore a minimized window.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        // Toggling Topmost is the reliable way to get past focus-stealing rules in WPF.
        window.Topmost = true;
        window.Topmost = false;
        window.Activate();
    }

    private static void OpenInBrowser(Uri address)
    {
        // Only web addresses are passed to the shell; with UseShellExecute, any other scheme could
        // launch a registered handler or program.
        if (address.Scheme is not ("https" or "http"))
        {
            throw new InvalidOperationException(
                "GameScan couldn't open that link because it isn't a web address.");
        }

        // The returned Process is disposed at once; only the launch matters, not the browser
        // process.
        using var _ = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
    }

    private static string? PickSavePath()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save the list of games",
            FileName = "alvilia_detected_games.txt",
            DefaultExt = ".txt",
            Filter = "Text file (*.txt)|*.txt",
        };

        // ShowDialog returns bool?; null means cancelled, same as false.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    // A last line of defence: report the problem and close.
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled so WPF does not crash the process before the message is shown; the
        // shutdown that follows still ends it.
        e.Handled = true;
        MessageBox.Show(
            $"GameScan ran into a problem and has to close.\n\n{e.Exception.Message}",
            "GameScan",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        Shutdown(exitCode: 1);
    }
}
