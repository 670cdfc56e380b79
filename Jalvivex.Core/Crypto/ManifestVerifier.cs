using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalvivex.Core.Crypto;

/// <summary>
/// Contenu du fichier de signature du manifest — ECDSA P-256. La clé publique est fournie au
/// format base64 SPKI DER.
///
/// <para>
/// Format de signature : IEEE P1363, R||S concaténés, 32 + 32 octets, jamais du DER.
/// </para>
/// </summary>
public sealed record SignatureFile
{
    [JsonPropertyName("alg")] public string Alg { get; init; } = "";
    [JsonPropertyName("key_id")] public string KeyId { get; init; } = "";
    [JsonPropertyName("manifest_sha256")] public string ManifestSha256 { get; init; } = "";
    [JsonPropertyName("sig")] public string Sig { get; init; } = "";
}

public sealed class ManifestVerifier
{
    public const string ExpectedAlg = "ECDSA-P256-SHA256-P1363";
    /// <summary>
    /// Two 32-byte P-256 integers; any other length is rejected before the key is touched.
    /// </summary>
    private const int SignatureLength = 64; // R(32) || S(32)

    private readonly string _publicKeyBase64;

    /// <param name="publicKeyBase64">SubjectPublicKeyInfo X.509 DER, base64.</param>
    public ManifestVerifier(string publicKeyBase64) => _publicKeyBase64 = publicKeyBase64;

    /// <returns><c>true</c> si le fichier est authentique ; sinon <paramref name="reason"/> renseigné.</returns>
    public bool TryVerify(ReadOnlySpan<byte> manifestBytes, string signatureJson, out string? reason)
    {
        reason = null;
        SignatureFile? sig;
        // A JSON literal null deserializes to null rather than throwing, hence the check below.
        try { sig = JsonSerializer.Deserialize<SignatureFile>(signatureJson); }
        catch (JsonException ex) { reason = "fichier .sig illisible: " + ex.Message; return false; }
        if (sig is null) { reason = "fichier .sig vide"; return false; }

        // Exact ordinal match; a missing "alg" stays "" and is rejected here.
        if (!string.Equals(sig.Alg, ExpectedAlg, StringComparison.Ordinal))
        {
            reason = "algorithme inattendu: '" + sig.Alg + "'";
            return false;
        }

        byte[] manifestHash = SHA256.HashData(manifestBytes);
        // Lowercase hex compared ordinally, so an uppercase manifest_sha256 is refused. The
        // signature itself is still verified over the raw bytes below.
        if (!string.Equals(Convert.ToHexString(manifestHash).ToLowerInvariant(), sig.ManifestSha256, StringComparison.Ordinal))
        {
            reason = "le SHA-256 du manifest ne correspond pas au fichier .sig";
            return false;
        }

        byte[] rawSignature;
        try { rawSignature = Convert.FromBase64String(sig.Sig); }
        catch (FormatException) { reason = "signature base64 illisible"; return false; }
        if (rawSignature.Length != SignatureLength)
        {
            reason = $"signature de {rawSignature.Length} octets, {SignatureLength} attendus";
            return false;
        }

        // VerifyData attend par défaut le format P1363 (R||S).
        using var ecdsa = ECDsa.Create();
        // Not guarded: a malformed public key throws instead of returning false with a reason.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKeyBase64), out _);
        if (!ecdsa.VerifyData(manifestBytes, rawSignature, HashAlgorithmName.SHA256))
        {
            reason = "signature invalide";
            return false;
        }
        return true;
    }
}
