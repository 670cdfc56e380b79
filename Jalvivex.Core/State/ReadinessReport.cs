using System.Text.Json.Serialization;

namespace Jalvivex.Core.State;

/// <summary>
/// Reason why the game cannot be launched. Every field being true means GREEN:
/// nothing is left to do and the play button can be offered.
/// </summary>
public sealed record ReadinessReport
{
    /// <summary>
    /// FirstBlocker tests these in its own order, not in declaration order. A pending download is
    /// reported before a bad critical file, and null comes back only when all six are true.
    /// </summary>
    public bool TransportIsHttps { get; init; }

    public bool LauncherUpToDate { get; init; }

    public bool ManifestSignatureValid { get; init; }

    public bool AllCriticalFilesVerified { get; init; }

    public bool NoPendingDownload { get; init; }

    public bool ServerAcceptsCompatibilityId { get; init; }

    /// <summary>Short label of the first failing check, for the status area.</summary>
    public string? FirstBlocker() => this switch
    {
        { TransportIsHttps: false } => "connexion non securisee",
        { LauncherUpToDate: false } => "mise a jour du launcher requise",
        { ManifestSignatureValid: false } => "signature du manifest invalide",
        { NoPendingDownload: false } => "telechargement incomplet",
        { AllCriticalFilesVerified: false } => "fichier critique incorrect",
        { ServerAcceptsCompatibilityId: false } => "version refusee par le serveur",
        _ => null,
    };
}
