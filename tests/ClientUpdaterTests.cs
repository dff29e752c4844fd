/*
 * End-to-end tests of ClientUpdater against a real local HTTP server that serves a folder written
 * by Packaging.Make. Each test follows the same sequence: fetch the manifest, plan against a game
 * folder, then apply the plan. They cover a first install and the re-plan after a local edit,
 * removal of files a new build drops while unlisted player files survive, and refusal of bad
 * input. That bad input is downloaded bytes that do not match their hash, a content name that
 * climbs out of the files folder, and a manifest path outside the game folder.
 */
using Rifts.Launcher.Core;

namespace Rifts.Launcher.Tests;

public class ClientUpdaterTests
{
    /// <summary>
    /// One client shared by every test and every updater.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Returns the manifest and plan alongside the updater so a test can apply them, or alter the
    /// manifest and try again.
    /// </summary>
    private static async Task<(ClientUpdater Updater, LauncherManifest Manifest, UpdatePlan Plan)> CheckAsync(TestServer server, string game)
    {
        var updater = new ClientUpdater(Http, server.BaseUri, game);
        LauncherManifest manifest = await updater.FetchManifestAsync();
        return (updater, manifest, updater.Plan(manifest));
    }

    [Fact]
    public async Task InstallsEveryFileThenFetchesOnlyWhatThePlayerAltered()
    {
        using var dir = new Scratch();
        dir.Write("build/EchoesOfTheRift.exe", "game");
        dir.Write("build/Data/level.dat", "level one");
        // Protocol 0, no notes, no launcher and no signing key; the out value is not needed.
        Packaging.Make(dir["build"], dir["out"], "1.0", "localhost", 0, null, null, out _);
        using var server = TestServer.Folder(dir["out"]);

        var (updater, manifest, plan) = await CheckAsync(server, dir["game"]);
        await updater.ApplyAsync(manifest, plan);

        Assert.Equal("level one", File.ReadAllText(dir["game/Data/level.dat"]));
        Assert.Equal("1.0", updater.InstalledVersion());
        // Once applied, re-planning the same manifest finds nothing to do.
        Assert.True(updater.Plan(manifest).UpToDate);

        // Same length as the original with one character changed, so the plan must notice changed
        // content rather than size; only this path is downloaded again.
        File.WriteAllText(dir["game/Data/level.dat"], "level 0ne");
        Assert.Equal(["Data/level.dat"], updater.Plan(manifest).Download.Select(f => f.Path));
    }

    [Fact]
    public async Task UpdateRemovesWhatTheNewBuildDropsButKeepsThePlayersFiles()
    {
        using var dir = new Scratch();
        dir.Write("build/EchoesOfTheRift.exe", "game");
        // The path is kept so this file can be deleted from the build before repackaging.
        string dropped = dir.Write("build/old.dat", "old");
        Packaging.Make(dir["build"], dir["out"], "1.0", "localhost", 0, null, null, out _);
        using var server = TestServer.Folder(dir["out"]);
        var (updater, manifest, plan) = await CheckAsync(server, dir["game"]);
        await updater.ApplyAsync(manifest, plan);
        // A file in the game folder that no manifest ever listed.
        dir.Write("game/my-save.txt", "mine");

        File.Delete(dropped);
        // Repackages into the same folder; the server reads files on each request, so it serves
        // 1.1 without restarting.
        Packaging.Make(dir["build"], dir["out"], "1.1", "localhost", 0, null, null, out _);
        (updater, manifest, plan) = await CheckAsync(server, dir["game"]);
        // Only the file the old build had and the new one lacks is listed; my-save.txt is not.
        Assert.Equal(["old.dat"], plan.Remove);
        await updater.ApplyAsync(manifest, plan);

        Assert.False(File.Exists(dir["game/old.dat"]));
        Assert.True(File.Exists(dir["game/my-save.txt"]));
        Assert.Equal("1.1", updater.InstalledVersion());
    }

    [Fact]
    public async Task RefusesADamagedDownloadAndPathsOutsideTheGameFolder()
    {
        using var dir = new Scratch();
        dir.Write("build/EchoesOfTheRift.exe", "game");
        LauncherManifest made = Packaging.Make(dir["build"], dir["out"], "1.0", "localhost", 0, null, null, out _);
        // The stored content, named by its hash, gets different bytes of the same length, so the
        // download cannot match the manifest.
        File.WriteAllText(dir["out/files/" + made.Files[0].Sha256], "gam3");
        using var server = TestServer.Folder(dir["out"]);

        var (updater, manifest, plan) = await CheckAsync(server, dir["game"]);
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(manifest, plan));
        // The refused download leaves no file anywhere under the game folder.
        Assert.Empty(Directory.GetFiles(dir["game"], "*", SearchOption.AllDirectories));

        // out/mine.txt gives the server something to answer if the name were used in a URL.
        // dir/mine.txt must keep its text, showing nothing was written through the name locally.
        string mine = dir.Write("mine.txt", "mine");
        dir.Write("out/mine.txt", "served");
        manifest.Files[0].Sha256 = "../../mine.txt";
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(manifest, plan));
        Assert.Equal("mine", File.ReadAllText(mine));

        // Plan itself refuses a path that leaves the game folder, before anything is downloaded.
        manifest.Files[0].Path = "../escaped.exe";
        Assert.Throws<InvalidDataException>(() => updater.Plan(manifest));
    }
}
