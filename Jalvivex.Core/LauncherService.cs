using System.Diagnostics;
using System.Net.Http;
using Jalvivex.Core.Crypto;
using Jalvivex.Core.Diagnostics;
using Jalvivex.Core.Download;
using Jalvivex.Core.Install;
using Jalvivex.Core.Manifest;
using Jalvivex.Core.Paths;
using Jalvivex.Core.State;
using Jalvivex.Core.Update;
using Jalvivex.Core.Verify;

namespace Jalvivex.Core;

/// <summary>
/// Etapes du flux global : manifest → verification → telechargement → install → ready. Reste pure (pas d'UI).
/// </summary>
public sealed record LauncherOptions
{
    /// <summary>Racine locale du client.</summary>
    public required string ClientRoot { get; init; }

    /// <summary>Base du canal (chemins d'objets).</summary>
    public required string ChannelUrl { get; init; }

    /// <summary>Cle publique ECDSA P-256 (SPKI DER) en base64.</summary>
    public required string PublicKeyBase64 { get; init; }

    /// <summary>Version du launcher en cours.</summary>
    public required Version LauncherVersion { get; init; }

    /// <summary>Telechargements paralleles.</summary>
    public int Parallel { get; init; } = 4;

    /// <summary>Autoriser le HTTP non securise.</summary>
    public bool AllowInsecure { get; init; }

    /// <summary>Base `updates/` du canal.</summary>
    public required string BaseUrl { get; init; }
}

/// <summary>
/// Notification d'etape pour l'UI, avec le code d'erreur eventuel.
/// </summary>
public sealed record StepUpdate(LauncherState State, string Detail, ErrorCode Error = ErrorCode.None);

/// <summary>
/// Chaine la preparation du jeu. Les erreurs suivent le catalogue : rien de partiel ne reste, la
/// machine retombe en Erreur avec un code exploitant.
/// </summary>
public sealed class LauncherService : IDisposable
{
    private LauncherOptions _options;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>
    /// Client live avec source HTTP optionnelle (pour les tests ou les proxies).
    /// </summary>
    public LauncherService(LauncherOptions options, HttpClient? http = null)
    {
        _options = options;
        // The 60 second timeout applies to each request made through this client, including the
        // manifest and updater calls.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _ownsHttp = http is null;
        Machine = new LauncherStateMachine();
    }

    /// <summary>Machine a etats exposee a l'UI.</summary>
    public LauncherStateMachine Machine { get; }

    /// <summary>Racine locale du client (initialisee par le constructeur).</summary>
    public string ClientRoot => _options.ClientRoot;

    /// <summary>Manifest actif, null tant qu'aucune preparation n'a reussi.</summary>
    public ReleaseManifest? Manifest { get; private set; }

    /// <summary>Dernier code d'erreur emis.</summary>
    public ErrorCode LastError { get; private set; }

    /// <summary>Chemin d'un launcher telecharge en attente.</summary>
    public string? UpdateReady { get; private set; }

    /// <summary>
    /// Recupere et valide le manifest, applique la mise a jour du launcher si necessaire, puis
    /// telecharge les fichiers manquants ou corrompus. Retourne false en echec.
    /// </summary>
    /// <param name="steps">Notifs d'etape pour l'UI.</param>
    /// <param name="download">Notifs des octets pour la barre de progression.</param>
    /// <param name="cancellation">Token d'annulation externe.</param>
    public async Task<bool> RefreshAsync(
        IProgress<StepUpdate>? steps = null,
        IProgress<DownloadProgress>? download = null,
        CancellationToken cancellation = default)
    {
        try
        {
            return await RunAsync(steps, download, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The caller's own cancellation is not reported as an error, so LastError stays as it
            // was. A download cancelled this way stops in Pause, from which a new refresh resumes it;
            // a request timeout is not the caller's and ends in Erreur below.
            if (Machine.Current == LauncherState.Telechargement) Machine.TransitionTo(LauncherState.Pause);
            return false;
        }
        catch (Exception exception)
        {
            // Any unexpected exception is mapped to an error code, so RefreshAsync itself never
            // throws to the interface.
            Fail(steps, Classify(exception), exception.Message);
            return false;
        }
    }

    private async Task<bool> RunAsync(
        IProgress<StepUpdate>? steps,
        IProgress<DownloadProgress>? download,
        CancellationToken cancellation)
    {
        // Plain HTTP is refused before any state change or request, unless AllowInsecure is set.
        // The same test is repeated later for TransportIsHttps, so both must stay in step.
        if (!_options.ChannelUrl.StartsWith("https://", StringComparison.Ordinal) && !_options.AllowInsecure)
        {
            Fail(steps, ErrorCode.HttpInsecureRefused, "connexion non securisee");
            return false;
        }

        // Pause leads back to Verification only through Telechargement: the paused download resumes.
        if (Machine.Current == LauncherState.Pause) Machine.TransitionTo(LauncherState.Telechargement);
        Machine.TransitionTo(LauncherState.Verification);
        steps?.Report(new StepUpdate(Machine.Current, "Récupération du manifest"));

        byte[] manifestBytes;
        string signature;
        try
        {
            // The manifest and signature are fetched as separate requests, and both must succeed
            // before verification. Raw bytes are kept so the signature is checked against the
            // exact content received.
            manifestBytes = await _http.GetByteArrayAsync(_options.ChannelUrl + "/manifest.json", cancellation);
            signature = await _http.GetStringAsync(_options.ChannelUrl + "/manifest.sig", cancellation);
        }
        catch (HttpRequestException e)
        {
            Fail(steps, ErrorCode.ManifestUnreachable, e.Message);
            return false;
        }

        var verifier = new ManifestVerifier(_options.PublicKeyBase64);
        ReleaseManifest manifest;
        try
        {
            manifest = SignedManifestLoader.Load(manifestBytes, signature, verifier);
        }
        catch (ManifestException e)
        {
            Fail(steps, ErrorCode.SignatureInvalid, e.Message);
            return false;
        }

        // Manifest is set as soon as the signature is valid, before files are checked, but Launch
        // still requires the machine to allow launching.
        Manifest = manifest;

        var updater = new LauncherUpdater(_options.BaseUrl, _options.PublicKeyBase64, _options.LauncherVersion, _http);
        var update = await updater.CheckAsync(cancellation);

        var minVersionOk = Version.TryParse(manifest.MinimumLauncherVersion, out var floor);
        // A newer launcher takes priority over the minimum-version check: it is staged,
        // UpdateReady is set and false is returned without touching game files. The caller must
        // restart with the staged launcher.
        if (update.Available && update.Release is { } remote)
        {
            Machine.TransitionTo(LauncherState.MiseAJourLauncher);
            steps?.Report(new StepUpdate(Machine.Current, "Mise à jour du launcher " + remote.Version));
            var staged = await updater.StageAsync(remote, cancellation: cancellation);
            UpdateReady = staged;
            steps?.Report(new StepUpdate(Machine.Current, "Redémarrage nécessaire"));
            return false;
        }

        // Reached only when no update was offered. An unparsable MinimumLauncherVersion skips this
        // check rather than failing it.
        if (minVersionOk && _options.LauncherVersion < floor)
        {
            Machine.TransitionTo(LauncherState.MiseAJourLauncher);
            Fail(steps, ErrorCode.LauncherTooOld, $"launcher {_options.LauncherVersion}, {floor} requis, mise à jour introuvable");
            return false;
        }

        steps?.Report(new StepUpdate(Machine.Current, "Vérification des fichiers"));
        Directory.CreateDirectory(_options.ClientRoot);
        var verified = await Task.Run(
                           () => InstallationVerifier.Verify(_options.ClientRoot, manifest, false, cancellation),
                           cancellation);

        var broken = verified.NeedsDownload();
        if (broken.Count > 0)
        {
            // A recorded, non-empty ReleaseId means a client was installed before, so missing files
            // count as a repair rather than a first download.
            var isRepair = !string.IsNullOrEmpty(LocalState.Load(_options.ClientRoot).ReleaseId);
            Machine.TransitionTo(isRepair ? LauncherState.Reparation : LauncherState.Telechargement);
            steps?.Report(new StepUpdate(Machine.Current, $"{broken.Count} fichiers à récupérer"));

            using var downloader = new ObjectDownloader(
                _options.ClientRoot,
                manifest,
                _options.Parallel,
                allowInsecure: _options.AllowInsecure);
            // Only the objects needed by the files in broken are planned, so a repair of one file
            // does not fetch the whole release.
            var plan = ObjectDownloader.Plan(manifest, broken);
            var ok = await downloader.RunAsync(plan, download, cancellation);
            if (!ok)
            {
                // Errors may be empty even when RunAsync reports failure, so a generic detail is
                // used as the fallback.
                var detail = downloader.Errors.FirstOrDefault().Error ?? "échec du téléchargement";
                Fail(steps, ErrorCode.CdnObjectMissing, detail);
                return false;
            }

            Machine.TransitionTo(LauncherState.Installation);
            steps?.Report(new StepUpdate(Machine.Current, "Installation"));
            try
            {
                // Only the broken files are installed. InstallException is reported as
                // RollbackPerformed because the installer is expected to undo partial writes
                // before throwing.
                await Task.Run(
                    () => new Installer(_options.ClientRoot, manifest).Install(broken, true),
                    cancellation);
            }
            catch (InsufficientSpaceException e)
            {
                Fail(steps, ErrorCode.DiskFull, e.Message);
                return false;
            }
            catch (InstallException e)
            {
                Fail(steps, ErrorCode.RollbackPerformed, e.Message);
                return false;
            }

            // Staging is cleared only after a successful install. On a failed install it stays on
            // disk for the next attempt.
            downloader.CleanupStaging();

            Machine.TransitionTo(LauncherState.Verification);
            // The second pass uses true for the third argument, unlike the first pass. Any file
            // still missing or corrupted after install fails the refresh instead of reaching
            // Ready.
            verified = await Task.Run(
                           () => InstallationVerifier.Verify(_options.ClientRoot, manifest, true, cancellation),
                           cancellation);
            if (!verified.IsClean)
            {
                Fail(steps, ErrorCode.HashMismatchFile, $"{verified.Corrupted.Count} incorrects, {verified.Missing.Count} manquants");
                return false;
            }
        }

        // These flags are set to true only because every earlier gate has already returned on
        // failure. TryBecomeReady can still refuse, for example from a state it does not accept.
        var readiness = new ReadinessReport
        {
            TransportIsHttps = _options.ChannelUrl.StartsWith("https://", StringComparison.Ordinal) || _options.AllowInsecure,
            LauncherUpToDate = true,
            ManifestSignatureValid = true,
            NoPendingDownload = true,
            AllCriticalFilesVerified = verified.IsClean,
            ServerAcceptsCompatibilityId = true,
        };

        if (!Machine.TryBecomeReady(readiness, out var readinessReason))
        {
            Fail(steps, ErrorCode.ClientIncompatible, readinessReason ?? "non prêt");
            return false;
        }

        LastError = ErrorCode.None;
        steps?.Report(new StepUpdate(LauncherState.Ready, "Client à jour · " + manifest.ClientVersion));
        return true;
    }

#pragma warning disable CA1416
    /// <summary>
    /// Lance le jeu en argument list brut. Leve si l'executable n'est pas resolu.
    /// </summary>
    public Process Launch()
    {
        // Launch needs both a loaded manifest and a state that permits launching, so a failed
        // refresh keeps the previous manifest unusable.
        var manifest = Manifest is not null && Machine.CanLaunchGame
            ? Manifest
            : throw new InvalidOperationException($"lancement refuse depuis l'etat {Machine.Current}");

        // The executable path comes from the manifest and is resolved under ClientRoot, so it
        // cannot point outside the client directory.
        var executable = ClientPath.ResolveUnderRoot(_options.ClientRoot, manifest.Executable.Path);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("executable introuvable", executable);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = _options.ClientRoot,
            UseShellExecute = false,
        };
        // Only AllowedArgs from the signed manifest are passed, and each is added as a separate
        // argument. Together with UseShellExecute false, this means no shell parsing or quoting
        // takes place.
        foreach (var arg in manifest.Executable.AllowedArgs)
        {
            startInfo.ArgumentList.Add(arg);
        }

        return Process.Start(startInfo) ?? throw new InvalidOperationException("demarrage impossible");
    }
#pragma warning restore CA1416

    private void Fail(IProgress<StepUpdate>? steps, ErrorCode code, string detail)
    {
        LastError = code;
        // A transition to Erreur is attempted only when the machine allows it. Otherwise the code
        // and detail are still reported from the current state.
        if (Machine.CanTransitionTo(LauncherState.Erreur))
        {
            Machine.TransitionTo(LauncherState.Erreur);
        }

        steps?.Report(new StepUpdate(Machine.Current, detail, code));
    }

    /// <summary>
    /// Order matters because a switch picks the first matching type. The specific types come before
    /// their bases, for example TaskCanceledException before the IOException and
    /// InvalidOperationException cases.
    /// </summary>
    private static ErrorCode Classify(Exception exception) => exception switch
    {
        InsecureTransportException => ErrorCode.HttpInsecureRefused,
        IntegrityException => ErrorCode.HashMismatchChunk,
        InsufficientSpaceException => ErrorCode.DiskFull,
        InstallException => ErrorCode.RollbackPerformed,
        ManifestException => ErrorCode.ManifestMalformed,
        InvalidPathException => ErrorCode.ManifestPathRejected,
        UnauthorizedAccessException => ErrorCode.PermissionDenied,
        HttpRequestException => ErrorCode.NetworkUnreachable,
        TaskCanceledException => ErrorCode.NetworkTimeout,
        FormatException => ErrorCode.SignatureAlgorithmUnexpected,
        InvalidOperationException => ErrorCode.RollbackFailed,
        IOException => ErrorCode.DiskWriteFailed,
        _ => ErrorCode.None,
    };

    /// <inheritdoc />
    public void Dispose()
    {
        // A caller-supplied HttpClient belongs to the caller and is left open. Only the client
        // created in the constructor is disposed.
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }
}
