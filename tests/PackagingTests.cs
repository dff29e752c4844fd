/*
 * Tests the packaging tool through its command line and its helpers. They check that a build
 * becomes content-named files plus a signed manifest that leaves out debug data. They also cover
 * wrong input being refused, key files being created once and reprinted, and release notes being
 * parsed. RunTool captures printed output and requires exit code 0.
 */
using Rifts.Launcher.Core;

namespace Rifts.Launcher.Tests;

public class PackagingTests
{
    /// <summary>
    /// Console.Out is process-wide, so the finally block restores it even when the exit-code
    /// assertion fails.
    /// </summary>
    private static string RunTool(params string[] args)
    {
        var output = new StringWriter();
        TextWriter before = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(0, Packaging.Run(args)); }
        finally { Console.SetOut(before); }
        return output.ToString().Trim();
    }

    [Fact]
    public void PackagesABuildOncePerContentSignedAndWithoutDebugData()
    {
        using var dir = new Scratch();
        dir.Write("build/EchoesOfTheRift.exe", "game");
        dir.Write("build/Data/a.dat", "same");
        dir.Write("build/Data/b.dat", "same");
        // A folder whose contents must not appear in the manifest.
        dir.Write("build/Rift_BurstDebugInformation_DoNotShip/x.pdb", "debug");
        string notes = dir.Write("notes.md", "## 1.2 (2026-12-01)\n- Faster\n");
        string launcher = dir.Write("RiftsLauncher.exe", "launcher");
        string publicKey = SignedManifest.NewKey(dir["key.pem"]);

        // Positional build, output, version and server, then named options.
        RunTool(dir["build"], dir["out"], "1.2", "localhost", "--protocol", "7", "--notes", notes, "--launcher", launcher, "--sign", dir["key.pem"]);

        LauncherManifest manifest = SignedManifest.Open(File.ReadAllText(dir["out/manifest.json"]), publicKey);
        // Paths use forward slashes in sorted order, and nothing from the debug folder is listed.
        Assert.Equal(["Data/a.dat", "Data/b.dat", "EchoesOfTheRift.exe"], manifest.Files.Select(f => f.Path));
        Assert.Equal((7, "1.2", "localhost", "Faster"), (manifest.Protocol, manifest.Version, manifest.Server, manifest.Notes[0].Items[0]));
        Assert.Equal(3, Directory.GetFiles(dir["out/files"]).Length); // two files share one content; plus the launcher
        // Each entry's Sha256 is the name of its stored content.
        Assert.All(manifest.Files, f => Assert.True(File.Exists(dir["out/files/" + f.Sha256])));
        // The launcher is also copied beside the manifest, with its hash recorded.
        Assert.Equal(LauncherManifest.HashFile(dir["out/RiftsLauncher.exe"]), manifest.Launcher!.Sha256);

        string otherKey = SignedManifest.NewKey(dir["other.pem"]);
        // Opening with any other public key throws.
        Assert.Throws<InvalidDataException>(() => SignedManifest.Open(File.ReadAllText(dir["out/manifest.json"]), otherKey));
    }

    [Fact]
    public void RefusesAFolderWithoutTheGameAndWrongArguments()
    {
        using var dir = new Scratch();
        dir.Write("build/readme.txt", "no game here");
        // A build without EchoesOfTheRift.exe throws out of Run rather than returning a code, and
        // no manifest is written.
        Assert.Throws<FileNotFoundException>(() => Packaging.Run([dir["build"], dir["out"], "1.0", "localhost"]));
        Assert.False(File.Exists(dir["out/manifest.json"]));
        // Too few arguments returns 2 instead of throwing.
        Assert.Equal(2, Packaging.Run([dir["build"], dir["out"], "1.0"]));
    }

    [Fact]
    public void NewKeyPrintsItsPublicHalfAndIsNeverOverwritten()
    {
        using var dir = new Scratch();
        string printed = RunTool("--new-key", dir["key.pem"]);
        string pem = File.ReadAllText(dir["key.pem"]);

        // --public-key reprints exactly what --new-key printed.
        Assert.Equal(printed, RunTool("--public-key", dir["key.pem"]));
        // An existing key file makes --new-key throw and leaves the file as it was.
        Assert.Throws<IOException>(() => Packaging.Run(["--new-key", dir["key.pem"]]));
        Assert.Equal(pem, File.ReadAllText(dir["key.pem"]));
    }

    [Fact]
    public void ReleaseNotesTakeHeadingsAndBothBulletKinds()
    {
        // The first "#" line and the bullet under it come before any "##" heading and are dropped.
        // A heading without a date gets "", \r is stripped, "-" and "*" both mark bullets, and the
        // prose line is ignored.
        List<PatchNote> notes = Packaging.ParseNotes("# Title\n- before any heading\n## 1.1 (2026-09-03)\n- Fixed\r\n* Added\nprose\n## 1.0\n- First\n");

        Assert.Equal([("1.1", "2026-09-03"), ("1.0", "")], notes.Select(n => (n.Version, n.Date)));
        Assert.Equal(["Fixed", "Added"], notes[0].Items);
        Assert.Equal(["First"], notes[1].Items);
    }
}
