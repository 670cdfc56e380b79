// Stand-in for the release channel (CDN) and the public CMS, from the command line:
//   publish <client folder> <channel folder> --url=https://127.0.0.1:8443 --release=ID --version=V --exe=PATH
//           [--args=a,b] [--chunk-size=N] [--critical=globs] [--obsolete=globs] [--preserve=globs] [--min-launcher=V] [--key=FILE]
//   publish-launcher <launcher folder> <channel folder> --url=https://127.0.0.1:8443 --version=V [--key=FILE]
//   serve <channel folder> [--port=8443] [--cms=stubs/cms.json]
// The key pair defaults to <channel folder>.key, beside the channel and outside the served folder.
using Jalvivex.Stubs;

var positional = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
var options = args.Where(a => a.StartsWith("--", StringComparison.Ordinal) && a.Contains('='))
    .Select(a => a[2..].Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
string Option(string name, string? fallback = null) =>
    options.TryGetValue(name, out var value) ? value : fallback ?? throw new ArgumentException($"--{name} manquant");
IReadOnlyList<string> List(string name) => Option(name, "").Split(',', StringSplitOptions.RemoveEmptyEntries);

switch (positional.FirstOrDefault())
{
    case "publish" when positional.Count == 3:
    {
        var key = Option("key", Path.TrimEndingDirectorySeparator(positional[2]) + ".key");
        var publicKey = Channel.PublishRelease(positional[1], positional[2], key, new ReleaseSpec
        {
            BaseUrl = Option("url"),
            ReleaseId = Option("release"),
            ClientVersion = Option("version"),
            Executable = Option("exe"),
            AllowedArgs = List("args"),
            ChunkSize = long.Parse(Option("chunk-size", (4 * 1024 * 1024).ToString())),
            Critical = List("critical"),
            Obsolete = List("obsolete"),
            Preserve = List("preserve"),
            MinimumLauncherVersion = Option("min-launcher", ""),
        });
        Console.WriteLine("public key: " + publicKey);
        return 0;
    }
    case "publish-launcher" when positional.Count == 3:
    {
        var key = Option("key", Path.TrimEndingDirectorySeparator(positional[2]) + ".key");
        Channel.PublishLauncher(positional[1], positional[2], key, Option("url"), Option("version"));
        Console.WriteLine("public key: " + Channel.PublicKey(key));
        return 0;
    }
    case "serve" when positional.Count == 2:
    {
        var app = await StubServer.StartAsync(positional[1], int.Parse(Option("port", "8443")), Option("cms", StubServer.DefaultCmsFile));
        Console.WriteLine("serving " + StubServer.Url(app));
        await app.WaitForShutdownAsync();
        return 0;
    }
    default:
        Console.Error.WriteLine("usage: publish | publish-launcher | serve (see the top of Program.cs)");
        return 2;
}
