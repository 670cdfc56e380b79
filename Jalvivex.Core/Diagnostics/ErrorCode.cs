namespace Jalvivex.Core.Diagnostics;

/// <summary>
/// Codes d'erreur canoniques du launcher : même numéro partout. Ne jamais renuméroter.
/// <para>
/// Affichage : <c>WMX-1003</c> — toujours préfixé, jamais le numéro nu.
/// </para>
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// The thousands digit groups the domain: 1 network, 2 disk, 3 signature and hash, 4 version
    /// compatibility, 5 realm, 6 local instance. New codes take a new number in their group; an
    /// existing number is never reused.
    /// </summary>
    NetworkUnreachable = 1001,
    HttpInsecureRefused = 1003,

    DiskFull = 2001,
    PermissionDenied = 2002,
    FileLocked = 2003,

    SignatureInvalid = 3001,
    SignatureMissing = 3002,
    HashMismatchFile = 3003,

    /// <summary>Launcher trop ancien → mise à jour du launcher obligatoire AVANT tout.</summary>
    LauncherTooOld = 4001,
    ClientIncompatible = 4002,
    CompatibilityRejectedByServer = 4003,

    RealmOffline = 5001,
    RealmMaintenance = 5002,

    AnotherInstanceRunning = 6001,
    GameLaunchFailed = 6002,

    None = 0,

    NetworkTimeout = 101,
    CdnObjectMissing = 103,
    CdnRangeUnsupported = 104,

    TlsHandshakeFailed = 200,
    TlsCertificateInvalid = 201,

    DiskWriteFailed = 301,
    PathTooLong = 304,

    ManifestUnreachable = 400,
    ManifestMalformed = 401,
    ManifestSchemaUnsupported = 402,
    ManifestPathRejected = 403,

    /// <summary>
    /// The 410s leave a gap after the manifest codes and keep signature errors apart from them.
    /// </summary>
    SignatureAlgorithmUnexpected = 413,

    HashMismatchChunk = 501,
    ExtractionFailed = 502,
    ArchiveTooLarge = 503,

    /// <summary>
    /// The 800 range mixes rollback and updater failures; the values are fixed
    /// even where the grouping looks loose.
    /// </summary>
    RollbackPerformed = 800,
    RollbackFailed = 801,

    UpdaterFailed = 802,
}

/// <summary>Mise en forme d'affichage des codes d'erreur.</summary>
public static class ErrorCodeExtensions
{
    /// <summary>
    /// D4 pads to four digits: HashMismatchFile gives WMX-3003.
    /// </summary>
    public static string ToDisplayCode(this ErrorCode code) => $"WMX-{(int)code:D4}";

    /// <summary>Message joueur : métier, actionnable, sans jamais dire « contactez le support ».</summary>
    public static string ToPlayerMessage(this ErrorCode code) => code switch
    {
        ErrorCode.NetworkUnreachable => "Impossible de joindre le serveur de mise a jour. Verifie ta connexion.",
        ErrorCode.HttpInsecureRefused => "La connexion n'est pas securisee. Le telechargement est bloque.",
        ErrorCode.DiskFull => "Espace disque insuffisant pour installer le client.",
        ErrorCode.PermissionDenied => "Le dossier choisi n'est pas accessible en ecriture. Choisis-en un autre.",
        ErrorCode.FileLocked => "Un fichier est verrouille, souvent par un antivirus. Reessaie dans un instant.",
        ErrorCode.SignatureInvalid => "La signature du manifest est invalide. Le jeu ne peut pas demarrer.",
        ErrorCode.SignatureMissing => "La signature du manifest est absente. Le jeu ne peut pas demarrer.",
        ErrorCode.HashMismatchFile => "Un fichier du jeu est incorrect. Une reparation va le retelecharger.",
        ErrorCode.LauncherTooOld => "Le launcher doit etre mis a jour avant de continuer.",
        ErrorCode.ClientIncompatible => "Ton client n'est pas a jour. Lance la mise a jour pour jouer.",
        ErrorCode.CompatibilityRejectedByServer => "Le serveur a refuse cette version du client.",
        ErrorCode.RealmOffline => "Le royaume est hors ligne pour le moment.",
        ErrorCode.RealmMaintenance => "Maintenance en cours. Reviens dans quelques minutes.",
        ErrorCode.AnotherInstanceRunning => "Le launcher est deja ouvert.",
        _ => "Une erreur est survenue. Copie le diagnostic et transmets-le a un administrateur.",
    };
}
