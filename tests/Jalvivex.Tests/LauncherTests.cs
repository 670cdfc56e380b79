/*
 * Each test does five things. It builds a release from in-memory files and publishes it through
 * its own StubChannel, which is disposed after the test. It drives a LauncherService, CmsClient or
 * LauncherUpdater against that channel. It then checks the result, the state transitions recorded
 * during one refresh, the files on disk or the error code. The helpers make text and random files,
 * collect the machine's state changes, report progress synchronously and find a loopback port
 * nobody listens on.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalvivex.Core;
using Jalvivex.Core.Cms;
using Jalvivex.Core.Diagnostics;
using Jalvivex.Core.Download;
using Jalvivex.Core.State;
using Jalvivex.Core.Update;
using Jalvivex.Stubs;

namespace Jalvivex.Tests;

/// <summary>The launcher's jobs, through LauncherService, CmsClient and LauncherUpdater, against stubs/.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// The executable in every published release. It writes its working directory, then each
    /// argument on its own line, into launched.txt, which the launch test reads back.
    /// </summary>
    private const string Game = "#!/bin/sh\npwd > launched.txt\nfor a in \"$@\"; do echo \"$a\" >> launched.txt; done\n";
    private readonly StubChannel _channel = new();

    public void Dispose() => _channel.Dispose();

    /// <summary>
    /// Calls the action synchronously on each Report, unlike Progress&lt;T&gt;, which posts to a
    /// captured context. This lets the pause test cancel while the download is still running.
    /// </summary>
    private sealed class Reporter<T>(Action<T> action) : IProgress<T>
    {
        public void Report(T value) => action(value);
    }

    private static (string, byte[]) TextFile(string path, string content) => (path, Encoding.UTF8.GetBytes(content));

    /// <summary>
    /// Draws each byte from all 256 values, so the content differs on every run.
    /// </summary>
    private static (string, byte[]) RandomFile(string path, int size) => (path, Random.Shared.GetItems(new byte[256].Select((_, i) => (byte)i).ToArray(), size));

    private static async Task<(bool Ok, List<LauncherState> States)> RefreshAsync(LauncherService service,
        IProgress<DownloadProgress>? download = null, CancellationToken cancellation = default)
    {
        var states = new List<LauncherState>();
        // The handler is never removed, so on a service refreshed twice the first list keeps
        // growing while the second list holds only the later changes.
        service.Machine.Changed += (_, next) => states.Add(next);
        var ok = await service.RefreshAsync(null, download, cancellation);
        return (ok, states);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port. Stopping the listener then leaves that port
    /// with nothing listening, so connections to it are refused.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task FirstInstallOfAnEmptyFolderDownloadsTheReleaseAndIsReady()
    {
        var release = _channel.Files("r1", TextFile("game.sh", Game), RandomFile("data/big.pak", 10_000), TextFile("readme.txt", "bonjour"));
        _channel.Publish(release, "r1");
        using var service = new LauncherService(_channel.Options());

        var (ok, states) = await RefreshAsync(service);

        Assert.True(ok);
        Assert.Equal(LauncherState.Ready, service.Machine.Current);
        // A fresh install passes through Telechargement but never Reparation, because no local
        // file existed that could be found damaged.
        Assert.Contains(LauncherState.Telechargement, states);
        Assert.DoesNotContain(LauncherState.Reparation, states);
        foreach (var path in new[] { "game.sh", "data/big.pak", "readme.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(release, path)), File.ReadAllBytes(Path.Combine(_channel.ClientRoot, path)));
    }

    [Fact]
    public async Task CorruptedFileIsRepaired()
    {
        var release = _channel.Files("r1", TextFile("game.sh", Game), RandomFile("data/big.pak", 10_000));
        _channel.Publish(release, "r1");
        using var service = new LauncherService(_channel.Options());
        // The first refresh installs r1, so the refresh under test starts from a complete client.
        Assert.True(await service.RefreshAsync());
        // The file gets 10,000 zero bytes: the same size but a different hash, so only a hash
        // check can notice the damage.
        File.WriteAllBytes(Path.Combine(_channel.ClientRoot, "data/big.pak"), new byte[10_000]);

        var (ok, states) = await RefreshAsync(service);

        Assert.True(ok);
        // The exact sequence is verify, find damage, repair, install, verify again, then Ready.
        // Telechargement is not part of it.
        Assert.Equal([LauncherState.Verification, LauncherState.Reparation, LauncherState.Installation, LauncherState.Verification, LauncherState.Ready], states);
        Assert.Equal(File.ReadAllBytes(Path.Combine(release, "data/big.pak")), File.ReadAllBytes(Path.Combine(_channel.ClientRoot, "data/big.pak")));
    }

    [Fact]
    public async Task NewerReleaseReplacesChangedFilesRemovesObsoleteOnesAndKeepsPreservedOnes()
    {
        _channel.Publish(_channel.Files("r1", TextFile("game.sh", Game), TextFile("a.txt", "v1"), TextFile("old.dll", "old")), "r1");
        using var service = new LauncherService(_channel.Options());
        Assert.True(await service.RefreshAsync());
        var user = Directory.CreateDirectory(Path.Combine(_channel.ClientRoot, "user")).FullName;
        File.WriteAllText(Path.Combine(user, "settings.ini"), "mine");
        File.WriteAllText(Path.Combine(user, "cache.tmp"), "cache");
        _channel.Publish(_channel.Files("r2", TextFile("game.sh", Game), TextFile("a.txt", "v2")), "r2",
            obsolete: ["*.dll", "user/*"], preserve: ["user/settings.ini"]);

        Assert.True(await service.RefreshAsync());

        Assert.Equal("v2", File.ReadAllText(Path.Combine(_channel.ClientRoot, "a.txt")));
        Assert.False(File.Exists(Path.Combine(_channel.ClientRoot, "old.dll")));
        Assert.False(File.Exists(Path.Combine(user, "cache.tmp")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(user, "settings.ini")));
    }

    [Fact]
    public async Task PausedDownloadResumesFromItsPartialObject()
    {
        const int size = 8 * 1024 * 1024;
        // The chunk size is 16 MiB, twice the 8 MiB file. PublishRelease splits a file only when
        // its length exceeds the chunk size, so big.pak is one whole object.
        _channel.Publish(_channel.Files("r1", TextFile("game.sh", Game), RandomFile("data/big.pak", size)), "r1", chunkSize: 2 * size);
        using var service = new LauncherService(_channel.Options());
        using var pause = new CancellationTokenSource();

        // Cancels at the first report that has any bytes done, so the refresh stops mid-object.
        var (paused, _) = await RefreshAsync(service, new Reporter<DownloadProgress>(p => { if (p.DoneBytes > 0) pause.Cancel(); }), pause.Token);

        Assert.False(paused);
        Assert.Equal(LauncherState.Pause, service.Machine.Current);
        var partial = Assert.Single(Directory.GetFiles(Path.Combine(_channel.ClientRoot, ".jalvivex", "staging"), "*.part"));
        var kept = new FileInfo(partial).Length;
        // Between 1 and size-1 bytes: part of the object was fetched, but not all of it.
        Assert.InRange(kept, 1, size - 1);

        long notFetched = 0;
        // Keeps the bytes still uncounted at each report; after the run it holds the last report's
        // value.
        var (resumed, states) = await RefreshAsync(service, new Reporter<DownloadProgress>(p => notFetched = p.TotalBytes - p.DoneBytes));

        Assert.True(resumed);
        Assert.Equal(LauncherState.Ready, service.Machine.Current);
        Assert.Contains(LauncherState.Telechargement, states);
        // The gap between TotalBytes and DoneBytes at the last report must equal the kept partial
        // length. For example, 3 MiB kept must leave 3 MiB uncounted.
        Assert.Equal(kept, notFetched);
    }

    [Fact]
    public async Task LaunchRunsTheExecutableInTheClientFolderWithItsAllowedArgs()
    {
        _channel.Publish(_channel.Files("r1", TextFile("game.sh", Game)), "r1");
        using var service = new LauncherService(_channel.Options());
        Assert.True(await service.RefreshAsync());
        // Owner read and execute let the script run. This call, like chattr in RulesTests, needs a
        // Unix system.
        File.SetUnixFileMode(Path.Combine(_channel.ClientRoot, "game.sh"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        using var game = service.Launch();
        await game.WaitForExitAsync();

        // The working directory comes first, then the arguments '--realm' and 'jalvivex eu', one
        // per line.
        Assert.Equal([Path.GetFullPath(_channel.ClientRoot), "--realm", "jalvivex eu"],
            File.ReadAllLines(Path.Combine(_channel.ClientRoot, "launched.txt")));
    }

    [Fact]
    public async Task NewerLauncherIsStagedAndTheMachineWaitsForTheLauncherUpdate()
    {
        _channel.Publish(_channel.Files("r1", TextFile("game.sh", Game)), "r1");
        var launcher = _channel.Files("launcher", TextFile("Jalvivex.Launcher.exe", "launcher 2"), TextFile("updater/JalvivexUpdater.exe", "updater 2"));
        // Version 2.0.0 is signed with the channel's key, which is the key the service's options
        // carry.
        Channel.PublishLauncher(launcher, _channel.Folder, _channel.KeyFile, _channel.Url, "2.0.0");
        using var service = new LauncherService(_channel.Options());

        // RefreshAsync returns false because the machine stops in MiseAJourLauncher instead of
        // Ready.
        Assert.False(await service.RefreshAsync());

        Assert.Equal(LauncherState.MiseAJourLauncher, service.Machine.Current);
        // UpdateReady is the folder the zip was extracted into, and it keeps the updater/
        // subfolder.
        Assert.Equal("launcher 2", File.ReadAllText(Path.Combine(service.UpdateReady!, "Jalvivex.Launcher.exe")));
        Assert.Equal("updater 2", File.ReadAllText(Path.Combine(service.UpdateReady!, "updater", "JalvivexUpdater.exe")));
    }

    [Fact]
    public async Task LauncherZipWhoseHashDoesNotMatchIsRefusedAndNotExtracted()
    {
        var launcher = _channel.Files("launcher", TextFile("Jalvivex.Launcher.exe", "launcher 3"));
        Channel.PublishLauncher(launcher, _channel.Folder, _channel.KeyFile, _channel.Url, "3.0.0");
        // Version 1.0.0 is below 3.0.0, so CheckAsync returns the published release.
        var updater = new LauncherUpdater(_channel.Url, Channel.PublicKey(_channel.KeyFile), new Version(1, 0, 0));
        // The version becomes unique so no earlier staging folder can exist. The hash becomes 64
        // zeros so it cannot match the zip.
        var release = (await updater.CheckAsync()).Release! with { Version = "3.0.0-" + Guid.NewGuid().ToString("N"), Sha256 = new string('0', 64) };

        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.StageAsync(release));

        // No folder for that version means nothing was extracted after the hash was refused.
        Assert.False(Directory.Exists(Path.Combine(LauncherUpdater.StagingRoot, release.Version)));
    }

    [Fact]
    public async Task CmsGivesNewsArticleAndStatusAndNothingWhenUnreachable()
    {
        using var cms = new CmsClient(StubChannel.ServerUrl);

        var news = await cms.NewsAsync(3);
        var article = await cms.ArticleAsync(2);
        var status = await cms.StatusAsync();

        // Newest first: the stub orders articles by CreatedAt descending before they reach the
        // client.
        Assert.Equal(["SAISON", "ÉVÉNEMENT", "PATCH"], news.Select(n => n.Label()));
        Assert.Contains("guerriers", article!.Body);
        Assert.True(status!.IsOnline);
        Assert.Equal(42, status.Online);
        // An unknown id gets a 404 from the stub, which the client turns into null.
        Assert.Null(await cms.ArticleAsync(999));

        // Against a closed port, every call gives an empty list or null instead of throwing.
        using var unreachable = new CmsClient($"https://127.0.0.1:{ClosedPort()}");
        Assert.Empty(await unreachable.NewsAsync());
        Assert.Null(await unreachable.ArticleAsync(2));
        Assert.Null(await unreachable.StatusAsync());
    }

    [Fact]
    public async Task ManifestSignedByAnotherKeyIsRefusedAndNothingIsInstalled()
    {
        _channel.Publish(_channel.Files("r1", TextFile("game.sh", Game)), "r1");
        // A key file in a separate folder is created on first use by Channel.Key, so its public
        // key differs from the channel's.
        var otherKey = Channel.PublicKey(Path.Combine(_channel.ClientRoot + "-keys", "other.key"));
        using var service = new LauncherService(_channel.Options(publicKey: otherKey));

        Assert.False(await service.RefreshAsync());

        Assert.Equal(ErrorCode.SignatureInvalid, service.LastError);
        Assert.Equal(LauncherState.Erreur, service.Machine.Current);
        Assert.False(File.Exists(Path.Combine(_channel.ClientRoot, "game.sh")));
    }

    [Fact]
    public async Task ChannelFailuresEndInErreurWithTheirCodes()
    {
        async Task<ErrorCode> Refresh(LauncherOptions options, HttpClient? http = null)
        {
            // A fresh service for each case, disposed when the helper returns.
            using var service = new LauncherService(options, http);
            Assert.False(await service.RefreshAsync());
            Assert.Equal(LauncherState.Erreur, service.Machine.Current);
            return service.LastError;
        }

        // A plain http channel URL is refused with its own code, distinct from an unreachable
        // host.
        Assert.Equal(ErrorCode.HttpInsecureRefused, await Refresh(_channel.Options(channelUrl: "http://127.0.0.1:1/canal")));
        Assert.Equal(ErrorCode.ManifestUnreachable, await Refresh(_channel.Options(channelUrl: $"https://127.0.0.1:{ClosedPort()}")));

        // This listener accepts TCP connections but never answers the TLS handshake. With the
        // one-second HttpClient timeout below, this gives NetworkTimeout rather than
        // ManifestUnreachable.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var port = ((IPEndPoint)silent.LocalEndpoint).Port;
        Assert.Equal(ErrorCode.NetworkTimeout, await Refresh(_channel.Options(channelUrl: $"https://127.0.0.1:{port}"),
            new HttpClient { Timeout = TimeSpan.FromSeconds(1) }));

        _channel.Publish(_channel.Files("r1", TextFile("game.sh", Game), TextFile("a.txt", "absent du serveur")), "r1");
        // Objects are named by their hash, so a.txt's object is found by its content and deleted.
        // The signed manifest still lists it, so fetching it fails with CdnObjectMissing.
        foreach (var obj in Directory.GetFiles(Path.Combine(_channel.Folder, "files"), "*", SearchOption.AllDirectories))
            if (File.ReadAllText(obj) == "absent du serveur") File.Delete(obj);
        Assert.Equal(ErrorCode.CdnObjectMissing, await Refresh(_channel.Options()));
    }
}
