/*
 * Publishes client folders to a stub channel server and builds the launcher options that point at
 * that channel, so each test gets its own channel on a shared server. The served root and the
 * server are static and start once, lazily, on first use of ServerUrl. Each instance owns a random
 * name that appears both in its URL and in its folder under the served root, and a private work
 * folder holding the key and the client files. Dispose removes only what the instance made.
 */
using Jalvivex.Core;
using Jalvivex.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Jalvivex.Tests;

/// <summary>
/// One channel of the stubs/ stand-in for a test: its served folder, its key kept outside it, a client
/// folder, and LauncherOptions that point the launcher at it.
/// </summary>
public sealed class StubChannel : IDisposable
{
    private static readonly string ServedRoot = Directory.CreateTempSubdirectory("jalvivex-served-").FullName;
    /// <summary>
    /// Lazy makes the first ServerUrl read start the server over ServedRoot and block until it is
    /// up. Later reads reuse the same instance.
    /// </summary>
    private static readonly Lazy<WebApplication> Server = new(() => StubServer.StartAsync(ServedRoot, 0, StubServer.DefaultCmsFile).GetAwaiter().GetResult());

    private readonly string _work = Directory.CreateTempSubdirectory("jalvivex-test-").FullName;
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so the name forms a single URL segment
    /// and a single folder name.
    /// </summary>
    private readonly string _name = Guid.NewGuid().ToString("N");

    public static string ServerUrl => StubServer.Url(Server.Value);
    public string Url => ServerUrl + "/" + _name;
    public string Folder => Path.Combine(ServedRoot, _name);
    /// <summary>
    /// The key sits in the work folder, not under the served root, so the server does not serve it.
    /// </summary>
    public string KeyFile => Path.Combine(_work, "channel.key");
    public string ClientRoot => Path.Combine(_work, "client");

    /// <summary>A folder of client files to publish, made from path → content pairs.</summary>
    public string Files(string name, params (string Path, byte[] Content)[] files)
    {
        var folder = Path.Combine(_work, name);
        foreach (var (path, content) in files)
        {
            // Nested paths such as "bin/game.sh" need their parent folders made first. A repeated
            // path is overwritten by its later pair.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllBytes(Path.Combine(folder, path), content);
        }
        return folder;
    }

    public string Publish(string folder, string releaseId, string executable = "game.sh", IReadOnlyList<string>? obsolete = null,
        IReadOnlyList<string>? preserve = null, long chunkSize = 4096) =>
        Channel.PublishRelease(folder, Folder, KeyFile, new ReleaseSpec
        {
            BaseUrl = Url,
            ReleaseId = releaseId,
            ClientVersion = releaseId,
            Executable = executable,
            AllowedArgs = ["--realm", "jalvivex eu"],
            ChunkSize = chunkSize,
            Obsolete = obsolete ?? [],
            Preserve = preserve ?? [],
        });

    /// <summary>
    /// A given channelUrl replaces both ChannelUrl and BaseUrl, so they always stay equal.
    /// </summary>
    public LauncherOptions Options(string? publicKey = null, string? channelUrl = null) => new()
    {
        ClientRoot = ClientRoot,
        ChannelUrl = channelUrl ?? Url,
        BaseUrl = channelUrl ?? Url,
        PublicKeyBase64 = publicKey ?? Channel.PublicKey(KeyFile),
        LauncherVersion = new Version(1, 0, 0),
    };

    public void Dispose()
    {
        Directory.Delete(_work, recursive: true);
        // Folder exists only after a Publish, so the check lets channels that never published
        // dispose cleanly.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
    }
}
