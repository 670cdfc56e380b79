using System;
using System.Text.Json.Serialization;

namespace Jalvivex.Core.Cms;

/// <summary>
/// Shape of the articles served by the public CMS API.
///
/// We keep only what the launcher needs: title + summary for the carousel
/// label, and the id for the "open full article" action. Other fields
/// are ignored by the deserializer.
/// </summary>
public sealed record NewsItem
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";

    /// <summary>
    /// Nullable so an article without this field still deserializes, leaving the date unset.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    /// Convenience: build the canonical public URL for this article.
    /// </summary>
    public string Url(string publicUrl) => $"{publicUrl.TrimEnd('/')}/article.html?id={Id}";

    /// <summary>
    /// Short uppercase tag for the marquee. Heuristic based on title keywords.
    /// </summary>
    public string Label()
    {
        // Lowercasing first makes the keyword checks case-insensitive, so "Saison 3" and "SAISON
        // 3" both match; every keyword below must therefore be written in lowercase.
        var t = Title.ToLowerInvariant();
        // Checks run in order and the first hit wins, so a title mentioning both a season and a
        // patch is tagged SAISON.
        if (t.Contains("saison") || t.Contains("season")) return "SAISON";
        if (t.Contains("patch") || t.Contains("correctif") || t.Contains("équilibr")) return "PATCH";
        if (t.Contains("événement") || t.Contains("evenement") || t.Contains("event")) return "ÉVÉNEMENT";
        if (t.Contains("maintenance")) return "MAINTENANCE";
        return "ACTUALITÉ";
    }
}
