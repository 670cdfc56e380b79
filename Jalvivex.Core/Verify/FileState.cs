using System.Text.Json.Serialization;

namespace Jalvivex.Core.Verify;

/// <summary>
/// Etat d'un fichier connu par le launcher : taille, mtime et hash. Persiste entre les boots.
/// </summary>
public sealed record FileState
{
    /// <summary>Octets.</summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }

    /// <summary>Horodatage du dernier passage en OK, UTC ticks.</summary>
    [JsonPropertyName("mtime_ticks")]
    public long MTimeTicks { get; init; }

    /// <summary>SHA-256 du contenu au moment de l'enregistrement.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";
}
