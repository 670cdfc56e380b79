using Jalvivex.Core.Manifest;

namespace Jalvivex.Core.Crypto;

/// <summary>
/// Point d'entrée unique pour lire un manifest signé : la signature est vérifiée AVANT tout
/// parsing et TOUTE validation sémantique.
/// </summary>
public static class SignedManifestLoader
{
    public static ReleaseManifest Load(ReadOnlySpan<byte> manifestBytes, string signatureJson, ManifestVerifier verifier)
    {
        if (!verifier.TryVerify(manifestBytes, signatureJson, out var reason))
            throw new ManifestException("signature refusee: " + reason);
        // Checked after the signature, so a correctly signed manifest that starts with a BOM is
        // still refused.
        if (manifestBytes.Length >= 3 && manifestBytes[0] == 0xEF && manifestBytes[1] == 0xBB && manifestBytes[2] == 0xBF)
            throw new ManifestException("manifest avec BOM UTF-8, forme non canonique");

        // Parsing only ever sees bytes whose signature has verified.
        var manifest = ManifestJson.Parse(manifestBytes);
        var problems = ManifestValidator.Validate(manifest);
        // All problems are joined into one message instead of stopping at the first.
        if (problems.Count > 0)
            throw new ManifestException("manifest invalide: " + string.Join(" ; ", problems));

        return manifest;
    }
}
