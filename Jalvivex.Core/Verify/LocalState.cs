using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvivex.Core.Manifest;
using Jalvivex.Core.Paths;

namespace Jalvivex.Core.Verify;

/// <summary>
/// État local mémoïsé après une vérification réussie (pas un état autoritaire : le manifeste force toujours
/// la revérification des entrées référencées).
/// Stocké dans <c>.jalvivex/state.json</c>.
/// </summary>
public sealed record LocalState
{
    public const string JalvivexDir = ".jalvivex";
    public const string StateFile = "state.json";

    [JsonPropertyName("release_id")] public string ReleaseId { get; init; } = "";
    [JsonPropertyName("client_version")] public string ClientVersion { get; init; } = "";
    [JsonPropertyName("compatibility_id")] public string CompatibilityId { get; init; } = "";
    [JsonPropertyName("files")] public Dictionary<string, FileState> Files { get; init; } = new();

    private static string PathFor(string root) => Path.Combine(root, JalvivexDir, StateFile);

    public static LocalState Load(string root)
    {
        string path = PathFor(root);
        if (!File.Exists(path)) return new LocalState();
        try
        {
            // A null result from a literal "null" document is treated the same as a missing file:
            // an empty state with no release id, so nothing is trusted.
            return JsonSerializer.Deserialize<LocalState>(File.ReadAllBytes(path)) ?? new LocalState();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // État corrompu : on repart à zéro et on laisse la vérification le reconstruire.
            return new LocalState();
        }
    }

    public void Save(string root)
    {
        string dir = Path.Combine(root, JalvivexDir);
        Directory.CreateDirectory(dir);
        // Writing to a sibling file and then moving it over the old one means a crash mid-write
        // leaves the previous state.json intact rather than a truncated one.
        string tmp = PathFor(root) + ".new";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this));
        File.Move(tmp, PathFor(root), overwrite: true);
    }
}

/// <summary>
/// Résultat d'une vérification d'installation.
/// </summary>
public sealed class VerifyReport
{
    /// <summary>Fichiers jugés sains sans recalcul du hash (prouvés par la mémoïsation).</summary>
    public int Verified { get; set; }
    /// <summary>Fichiers dont le hash a été recalculé.</summary>
    public int Hashed { get; set; }
    public List<string> Missing { get; } = new();
    public List<string> Corrupted { get; } = new();

    /// <summary>Fichiers présents mais plus attendus par le manifeste : à supprimer.</summary>
    public List<string> ObsoletePresent { get; } = new();

    public bool IsClean => Missing.Count == 0 && Corrupted.Count == 0;

    public IReadOnlyList<string> NeedsDownload()
        => Missing.Concat(Corrupted).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
}

public static class InstallationVerifier
{
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Vérifie l'installation contre le manifeste : critiques hashées toujours, non critiques
    /// hashées une fois puis prouvées par taille + mtime. Le mode <paramref name="full"/> recalcule tout
    /// (vérification complète).
    /// </summary>
    public static VerifyReport Verify(string root, ReleaseManifest manifest, bool full = false,
        CancellationToken cancellation = default)
    {
        LocalState local = LocalState.Load(root);
        var report = new VerifyReport();
        bool sameRelease = local.ReleaseId == manifest.ReleaseId;

        foreach (FileEntry entry in manifest.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            string path = ClientPath.ResolveUnderRoot(root, entry.Path);

            if (!File.Exists(path)) { report.Missing.Add(entry.Path); continue; }

            var info = new FileInfo(path);
            // A size mismatch is enough to call the file corrupted, so the costly hash is skipped
            // for it.
            if (info.Length != entry.Size) { report.Corrupted.Add(entry.Path); continue; }

            // Les non critiques déjà vérifiées et non modifiées se prouvent par taille + mtime.
            bool trusted = !full && !entry.Critical && sameRelease
                && local.Files.TryGetValue(entry.Path, out FileState? state)
                && state.Size == info.Length
                && state.MTimeTicks == info.LastWriteTimeUtc.Ticks;
            if (trusted) { report.Verified++; continue; }

            report.Hashed++;
            // Comparison is ordinal and case-sensitive, so manifest hashes must be lowercase hex
            // to match HashFile's output.
            if (!string.Equals(HashFile(path), entry.Sha256, StringComparison.Ordinal))
                report.Corrupted.Add(entry.Path);
            else
                report.Verified++;
        }

        // Fichiers obsolètes encore présents (pour nettoyage, jamais réinstallation).
        foreach (string pattern in manifest.Obsolete)
        {
            // Wildcards are swapped for a plain character only to run the pattern through the path
            // safety check; the real matching still uses the original pattern.
            if (!ClientPath.IsSafe(pattern.Replace("**", "x").Replace("*", "x"))) continue;
            // The whole tree is walked once per obsolete pattern, so a file matching two patterns
            // is listed twice.
            foreach (string file in EnumerateClientFiles(root))
                if (ClientPath.Matches(pattern, file)) report.ObsoletePresent.Add(file);
        }

        return report;
    }

    public static IEnumerable<string> EnumerateClientFiles(string root)
    {
        string full = Path.GetFullPath(root);
        foreach (string file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
        {
            // Paths are normalised to forward slashes so they compare with manifest paths and the
            // exclusion prefix below.
            string rel = Path.GetRelativePath(full, file).Replace('\\', '/');
            // The launcher's own state folder is never reported as a client file, so it can't be
            // flagged obsolete.
            if (!rel.StartsWith(LocalState.JalvivexDir + "/", StringComparison.Ordinal))
                yield return rel;
        }
    }

    /// <summary>
    /// Enregistre l'état local après vérification réussie : les fichiers <em>garantis conformes au manifeste</em>
    /// (post-vérification / post-installation) reçoivent leur mtime.
    /// </summary>
    public static LocalState Record(string root, ReleaseManifest manifest)
    {
        var files = new Dictionary<string, FileState>(StringComparer.Ordinal);
        foreach (FileEntry entry in manifest.Files)
        {
            string path = ClientPath.ResolveUnderRoot(root, entry.Path);
            if (!File.Exists(path)) continue;
            var info = new FileInfo(path);
            files[entry.Path] = new FileState { Size = info.Length, MTimeTicks = info.LastWriteTimeUtc.Ticks, Sha256 = entry.Sha256 };
        }
        var state = new LocalState
        {
            ReleaseId = manifest.ReleaseId,
            ClientVersion = manifest.ClientVersion,
            CompatibilityId = manifest.CompatibilityId,
            Files = files,
        };
        state.Save(root);
        return state;
    }
}
