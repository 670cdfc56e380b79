using System.Text.Json.Serialization;

namespace Jalvivex.Core.Manifest;

/// <summary>
/// One slice of a large file, verified on its own.
/// </summary>
public sealed record ChunkEntry
{
    /// <summary>
    /// Byte offset within the file. ManifestValidator requires it to equal the sum of all earlier
    /// chunk sizes.
    /// </summary>
    [JsonPropertyName("offset")]
    public long Offset { get; init; }

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
}

/// <summary>One file of the official release.</summary>
public sealed record FileEntry
{
    /// <summary>
    /// ManifestValidator reports any value that TryNormalize would change, so this must already be
    /// in normal form.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("group")]
    public string Group { get; init; } = "";

    [JsonPropertyName("critical")]
    public bool Critical { get; init; }

    /// <summary>Empty for files that are not split into chunks.</summary>
    [JsonPropertyName("chunks")]
    public IReadOnlyList<ChunkEntry> Chunks { get; init; } = [];

    /// <summary>
    /// A missing 'chunks' key keeps the empty default, so that file is treated as unchunked.
    /// </summary>
    public bool IsChunked => Chunks.Count > 0;
}

/// <summary>What to launch once every check has passed.</summary>
public sealed record ExecutableEntry
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("allowed_args")]
    public IReadOnlyList<string> AllowedArgs { get; init; } = [];

    [JsonPropertyName("working_dir")]
    public string WorkingDir { get; init; } = ".";
}
