/*
 * Holds one CMS article read from JSON keys such as created_at, plus a date formatted for display.
 */
using System;
using System.Text.Json.Serialization;

namespace Jalvivex.Core.Cms
{
    /// <summary>
    /// Une actualité publiée par le CMS.
    /// </summary>
    public sealed record Article
    {
        [JsonPropertyName("id")]
        public int Id { get; init; }

        [JsonPropertyName("title")]
        public string Title { get; init; } = "";

        [JsonPropertyName("summary")]
        public string Summary { get; init; } = "";

        [JsonPropertyName("body")]
        public string Body { get; init; } = "";

        [JsonPropertyName("created_at")]
        public DateTime? CreatedAt { get; init; }

        /// <summary>
        /// Converts to local time, then formats as the day without a leading zero, the full month
        /// name in the current culture and a four-digit year; a null date gives an empty string.
        /// </summary>
        public string DateAffichee => CreatedAt?.ToLocalTime().ToString("d MMMM yyyy") ?? "";
    }
}
