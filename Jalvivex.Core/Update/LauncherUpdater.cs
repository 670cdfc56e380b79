using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvivex.Core.Crypto;

namespace Jalvivex.Core.Update;

/// <summary>
/// Manifeste launcher, servi signé. C'est dans ce fichier que
/// réside l'autorité : les binaires téléchargés ne sont exécutés qu'après vérification de leur hash.
/// </summary>
public sealed record LauncherRelease
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("notes")] public string Notes { get; init; } = "";
}

public sealed record UpdateCheck(bool Available, LauncherRelease? Release, string? Reason);

/// <summary>
/// Mise à jour du launcher : vérification d'un descripteur signé, téléchargement de l'archive,
/// contrôle SHA-256, extraction dans un dossier de staging, puis passage la main à l'updater externe.
/// Le launcher ne remplace jamais ses propres fichiers en cours d'exécution (Windows verrouille les .dll chargées).
/// </summary>
public sealed class LauncherUpdater
{
    /// <summary>Dossier contenant l'updater externe, livré à côté du launcher.</summary>
    public const string UpdaterFolder = "updater";

    private readonly HttpClient _http;
    private readonly ManifestVerifier _verifier;
    private readonly string _baseUrl;
    private readonly Version _currentVersion;

    public LauncherUpdater(string baseUrl, string publicKeyBase64, Version currentVersion, HttpClient? http = null)
    {
        _baseUrl = baseUrl;
        _currentVersion = currentVersion;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _verifier = new ManifestVerifier(publicKeyBase64);
    }

    /// <summary>Où les updates sont préparées (hors du dossier d'installation, donc modifiable).</summary>
    public static string StagingRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Jalvivex", "update");

    public async Task<UpdateCheck> CheckAsync(CancellationToken cancellation = default)
    {
        byte[] descriptor;
        string signature;
        try
        {
            descriptor = await _http.GetByteArrayAsync(_baseUrl + "/launcher/latest.json", cancellation);
            // The signature is fetched as text and checked over the exact descriptor bytes, before
            // any JSON parsing.
            signature = await _http.GetStringAsync(_baseUrl + "/launcher/latest.json.sig", cancellation);
        }
        catch (HttpRequestException ex)
        {
            return new UpdateCheck(false, null, ex.Message);
        }

        if (!_verifier.TryVerify(descriptor, signature, out string? reason))
            return new UpdateCheck(false, null, "signature refusee: " + reason);

        var release = JsonSerializer.Deserialize<LauncherRelease>(descriptor);
        if (release == null || !Version.TryParse(release.Version, out Version? version))
            return new UpdateCheck(false, null, "descripteur illisible");

        // Only HTTPS download URLs are accepted, even inside a signed descriptor.
        if (!release.Url.StartsWith("https://", StringComparison.Ordinal))
            return new UpdateCheck(false, null, "url de mise a jour non HTTPS");

        // Versions compare numerically, e.g. 1.10.0 is newer than 1.9.0; an equal or older version
        // reports "deja a jour" but still returns the release.
        return version > _currentVersion
            ? new UpdateCheck(true, release, null)
            : new UpdateCheck(false, release, "deja a jour");
    }

    /// <summary>
    /// Télécharge et prépare l'update dans le dossier de staging. Retourne le dossier contenant le launcher
    /// nouvelle version, prêt à être poussé par l'updater externe.
    /// </summary>
    public async Task<string> StageAsync(LauncherRelease release, IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(StagingRoot);
        string archive = Path.Combine(StagingRoot, "jalvivex-" + release.Version + ".zip");

        using (HttpResponseMessage response = await _http.GetAsync(release.Url,
                   HttpCompletionOption.ResponseHeadersRead, cancellation))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(archive);
            await using (Stream network = await response.Content.ReadAsStreamAsync(cancellation))
            {
                var buffer = new byte[256 * 1024];
                long done = 0;
                int read;
                while ((read = await network.ReadAsync(buffer, cancellation)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    done += read;
                    // Progress is a percentage; with Size 0 or below nothing is reported, to avoid
                    // dividing by zero.
                    if (release.Size > 0) progress?.Report(100.0 * done / release.Size);
                }
            }
        }

        string actual;
        await using (var file = File.OpenRead(archive))
        {
            byte[] digest = await SHA256.HashDataAsync(file, cancellation);
            actual = Convert.ToHexString(digest).ToLowerInvariant();
        }
        // The hash is checked before any extraction, so a bad archive is deleted and never
        // unpacked.
        if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(archive);
            throw new InvalidOperationException("archive de mise a jour corrompue");
        }

        string extractTo = Path.Combine(StagingRoot, release.Version);
        // Any earlier staging of the same version is wiped so no leftover files mix into the new
        // tree.
        if (Directory.Exists(extractTo)) Directory.Delete(extractTo, recursive: true);
        Directory.CreateDirectory(extractTo);
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            // The trailing separator stops a sibling such as "1.2.0x" from passing the prefix test
            // for "1.2.0".
            string rootFull = Path.GetFullPath(extractTo) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue; // dossier
                string destination = Path.GetFullPath(Path.Combine(extractTo, entry.FullName));
                // Entries whose resolved path leaves the staging folder (e.g. "../x.dll") abort
                // the whole extraction.
                if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("entree hors dossier: " + entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }
        }
        File.Delete(archive);
        return extractTo;
    }

    /// <summary>
    /// Remet la main à l'updater externe (une copie du runner dans le staging, pour ne pas verrouiller
    /// <c>updater\</c> pendant qu'il y travaille). C'est l'updater, processus
    /// indépendant, qui attend la fermeture, met à jour, relance, et revert au besoin.
    /// </summary>
    public static void HandOff(string stagedDirectory)
    {
        // The trailing separator is stripped so the --target argument has the same form whether or
        // not BaseDirectory ends with one.
        string installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string bundledUpdater = Path.Combine(installDir, UpdaterFolder);
        if (!Directory.Exists(bundledUpdater) || !File.Exists(Path.Combine(bundledUpdater, "JalvivexUpdater.exe")))
            throw new FileNotFoundException(
                $"updater introuvable dans {bundledUpdater}. Le launcher ne peut pas se mettre a jour.");

        // Copie du runner hors de updater\ pour ne pas verrouiller ce dossier pendant sa propre mise a jour.
        string runnerCopy = Path.Combine(StagingRoot, "runner");
        if (Directory.Exists(runnerCopy))
            try { Directory.Delete(runnerCopy, recursive: true); } catch (IOException) { }
        Directory.CreateDirectory(runnerCopy);
        // Directories are created first so empty ones in the updater folder are copied too.
        foreach (string dir in Directory.EnumerateDirectories(bundledUpdater, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(runnerCopy, Path.GetRelativePath(bundledUpdater, dir)));
        foreach (string file in Directory.EnumerateFiles(bundledUpdater, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(runnerCopy, Path.GetRelativePath(bundledUpdater, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }

        string updaterExe = Path.Combine(runnerCopy, "JalvivexUpdater.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = updaterExe,
            WorkingDirectory = runnerCopy,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each value, so paths with spaces reach the updater intact.
        startInfo.ArgumentList.Add("--source=" + stagedDirectory);
        startInfo.ArgumentList.Add("--target=" + installDir);
        // The updater gets our process id so it can wait for this launcher to exit before
        // replacing files.
        startInfo.ArgumentList.Add("--pid=" + Environment.ProcessId);
        startInfo.ArgumentList.Add("--relaunch=" + Path.Combine(installDir, "Jalvivex.Launcher.exe"));
        var updater = Process.Start(startInfo);

        // Le passage de main est vérifiable : si l'updater meurt tout de suite, le launcher ne doit pas le
        // croire sur parole.
        if (updater == null)
            throw new InvalidOperationException("l'updater n'a pas demarre");
        // Exiting within 1.5 s is treated as a failed start; still running after that counts as a
        // successful hand-off.
        if (updater.WaitForExit(milliseconds: 1500))
            throw new InvalidOperationException(
                $"l'updater s'est arrete immediatement (code {updater.ExitCode}). " +
                "Voir %LOCALAPPDATA%/Jalvivex/updater.log");
    }
}
