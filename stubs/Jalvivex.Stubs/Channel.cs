// Stand-in for the release channel (CDN): publishes a client release and a launcher release into a
// folder that StubServer serves, signed with ECDSA P-256 as ManifestVerifier expects.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Jalvivex.Core.Crypto;
using Jalvivex.Core.Manifest;
using Jalvivex.Core.Paths;
using Jalvivex.Core.Update;

namespace Jalvivex.Stubs;

/// <summary>What a client release declares besides its files.</summary>
public sealed record ReleaseSpec
{
    public required string BaseUrl { get; init; }
    public required string ReleaseId { get; init; }
    public required string ClientVersion { get; init; }
    public required string Executable { get; init; }
    public IReadOnlyList<string> AllowedArgs { get; init; } = [];
    public long ChunkSize { get; init; } = 4 * 1024 * 1024;
    public IReadOnlyList<string> Critical { get; init; } = [];
    public IReadOnlyList<string> Obsolete { get; init; } = [];
    public IReadOnlyList<string> Preserve { get; init; } = [];
    public string MinimumLauncherVersion { get; init; } = "";
}

public static class Channel
{
    private static readonly JsonSerializerOptions Json = new() { IgnoreReadOnlyProperties = true, WriteIndented = true };

    /// <summary>
    /// Loads the channel's key pair from <paramref name="keyFile"/>, making it on first use, and returns
    /// it. The file must stay outside the served folder.
    /// </summary>
    public static ECDsa Key(string keyFile)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(keyFile))
        {
            key.ImportFromPem(File.ReadAllText(keyFile));
            return key;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFile))!);
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        return key;
    }

    /// <summary>The public key as the launcher's settings take it: SPKI DER, base64.</summary>
    public static string PublicKey(string keyFile)
    {
        using var key = Key(keyFile);
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Publishes the files under <paramref name="clientDir"/> into <paramref name="channelDir"/>: the
    /// objects, manifest.json and manifest.sig. Returns the public key.
    /// </summary>
    public static string PublishRelease(string clientDir, string channelDir, string keyFile, ReleaseSpec spec)
    {
        var root = Path.GetFullPath(clientDir);
        var files = new List<FileEntry>();
        foreach (var full in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var path = ClientPath.Normalize(Path.GetRelativePath(root, full));
            var bytes = File.ReadAllBytes(full);
            var chunks = new List<ChunkEntry>();
            if (bytes.Length > spec.ChunkSize)
            {
                for (long offset = 0; offset < bytes.Length; offset += spec.ChunkSize)
                {
                    var chunk = bytes.AsSpan((int)offset, (int)Math.Min(spec.ChunkSize, bytes.Length - offset));
                    chunks.Add(new ChunkEntry { Offset = offset, Size = chunk.Length, Sha256 = WriteObject(channelDir, "chunks", chunk) });
                }
            }
            files.Add(new FileEntry
            {
                Path = path,
                Size = bytes.Length,
                Sha256 = chunks.Count > 0 ? Hash(bytes) : WriteObject(channelDir, "files", bytes),
                Group = "base",
                Critical = path == spec.Executable || ClientPath.MatchesAny(spec.Critical, path),
                Chunks = chunks,
            });
        }

        var manifest = new ReleaseManifest
        {
            SchemaVersion = ReleaseManifest.SupportedSchemaVersion,
            ReleaseId = spec.ReleaseId,
            ClientVersion = spec.ClientVersion,
            CreatedAt = DateTime.UtcNow.ToString("O"),
            Channel = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(channelDir))),
            MinimumLauncherVersion = spec.MinimumLauncherVersion,
            CompatibilityId = spec.ClientVersion,
            BaseUrl = spec.BaseUrl,
            ChunkSize = spec.ChunkSize,
            Executable = new ExecutableEntry { Path = spec.Executable, AllowedArgs = spec.AllowedArgs },
            Totals = new Totals { Files = files.Count, Bytes = files.Sum(f => f.Size), Chunks = files.Sum(f => f.Chunks.Count) },
            Files = files,
            Preserve = spec.Preserve,
            Obsolete = spec.Obsolete,
        };
        var problems = ManifestValidator.Validate(manifest);
        if (problems.Count > 0) throw new ManifestException(string.Join(" ; ", problems));

        WriteSigned(channelDir, "manifest.json", "manifest.sig", JsonSerializer.SerializeToUtf8Bytes(manifest, Json), keyFile);
        return PublicKey(keyFile);
    }

    /// <summary>
    /// Publishes the launcher in <paramref name="launcherDir"/> as version <paramref name="version"/>:
    /// launcher/ holds its zip, latest.json and latest.json.sig.
    /// </summary>
    public static void PublishLauncher(string launcherDir, string channelDir, string keyFile, string baseUrl, string version)
    {
        var folder = Path.Combine(channelDir, "launcher");
        Directory.CreateDirectory(folder);
        var zipName = $"jalvivex-launcher-{version}.zip";
        var zip = Path.Combine(folder, zipName);
        File.Delete(zip);
        ZipFile.CreateFromDirectory(launcherDir, zip);
        var release = new LauncherRelease
        {
            Version = version,
            Url = $"{baseUrl.TrimEnd('/')}/launcher/{zipName}",
            Sha256 = Hash(File.ReadAllBytes(zip)),
            Size = new FileInfo(zip).Length,
        };
        WriteSigned(folder, "latest.json", "latest.json.sig", JsonSerializer.SerializeToUtf8Bytes(release, Json), keyFile);
    }

    private static void WriteSigned(string folder, string name, string signatureName, byte[] content, string keyFile)
    {
        using var key = Key(keyFile);
        var signature = new SignatureFile
        {
            Alg = ManifestVerifier.ExpectedAlg,
            KeyId = Hash(key.ExportSubjectPublicKeyInfo())[..16],
            ManifestSha256 = Hash(content),
            Sig = Convert.ToBase64String(key.SignData(content, HashAlgorithmName.SHA256)),
        };
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, name), content);
        File.WriteAllText(Path.Combine(folder, signatureName), JsonSerializer.Serialize(signature));
    }

    private static string WriteObject(string channelDir, string prefix, ReadOnlySpan<byte> content)
    {
        var sha = Hash(content);
        var path = Path.Combine(channelDir, prefix, sha[..2], sha[2..4], sha);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return sha;
    }

    private static string Hash(ReadOnlySpan<byte> content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
}
