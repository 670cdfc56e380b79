using System;
using System.Text.Json.Serialization;

namespace Jalvivex.Core.Cms
{
    /// <summary>État du royaume tel que publié par le CMS. En ligne = les deux moitiés du cœur répondent.</summary>
    public sealed record RealmStatus
    {
        [JsonPropertyName("authUp")]
        public bool AuthUp { get; init; }

        [JsonPropertyName("worldUp")]
        public bool WorldUp { get; init; }

        [JsonPropertyName("online")]
        public int? Online { get; init; }

        [JsonPropertyName("checkedAt")]
        public DateTime? CheckedAt { get; init; }

        /// <summary>
        /// Nullable fields stay null when the CMS omits them, so a missing count is not shown as
        /// zero.
        /// </summary>
        public bool IsOnline => AuthUp && WorldUp;
    }
}
