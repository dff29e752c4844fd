/*
 * Drives the real MainWindow headlessly against local servers. Publish packages a signed build and
 * writes launcher.json into AppContext.BaseDirectory, where LauncherSettings reads it. Open then
 * shows the window and pumps the UI dispatcher until the play button is enabled, after which the
 * tests read controls by name. Together the tests cover a full install with notes, server status
 * and a game launch, a manifest signed with the wrong key, and offline starts with and without an
 * earlier install.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Rifts.Launcher.Core;

[assembly: AvaloniaTestApplication(typeof(Rifts.Launcher.Tests.MainWindowTests))]

namespace Rifts.Launcher.Tests;

/// <summary>The real window, its launcher.json beside the test's own binaries, against a local update server.</summary>
public class MainWindowTests
{
    /// <summary>
    /// The assembly attribute names this class, so the headless test framework builds the App here
    /// for every AvaloniaFact.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A shell script standing in for the game: it writes its arguments to launched-with.txt in its
    /// working folder, which the test expects to be the game folder.
    /// </summary>
    private const string Game = "#!/bin/sh\necho \"$@\" > launched-with.txt\n";

    /// <summary>Packages a build into out/, signed with another key than launcher.json's when asked, and points launcher.json at it.</summary>
    private static void Publish(Scratch dir, TestServer updates, bool otherKey = false)
    {
        dir.Write("build/EchoesOfTheRift.exe", Game);
        dir.Write("build/level1.dat", "level one");
        dir.Write("notes.md", "## 1.0 (2026-12-13)\n- The rift opens\n");
        // NewKey writes the private key to the file and returns the public half. Only key.pem's
        // public half goes into launcher.json, so signing with other.pem must fail the check.
        string publicKey = SignedManifest.NewKey(dir["key.pem"]);
        if (otherKey) SignedManifest.NewKey(dir["other.pem"]);
        Packaging.Make(dir["build"], dir["out"], "1.0", "127.0.0.1", 0, dir["notes.md"], null, out _, dir[otherKey ? "other.pem" : "key.pem"]);
        // Settings absent from this object keep their initializer defaults when the window loads
        // them.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"), JsonSerializer.Serialize(
            new { manifest = updates.BaseUri + "manifest.json", installDir = dir["game"], publicKey }));
    }

    /// <summary>Opens the window and lets it check until its button can be pressed.</summary>
    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        // The button enables once the check has finished, whether it ends in Play or Retry.
        WaitFor(() => Control<Button>(window, "PlayButton").IsEnabled);
        return window;
    }

    /// <summary>
    /// Polls on the test's own UI thread, running queued dispatcher jobs on each pass so the
    /// window's work can proceed; it fails after 30 seconds.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// A missing name yields null and fails when first used.
    /// </summary>
    private static T Control<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    private static string Text(Window window, string name) => Control<TextBlock>(window, name).Text ?? string.Empty;

    [AvaloniaFact]
    public void CheckInstallsShowsNotesAndServerStatusThenPlayStartsTheGame()
    {
        using var dir = new Scratch();
        using var updates = TestServer.Folder(dir["out"]);
        using var gameServer = new TestServer(path => path == "health" ? """{"status":"ok","players":3}"""u8.ToArray() : null, 5000);
        Publish(dir, updates);

        MainWindow window = Open();
        // The status line is filled in after the button enables, so the test waits for it to move
        // past the checking message.
        WaitFor(() => Text(window, "StatusText") != "Checking the server...");

        Assert.Equal("Version 1.0 is ready.", Text(window, "StageText"));
        Assert.Equal("Play", Control<Button>(window, "PlayButton").Content);
        Assert.Equal("Server online · 3 playing", Text(window, "StatusText"));
        Assert.Contains(Control<StackPanel>(window, "NotesPanel").GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "•  The rift opens");
        Assert.Equal("level one", File.ReadAllText(dir["game/level1.dat"]));

        // Gives the installed script the execute bit so it can be started on Unix.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(dir["game/EchoesOfTheRift.exe"], UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Control<Button>(window, "PlayButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waits for content as well, since the file can exist before echo has written to it.
        WaitFor(() => File.Exists(dir["game/launched-with.txt"]) && File.ReadAllText(dir["game/launched-with.txt"]).Length > 0);
        Assert.Equal("-server 127.0.0.1", File.ReadAllText(dir["game/launched-with.txt"]).Trim());
        window.Close();
    }

    [AvaloniaFact]
    public void AManifestSignedWithAnotherKeyIsRefused()
    {
        using var dir = new Scratch();
        using var updates = TestServer.Folder(dir["out"]);
        Publish(dir, updates, otherKey: true);

        MainWindow window = Open();

        // A bad signature stops the check before anything is installed.
        Assert.Equal("Retry", Control<Button>(window, "PlayButton").Content);
        Assert.False(Directory.Exists(dir["game"]));
        window.Close();
    }

    [AvaloniaFact]
    public void WithTheUpdateServerDownItOffersPlayOnlyWhenAVersionWasInstalled()
    {
        using var dir = new Scratch();
        // Not in a using, because the test stops this server partway through to simulate an
        // outage.
        var updates = TestServer.Folder(dir["out"]);
        Publish(dir, updates);
        // The first open installs version 1.0, so the next open has something to play offline.
        Open().Close();
        updates.Dispose();

        MainWindow window = Open();
        Assert.Equal("Play", Control<Button>(window, "PlayButton").Content);
        Assert.Equal("Server unreachable", Text(window, "StatusText"));
        window.Close();

        // With no installed game, the offline start can only offer Retry.
        Directory.Delete(dir["game"], recursive: true);
        window = Open();
        Assert.Equal("Retry", Control<Button>(window, "PlayButton").Content);
        window.Close();
    }
}
