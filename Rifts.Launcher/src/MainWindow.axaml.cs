/*
 * Drives the launcher window from start to game launch. When the window opens, it fetches the
 * manifest, saves the server and executable to settings for offline play, shows patch notes and
 * checks server health in the background. It then does one of three things: updates the launcher
 * itself and quits, installs or updates the client, or marks the game ready. The single button's
 * behaviour lives in `_action`, which `SetButton` swaps and `OnPlayClicked` invokes. When
 * `_action` is null, the button is disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Rifts.Launcher.Core;

namespace Rifts.Launcher;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Thirty minutes allows for large client downloads over this shared client. The manifest and
    /// health calls set shorter limits through their own cancellation tokens.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly LauncherSettings _settings = LauncherSettings.Load();
    private ClientUpdater? _updater;
    private LauncherManifest? _manifest;
    /// <summary>
    /// This is the handler the button runs next. It is assigned only through `SetButton`, so it
    /// always stays in step with the button's enabled state.
    /// </summary>
    private Func<Task>? _action;

    public MainWindow()
    {
        InitializeComponent();
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RiftsLauncher/" + SelfUpdate.CurrentVersion);
        PlayButton.Click += OnPlayClicked;
        VersionText.Text = "Launcher " + SelfUpdate.CurrentVersion;
        // `CheckAsync` catches its own failures, so awaiting it inside this `async void` handler
        // does not let exceptions escape.
        Opened += async (_, _) => await CheckAsync();
    }

    /// <summary>
    /// Shutdown is posted to the UI thread, so this method can be called from any thread. It only
    /// acts under a classic desktop lifetime and does nothing otherwise.
    /// </summary>
    private static void Quit()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown();
        });
    }

    // -- Flow ----------------------------------------------------------------

    private async Task CheckAsync()
    {
        // A null action disables the button while the check runs.
        SetButton("Play", null);
        Progress.IsIndeterminate = true;
        StageText.Text = "Looking for updates...";

        try
        {
            var settingsUri = new Uri(_settings.Manifest);
            _updater = new ClientUpdater(_http, new Uri(settingsUri, "./"), _settings.InstallDir,
                _settings.PublicKey);

            // The 20-second limit covers only the manifest fetch.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                _manifest = await _updater.FetchManifestAsync(timeout.Token);
            }

            // Remember the last known server so Play still works offline.
            _settings.LastServer = _manifest.Server;
            _settings.LastExecutable = _manifest.Executable;
            _settings.Save();

            ShowNotes(_manifest.Notes);
            // The task is not awaited, so the health check runs alongside the update. It handles
            // its own network, timeout and JSON errors.
            _ = CheckServerAsync(_manifest.Server);

            if (SelfUpdate.IsNeeded(_manifest))
            {
                StageText.Text = $"Updating the launcher to {_manifest.Launcher.Version}...";
                await SelfUpdate.ApplyAsync(_http, _updater, _manifest.Launcher);
                // After the launcher updates itself, the app exits without touching the client.
                Quit();
                return;
            }

            // Planning runs on the thread pool so the UI stays responsive.
            var plan = await Task.Run(() => _updater.Plan(_manifest));
            Progress.IsIndeterminate = false;

            if (plan.UpToDate)
            {
                Ready();
                return;
            }

            await UpdateAsync(plan);
        }
        catch (Exception exception)
        {
            Progress.IsIndeterminate = false;
            Progress.Value = 0;
            SetStatus(false, "Server unreachable");

            // A working install can still be played while the server is down.
            if ((_updater?.InstalledVersion() ?? string.Empty).Length > 0 &&
                _settings.LastServer.Length > 0)
            {
                StageText.Text = $"Could not update ({Short(exception)}). You can still try to play.";
                SetButton("Play", PlayAsync);
                return;
            }

            StageText.Text = $"Could not reach the update server ({Short(exception)}).";
            SetButton("Retry", CheckAsync);
        }
    }

    private async Task UpdateAsync(UpdatePlan plan)
    {
        SetButton("Updating...", null);

        var installed = _updater!.InstalledVersion();
        // An empty installed version means nothing is installed yet, so the text says
        // "Installing".
        var what = installed.Length == 0 ? "Installing" : "Updating";

        // `Progress<T>` is created on the UI thread and posts its callbacks there. This lets the
        // work running under `Task.Run` report progress that safely updates the controls.
        var progress = new Progress<UpdateProgress>(p =>
        {
            // When the total is zero, the bar shows full. For example, 0 of 0 bytes gives 1.
            Progress.Value = p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : 1;
            StageText.Text =
                $"{what} {_manifest!.Version}: {Megabytes(p.DoneBytes)} of {Megabytes(p.TotalBytes)} " +
                $"({p.DoneFiles}/{p.TotalFiles} files)";
        });

        StageText.Text = $"{what} {_manifest!.Version}: {Megabytes(plan.DownloadBytes)} to download";
        await Task.Run(() => _updater.ApplyAsync(_manifest, plan, progress));
        Ready();
    }

    private void Ready()
    {
        Progress.IsIndeterminate = false;
        Progress.Value = 1;
        StageText.Text = $"Version {_manifest!.Version} is ready.";
        SetButton("Play", PlayAsync);
    }

    private Task PlayAsync()
    {
        // Values from the manifest come first. If this session's fetch failed, the values saved by
        // the last successful check are used instead.
        var executable = Path.Combine(
            _settings.InstallDir, _manifest?.Executable ?? _settings.LastExecutable);
        var server = _manifest?.Server ?? _settings.LastServer;

        if (!File.Exists(executable))
        {
            StageText.Text = "The game is not installed yet.";
            SetButton("Retry", CheckAsync);
            return Task.CompletedTask;
        }

        // `ArgumentList` passes "-server" and the host as separate arguments, with no manual
        // quoting.
        Process.Start(new ProcessStartInfo(executable)
        {
            WorkingDirectory = _settings.InstallDir,
            UseShellExecute = false,
            ArgumentList = { "-server", server },
        });
        Quit();
        return Task.CompletedTask;
    }

    private async Task CheckServerAsync(string server)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // The request has its own 8-second limit and uses the manifest's JSON options.
            var health = await _http.GetFromJsonAsync<Health>(
                RestBase(server) + "/health", LauncherManifest.Json, timeout.Token);

            // The player count is appended only when the response includes one.
            var players = health?.Players is { } count ? $" · {count} playing" : string.Empty;
            SetStatus(health?.Status == "ok", health?.Status == "ok"
                ? "Server online" + players
                : "Server is down");
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or JsonException)
        {
            SetStatus(false, "Server is down");
        }
    }

    private void ShowNotes(List<PatchNote> notes)
    {
        NotesPanel.Children.Clear();

        if (notes.Count == 0)
        {
            NotesPanel.Children.Add(new TextBlock { Text = "No news yet.", Classes = { "muted" } });
            return;
        }

        // At most the first 12 notes are shown, in list order.
        foreach (var note in notes.Take(12))
        {
            var panel = new StackPanel { Spacing = 4 };
            // The heading shows the version, plus the date when one is given.
            panel.Children.Add(new TextBlock
            {
                Text = note.Date.Length > 0 ? $"{note.Version}  ·  {note.Date}" : note.Version,
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.Parse("#67E8F9")),
            });

            foreach (var line in note.Items)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "•  " + line,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 13,
                    Margin = new Avalonia.Thickness(6, 0, 0, 0),
                });
            }

            NotesPanel.Children.Add(panel);
        }
    }

    /// <summary>
    /// The action is copied before awaiting, so this click runs the action that was set when it
    /// happened. Any failure turns the button into Retry.
    /// </summary>
    private async void OnPlayClicked(object? sender, RoutedEventArgs ignored)
    {
        var action = _action;
        if (action is null) return;

        try { await action(); }
        catch (Exception exception)
        {
            StageText.Text = "Something went wrong: " + Short(exception);
            SetButton("Retry", CheckAsync);
        }
    }

    // -- UI helpers ------------------------------------------------------------

    private void SetButton(string text, Func<Task>? action)
    {
        // This throws when called off the UI thread, because it changes controls and `_action`.
        Dispatcher.UIThread.VerifyAccess();
        PlayButton.Content = text;
        PlayButton.IsEnabled = action is not null;
        _action = action;
    }

    private void SetStatus(bool online, string text)
    {
        StatusDot.Fill = online ? Online : Offline;
        StatusText.Text = text;
    }

    private static string RestBase(string server) =>
        server is "localhost" or "127.0.0.1" ? "http://" + server + ":5000" : "https://" + server;

    /// <summary>
    /// Sizes below 1 GiB show whole megabytes, for example 52428800 becomes "50 MB". Larger sizes
    /// use two decimals, so 1610612736 becomes "1.50 GB".
    /// </summary>
    private static string Megabytes(long bytes) =>
        bytes < 1024 * 1024 * 1024
            ? $"{bytes / 1048576.0:0} MB"
            : $"{bytes / 1073741824.0:0.00} GB";

    /// <summary>
    /// Long messages are cut to 120 characters plus "..." so they fit in the stage text.
    /// </summary>
    private static string Short(Exception exception) =>
        exception.Message.Length > 120 ? exception.Message[..120] + "..." : exception.Message;

    private static readonly IBrush Online = new SolidColorBrush(Color.Parse("#34D399"));
    private static readonly IBrush Offline = new SolidColorBrush(Color.Parse("#F87171"));
    private static readonly IBrush Unknown = new SolidColorBrush(Color.Parse("#6B6480"));

    /// <summary>
    /// This is the shape of the /health response. `Status` must equal "ok" to count as online.
    /// </summary>
    private sealed class Health
    {
        public string Status { get; set; } = string.Empty;
        public int? Players { get; set; }
    }
}
