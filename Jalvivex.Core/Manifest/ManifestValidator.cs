/*
 * Gathers every structural problem in a release manifest as a list of messages rather than
 * stopping at the first, so an empty list means the manifest passed. Each file path must already
 * be exactly what ClientPath.TryNormalize returns and be unique ignoring case, and each file needs
 * a known group, a non-negative size and a lowercase hex SHA-256. Chunked files are handed to
 * ValidateChunks, then obsolete patterns, the executable path and the declared file total are
 * checked.
 */
using Jalvivex.Core.Paths;
using System.Text.Json.Serialization;

namespace Jalvivex.Core.Manifest;

/// <summary>
/// Structural checks on a manifest.
/// </summary>
public static class ManifestValidator
{
    public static IReadOnlyList<string> Validate(ReleaseManifest manifest)
    {
        var problems = new List<string>();

        if (manifest.SchemaVersion != ReleaseManifest.SupportedSchemaVersion)
            problems.Add($"schema {manifest.SchemaVersion} non supporte");

        if (!manifest.BaseUrl.StartsWith("https://", StringComparison.Ordinal))
            problems.Add("base_url non HTTPS");

        if (manifest.ChunkSize <= 0)
            problems.Add("chunk_size invalide");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (!ClientPath.TryNormalize(file.Path, out var normalized, out var reason))
            {
                problems.Add($"chemin refuse: {reason}: '{file.Path}'");
                // An unusable path gives no normalized name to report under, so the remaining
                // checks for this entry are skipped.
                continue;
            }
            // For example, "a//b.dll" normalizes to "a/b.dll" and is reported here, but the entry
            // is still checked further.
            if (!string.Equals(normalized, file.Path, StringComparison.Ordinal))
                problems.Add($"chemin non normalise: '{file.Path}'");
            if (!seen.Add(normalized))
                problems.Add($"chemin en doublon (casse ignoree): {normalized}");

            if (!ReleaseManifest.ValidGroups.Contains(file.Group))
                problems.Add($"group inconnu pour {normalized}");
            if (file.Size < 0)
                problems.Add($"taille invalide pour {normalized}");
            // IsHex accepts only lowercase digits, so an uppercase hash fails here.
            if (file.Sha256.Length != 64 || !IsHex(file.Sha256))
                problems.Add($"sha256 invalide pour {normalized}");

            if (file.IsChunked)
                ValidateChunks(file, normalized, manifest.ChunkSize, problems);
        }

        foreach (var pattern in manifest.Obsolete)
        {
            if (!ClientPath.IsSafe(pattern.Replace("**", "x").Replace("*", "x")))
                problems.Add($"motif obsolete dangereux: '{pattern}'");
        }

        // The normalized executable path must match an entry's raw path, ignoring case.
        if (!ClientPath.TryNormalize(manifest.Executable.Path, out var exe, out var exeReason))
            problems.Add("executable.path invalide");
        else if (!manifest.Files.Any(f => string.Equals(f.Path, exe, StringComparison.OrdinalIgnoreCase)))
            problems.Add($"executable.path '{exe}' absent de la liste de fichiers");

        if (manifest.Totals.Files != manifest.Files.Count)
            problems.Add("totals.files ne correspond pas au nombre d'entrees");

        return problems;
    }

    private static void ValidateChunks(FileEntry entry, string normalized, long chunkSize, List<string> problems)
    {
        // Chunks must tile the file from offset 0 with no gap or overlap. With size 10 and
        // chunk_size 4, the chunks (0,4), (4,4), (8,2) reach 10 and pass.
        long expectedOffset = 0;
        foreach (var chunk in entry.Chunks)
        {
            if (chunk.Offset != expectedOffset)
            {
                problems.Add($"chunks non contigus pour {normalized}");
                // Each check returns at the first bad chunk, so a file gets at most one chunk
                // message.
                return;
            }
            if (chunk.Size <= 0 || chunk.Size > chunkSize)
            {
                problems.Add($"taille de chunk invalide pour {normalized}");
                return;
            }
            if (chunk.Sha256.Length != 64 || !IsHex(chunk.Sha256))
            {
                problems.Add($"sha256 de chunk invalide pour {normalized}");
                return;
            }
            expectedOffset += chunk.Size;
        }
        if (expectedOffset != entry.Size)
            problems.Add($"somme des chunks ({expectedOffset}) != taille ({entry.Size}) pour {normalized}");
    }

    /// <summary>Lowercase hexadecimal digits only.</summary>
    private static bool IsHex(string value)
    {
        foreach (var c in value)
        {
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                return false;
        }
        return true;
    }
}
