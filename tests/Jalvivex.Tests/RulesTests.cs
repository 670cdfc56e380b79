/*
 * Exercises the core rules directly, without a server. Paths are checked as strings and against a
 * real folder with a symbolic link. The manifest validator must return its full problem list. The
 * state machine is walked through allowed and refused transitions and a readiness check, and the
 * installer is made to fail so its rollback can be inspected. Each test gets its own temporary
 * folder, deleted recursively on Dispose.
 */
using System.Diagnostics;
using Jalvivex.Core.Install;
using Jalvivex.Core.Manifest;
using Jalvivex.Core.Paths;
using Jalvivex.Core.State;
using Jalvivex.Stubs;

namespace Jalvivex.Tests;

/// <summary>The rules the jobs rest on: paths, manifests, states and the installer's rollback.</summary>
public sealed class RulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jalvivex-rules-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Each case pairs a path with the start of the reason TryNormalize must report.
    /// ResolveUnderRoot must also throw for that path.
    /// </summary>
    [Theory]
    [InlineData("", "chemin vide")]
    [InlineData("/etc/passwd", "chemin absolu refuse")]
    [InlineData("C:/Windows/x.dll", "lettre de lecteur refusee")]
    [InlineData("data/../../x", "segment relatif refuse")]
    [InlineData("data/a:b", "caractere interdit")]
    [InlineData("data/x. ", "segment terminant par espace ou point")]
    [InlineData("data/COM1.tar.gz", "nom reserve Windows")]
    public void ClientPathRefusesPathsThatCouldEscapeOrAlias(string path, string reason)
    {
        Assert.False(ClientPath.TryNormalize(path, out _, out var why));
        // Only a prefix is compared, since the full reason can add the offending path.
        Assert.StartsWith(reason, why);
        Assert.Throws<InvalidPathException>(() => ClientPath.ResolveUnderRoot(_dir, path));
    }

    [Fact]
    public void ClientPathRefusesTooLongPathsAndLinksInsideTheRoot()
    {
        // A single segment one character over MaxSegmentLength.
        Assert.False(ClientPath.IsSafe(new string('a', ClientPath.MaxSegmentLength + 1)));
        // Three 100-character segments, 302 characters with the slashes, must also be refused.
        Assert.False(ClientPath.IsSafe(string.Join('/', Enumerable.Repeat(new string('a', 100), 3))));
        // The link sits inside the root but points to the temp folder. Resolving through it must
        // throw even though the path string itself is clean.
        Directory.CreateSymbolicLink(Path.Combine(_dir, "link"), Path.GetTempPath());
        Assert.Throws<InvalidPathException>(() => ClientPath.ResolveUnderRoot(_dir, "link/x.dll"));
    }

    [Fact]
    public void ManifestValidatorReportsEveryProblem()
    {
        var sha = new string('a', 64);
        // One manifest holding many mistakes. A.dll repeats a.dll when case is ignored and also
        // has uppercase hex, so it gives two problems. x//y is reported as not normalized, then by
        // its normalized form x/y for the unknown group. big.pak's second chunk starts at 5 after
        // one ending at 4. Totals.Files is 9, but there are 5 entries.
        var manifest = new ReleaseManifest
        {
            SchemaVersion = 2,
            BaseUrl = "http://cdn",
            ChunkSize = 4,
            Executable = new ExecutableEntry { Path = "Game.exe" },
            Totals = new Totals { Files = 9 },
            Obsolete = ["../*.dll"],
            Files =
            [
                new FileEntry { Path = "a.dll", Size = 1, Sha256 = sha, Group = "base" },
                new FileEntry { Path = "A.dll", Size = 1, Sha256 = sha.ToUpperInvariant(), Group = "base" },
                new FileEntry { Path = "x//y", Size = 1, Sha256 = sha, Group = "bonus" },
                new FileEntry { Path = "../z", Size = 1, Sha256 = sha, Group = "base" },
                new FileEntry { Path = "big.pak", Size = 8, Sha256 = sha, Group = "base",
                    Chunks = [new ChunkEntry { Offset = 0, Size = 4, Sha256 = sha }, new ChunkEntry { Offset = 5, Size = 4, Sha256 = sha }] },
            ],
        };

        var problems = ManifestValidator.Validate(manifest);

        // The order is part of the check: manifest fields first, then each file in list order,
        // then obsolete patterns, the executable and the totals last.
        Assert.Equal(
        [
            "schema 2 non supporte",
            "base_url non HTTPS",
            "chemin en doublon (casse ignoree): A.dll",
            "sha256 invalide pour A.dll",
            "chemin non normalise: 'x//y'",
            "group inconnu pour x/y",
            "chemin refuse: segment relatif refuse: '../z': '../z'",
            "chunks non contigus pour big.pak",
            "motif obsolete dangereux: '../*.dll'",
            "executable.path 'Game.exe' absent de la liste de fichiers",
            "totals.files ne correspond pas au nombre d'entrees",
        ], problems);
    }

    [Fact]
    public void StateMachineRefusesTransitionsOutsideItsTable()
    {
        var machine = new LauncherStateMachine();
        // A new machine cannot jump straight to Ready.
        Assert.Throws<InvalidOperationException>(() => machine.TransitionTo(LauncherState.Ready));
        machine.TransitionTo(LauncherState.Telechargement);
        machine.TransitionTo(LauncherState.Pause);
        // Pause may go to Erreur but not to Verification.
        Assert.Throws<InvalidOperationException>(() => machine.TransitionTo(LauncherState.Verification));
        machine.TransitionTo(LauncherState.Erreur);
        Assert.False(machine.CanLaunchGame);
        Assert.Throws<InvalidOperationException>(() => machine.TransitionTo(LauncherState.Ready));

        // From Erreur the machine may restart at Verification, but it may not go to Ready.
        machine.TransitionTo(LauncherState.Verification);
        // Every listed check passes, but the download is not complete, so TryBecomeReady refuses,
        // names that blocker and leaves the state unchanged.
        var pending = new ReadinessReport { TransportIsHttps = true, LauncherUpToDate = true, ManifestSignatureValid = true, ServerAcceptsCompatibilityId = true };
        Assert.False(machine.TryBecomeReady(pending, out var blocker));
        Assert.Equal("telechargement incomplet", blocker);
        Assert.Equal(LauncherState.Verification, machine.Current);
    }

    [Fact]
    public void InstallerRollsBackWhenAnObjectIsMissing()
    {
        var release = Directory.CreateDirectory(Path.Combine(_dir, "release")).FullName;
        File.WriteAllText(Path.Combine(release, "a.txt"), "nouveau a");
        File.WriteAllText(Path.Combine(release, "b.txt"), "nouveau b");
        File.WriteAllText(Path.Combine(release, "c.txt"), "nouveau c");
        var root = Path.Combine(_dir, "client");
        var objects = Path.Combine(root, ".jalvivex", "objects");
        // Publishes straight into the client's .jalvivex/objects folder, so the installer finds
        // the objects locally without a server.
        Channel.PublishRelease(release, objects, Path.Combine(_dir, "channel.key"),
            new ReleaseSpec { BaseUrl = "https://cdn", ReleaseId = "r1", ClientVersion = "1", Executable = "a.txt" });
        var manifest = ManifestJson.Parse(File.ReadAllBytes(Path.Combine(objects, "manifest.json")));
        var c = manifest.Files.Single(f => f.Path == "c.txt").Sha256;
        // Deletes c.txt's object by the two-level layout files/ab/cd/hash under which
        // PublishRelease stores it.
        File.Delete(Path.Combine(objects, "files", c[..2], c[2..4], c));
        File.WriteAllText(Path.Combine(root, "a.txt"), "ancien a");

        // Installing fails at c.txt. The asserts then require a.txt's old content back and b.txt,
        // which was new, removed.
        Assert.Throws<InstallException>(() => new Installer(root, manifest).Install(["a.txt", "b.txt", "c.txt"], checkSpace: false));

        Assert.Equal("ancien a", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "b.txt")));
        Assert.False(File.Exists(Path.Combine(root, "c.txt")));

        // An obsolete file that can't be deleted (chattr +i, as a file another program holds), after another was: both stay.
        File.WriteAllText(Path.Combine(root, "old.dll"), "ancien dll");
        var locked = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "sub")).FullName, "locked.dll");
        File.WriteAllText(locked, "verrouille");
        // chattr +i marks the file immutable, so deleting it fails even for its owner. Setting the
        // flag needs Linux and the privilege to change it.
        Process.Start("chattr", ["+i", locked]).WaitForExit();
        var obsolete = manifest with { Obsolete = ["*.dll", "sub/*.dll"] };

        Assert.Throws<InstallException>(() => new Installer(root, obsolete).Install(["a.txt", "b.txt"], checkSpace: false));
        // The flag is cleared before the asserts, so a failing assert still leaves a folder that
        // Dispose can delete.
        Process.Start("chattr", ["-i", locked]).WaitForExit();

        Assert.Equal("ancien dll", File.ReadAllText(Path.Combine(root, "old.dll")));
        // a.txt also keeps its old content, so the files installed in this attempt are rolled back
        // along with the deletion.
        Assert.Equal("ancien a", File.ReadAllText(Path.Combine(root, "a.txt")));
    }
}
