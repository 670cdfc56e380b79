using System.IO;
using System.Text.Json;

namespace Jalvivex.Launcher
{
    // Réglages du launcher, dans le fichier livré à côté de l'exe. Ils s'appliquent au démarrage suivant.
    public sealed record Parametres
    {
        public static string Fichier => Path.Combine(AppContext.BaseDirectory, "parametres.json");

        public string UrlCanal { get; init; } = "";
        public string UrlMisesAJour { get; init; } = "";
        // Clé publique du canal (SPKI DER en base64), celle qu'affiche la publication.
        public string ClePublique { get; init; } = "";
        public string UrlCms { get; init; } = "";
        public string DossierClient { get; init; } = "";
        public int TelechargementsParalleles { get; init; } = 4;

        public static Parametres Charger() =>
            JsonSerializer.Deserialize<Parametres>(File.ReadAllBytes(Fichier)) ?? new Parametres();
    }
}
