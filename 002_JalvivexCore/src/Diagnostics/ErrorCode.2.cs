namespace Jalvivex.Core.Diagnostics
{
    /// <summary>
    /// Codes d'erreur de l'architecture de production. Stables : on ne renumérote pas un code existant.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,

        NetworkUnreachable = 100,
        NetworkTimeout = 101,
        HttpInsecureRefused = 102,
        CdnObjectMissing = 103,
        CdnRangeUnsupported = 104,

        TlsHandshakeFailed = 200,
        TlsCertificateInvalid = 201,

        DiskFull = 300,
        DiskWriteFailed = 301,
        PermissionDenied = 302,
        FileLocked = 303,
        PathTooLong = 304,

        ManifestUnreachable = 400,
        ManifestMalformed = 401,
        ManifestSchemaUnsupported = 402,
        ManifestPathRejected = 403,

        /// <summary>
        /// The 410s leave a gap after the manifest codes and keep signature errors apart from them.
        /// </summary>
        SignatureMissing = 411,
        SignatureInvalid = 412,
        SignatureAlgorithmUnexpected = 413,

        HashMismatchFile = 500,
        HashMismatchChunk = 501,
        ExtractionFailed = 502,
        ArchiveTooLarge = 503,

        LauncherTooOld = 600,
        ClientIncompatible = 601,

        /// <summary>
        /// Kept next to the other compatibility codes in the 600 range.
        /// </summary>
        CompatibilityRejectedByServer = 602,

        RealmOffline = 700,
        RealmMaintenance = 701,

        /// <summary>
        /// The 800 range mixes rollback, updater and single-instance failures; the values are fixed
        /// even where the grouping looks loose.
        /// </summary>
        RollbackPerformed = 800,
        RollbackFailed = 801,

        UpdaterFailed = 802,

        AnotherInstanceRunning = 803
    }
}
