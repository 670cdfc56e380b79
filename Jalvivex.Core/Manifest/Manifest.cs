/*
 * Describes the release manifest as JSON records with explicit snake_case names and parses raw
 * bytes with strict options. ReleaseManifest also builds download URLs using the same two-level
 * hash layout as the installer's object store.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalvivex.Core.Manifest;

/// <summary>
/// Counts as read from JSON; nothing here compares them with Files.
/// </summary>
public sealed record Totals
{
    [JsonPropertyName("files")] public int Files { get; init; }
    [JsonPropertyName("bytes")] public long Bytes { get; init; }
    [JsonPropertyName("chunks")] public int Chunks { get; init; }
}

public sealed record ReleaseManifest
{
    /// <summary>
    /// Parse does not check SchemaVersion against this value.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    [JsonPropertyName("manifest_schema_version")] public int SchemaVersion { get; init; }
    [JsonPropertyName("release_id")] public string ReleaseId { get; init; } = "";
    [JsonPropertyName("client_version")] public string ClientVersion { get; init; } = "";
    [JsonPropertyName("created_at")] public string CreatedAt { get; init; } = "";
    [JsonPropertyName("channel")] public string Channel { get; init; } = "";
    [JsonPropertyName("minimum_launcher_version")] public string MinimumLauncherVersion { get; init; } = "";
    [JsonPropertyName("compatibility_id")] public string CompatibilityId { get; init; } = "";
    [JsonPropertyName("base_url")] public string BaseUrl { get; init; } = "";
    [JsonPropertyName("chunk_size")] public long ChunkSize { get; init; }
    [JsonPropertyName("executable")] public ExecutableEntry Executable { get; init; } = new();
    [JsonPropertyName("totals")] public Totals Totals { get; init; } = new();
    [JsonPropertyName("files")] public IReadOnlyList<FileEntry> Files { get; init; } = Array.Empty<FileEntry>();
    [JsonPropertyName("preserve")] public IReadOnlyList<string> Preserve { get; init; } = Array.Empty<string>();
    [JsonPropertyName("obsolete")] public IReadOnlyList<string> Obsolete { get; init; } = Array.Empty<string>();

    public static readonly string[] ValidGroups = { "base", "required", "patch", "addon", "optional" };

    /// <summary>
    /// Evaluated lazily on each enumeration over the current Files.
    /// </summary>
    public IEnumerable<FileEntry> CriticalFiles => Files.Where(f => f.Critical);

    // Objects live at base/<prefix>/aa/bb/<sha256>.
    public string ObjectUrl(string prefix, string sha256) =>
        $"{BaseUrl.TrimEnd('/')}/{prefix}/{sha256[..2]}/{sha256[2..4]}/{sha256}";

    public string UrlFor(FileEntry file) => ObjectUrl("files", file.Sha256);
    public string UrlFor(ChunkEntry chunk) => ObjectUrl("chunks", chunk.Sha256);
}

public static class ManifestJson
{
    /// <summary>
    /// Property names must match the JSON exactly in case, and Strict number handling rejects
    /// numbers written as strings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
    };

    /// <summary>
    /// A JSON null literal deserializes to null and becomes ManifestException, while malformed JSON
    /// throws the serializer's JsonException.
    /// </summary>
    public static ReleaseManifest Parse(ReadOnlySpan<byte> raw) =>
        JsonSerializer.Deserialize<ReleaseManifest>(raw, Options) ?? throw new ManifestException("manifest vide");
}

public sealed class ManifestException(string message) : Exception(message);
