/*
 * Downloads the hash-addressed objects that a release manifest lists into a local object tree
 * under the root's .jalvivex folder. Plan turns wanted file paths into a deduplicated, key-sorted
 * list of object references. RunAsync drops the ones already on disk and fetches the rest in
 * parallel, each through a retry loop around a single resumable attempt. Each attempt writes a
 * staging .part file, checks its length and SHA-256, then moves it into objects/<prefix>/<2
 * chars>/<next 2>/<hash>. All workers update one shared DownloadProgress through Interlocked and
 * add failures to Errors under a lock.
 */
using System.Net;
using System.Net.Http.Headers;
using Jalvivex.Core.Manifest;
using Jalvivex.Core.Verify;

namespace Jalvivex.Core.Download;

/// <summary>
/// Téléchargement <strong>objet par objet</strong> de contenu adressé par hash (pas d'archive
/// intermédiaire). Contenu-agnostique — <c>files/</c> et <c>chunks/</c> se téléchargent
/// exactement pareil.
///
/// <para>
/// Reprise par volume partiel : chaque objet en attente télécharge vers
/// <c>.jalvivex/staging/&lt;sha256&gt;.part</c> ; au redémarrage, ce fichier est repris avec
/// <c>Range: bytes=N-</c>. Un objet commun à plusieurs fichiers n'est planifié qu'une fois.
/// </para>
/// </summary>
public sealed class ObjectDownloader : IDisposable
{
    public const string StagingDir = "staging";
    public const string ObjectsDir = "objects";

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string _root;
    private readonly ReleaseManifest _manifest;
    private readonly string _baseUrl;
    private readonly int _parallel;
    private readonly int _maxAttempts;

    public string StagingPath { get; }
    public string ObjectsPath { get; }

    /// <summary>Objets abandonnés après le nombre maximal de tentatives.</summary>
    public List<(string Key, string Error)> Errors { get; } = [];

    public ObjectDownloader(
        string root,
        ReleaseManifest manifest,
        int parallel = 4,
        int maxAttempts = 5,
        string? baseUrlOverride = null,
        bool allowInsecure = false,
        HttpClient? http = null)
    {
        _root = Path.GetFullPath(root);
        _manifest = manifest;
        // A parallel value of zero or less becomes 1 so ParallelOptions gets a valid degree.
        // maxAttempts is not clamped, so a value below 1 makes FetchWithRetryAsync throw without
        // sending any request.
        _parallel = Math.Max(1, parallel);
        _maxAttempts = maxAttempts;
        _baseUrl = (baseUrlOverride ?? manifest.BaseUrl).TrimEnd('/');
        if (!_baseUrl.StartsWith("https://", StringComparison.Ordinal) && !allowInsecure)
            throw new InsecureTransportException(
                "base_url en clair refusee: " + _baseUrl + ". allowInsecure n'est destine qu'aux tests.");

        // Ownership is recorded before the default client is substituted, so Dispose only releases
        // a client this instance created.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        StagingPath = Path.Combine(_root, ".jalvivex", StagingDir);
        ObjectsPath = Path.Combine(_root, ".jalvivex", ObjectsDir);
        Directory.CreateDirectory(StagingPath);
        Directory.CreateDirectory(ObjectsPath);
    }

    public static IReadOnlyList<ObjectRef> Plan(ReleaseManifest manifest, IEnumerable<string> wantedPaths)
    {
        // ToDictionary throws if two manifest entries share the same path under ordinal
        // comparison.
        var byPath = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var refs = new Dictionary<string, ObjectRef>(StringComparer.Ordinal);
        foreach (var path in wantedPaths)
        {
            // Wanted paths that are not in the manifest are skipped silently.
            if (!byPath.TryGetValue(path, out var f)) continue;
            if (f.IsChunked)
            {
                // TryAdd keeps the first reference for a Key, so a chunk shared by several files,
                // or repeated within one, is scheduled once.
                foreach (var c in f.Chunks) { var r = new ObjectRef("chunks", c.Sha256, c.Size); refs.TryAdd(r.Key, r); }
            }
            else
            {
                var r = new ObjectRef("files", f.Sha256, f.Size); refs.TryAdd(r.Key, r);
            }
        }
        // The ordinal sort on Key makes the plan independent of the order of wantedPaths.
        return refs.Values.OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// For example, prefix "files" and hash "ab12cd…" give objects/files/ab/12/ab12cd…; the hash
    /// must have at least four characters or the ranges throw.
    /// </summary>
    public string ObjectPath(ObjectRef reference) => Path.Combine(
        ObjectsPath, reference.Prefix, reference.Sha256[..2], reference.Sha256[2..4], reference.Sha256);

    /// <summary>
    /// The name uses only the hash, so a files/ object and a chunks/ object with the same hash
    /// share one .part file.
    /// </summary>
    private string StagingFor(ObjectRef reference) => Path.Combine(StagingPath, reference.Sha256 + ".part");

    /// <summary>
    /// URL de l'objet telle que déclarée par le manifest, avec la base_url du manifest remplacée
    /// par la base effective (éventuellement surchargée).
    /// </summary>
    private string UrlFor(ObjectRef reference) => _manifest
        .ObjectUrl(reference.Prefix, reference.Sha256)
        .Replace(_manifest.BaseUrl.TrimEnd('/'), _baseUrl);

    /// <summary>Objets référencés par <paramref name="needed"/> absents de l'arbre local.</summary>
    public IReadOnlyList<ObjectRef> Missing(IEnumerable<ObjectRef> needed)
        => needed.Where(o => !File.Exists(ObjectPath(o))).ToList();

    /// <summary>
    /// Télécharge en parallèle les objets manquants. Retourne <c>true</c> si tout est présent
    /// et vérifié à l'issue ; les échecs sont dans <see cref="Errors"/>.
    /// </summary>
    public async Task<bool> RunAsync(
        IReadOnlyList<ObjectRef> needed,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        // Presence is checked by existence alone, and the totals cover only missing objects, so
        // DoneBytes measures this run's transfer.
        var todo = Missing(needed);
        Errors.Clear();
        var state = new DownloadProgress { TotalBytes = todo.Sum(o => o.Size), TotalObjects = todo.Count };
        progress?.Report(state);
        if (todo.Count == 0) return true;

        var options = new ParallelOptions { MaxDegreeOfParallelism = _parallel, CancellationToken = cancellation };
        await Parallel.ForEachAsync(todo, options, async (reference, token) =>
        {
            // Only cancellation escapes; any other failure is recorded so the remaining objects
            // keep downloading. The lock is needed because List is not thread-safe.
            try { await FetchWithRetryAsync(reference, state, progress, token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { lock (Errors) Errors.Add((reference.Key, ex.Message)); }
        });

        // The tree is re-checked, so the result is false if an object is still absent even when no
        // error was recorded.
        return Errors.Count == 0 && Missing(needed).Count == 0;
    }

    private async Task FetchWithRetryAsync(
        ObjectRef reference, DownloadProgress state, IProgress<DownloadProgress>? progress,
        CancellationToken cancellation)
    {
        // The waits go 200, 400, 800, 1600, 3200 ms, then stay capped at 4000 ms. No wait follows
        // the last attempt, so five attempts wait 3000 ms in total.
        var delay = TimeSpan.FromMilliseconds(200);
        Exception? last = null;
        for (int attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                await FetchOnceAsync(reference, state, progress, cancellation);
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                last = ex;
                // Corruption confirmée : on repart du partiel propre.
                if (ex is IntegrityException) TryDelete(StagingFor(reference));
                // Network and truncation errors keep the partial file, so the next attempt resumes
                // it with Range.
                if (attempt < _maxAttempts)
                {
                    await Task.Delay(delay, cancellation);
                    delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, 4000));
                }
            }
        }
        throw new IOException($"{reference.Key}: abandon apres {_maxAttempts} tentatives ({last?.Message})");
    }

    private async Task FetchOnceAsync(
        ObjectRef reference, DownloadProgress state, IProgress<DownloadProgress>? progress,
        CancellationToken cancellation)
    {
        string staging = StagingFor(reference);
        // The length of an existing partial file is the resume offset.
        long already = File.Exists(staging) ? new FileInfo(staging).Length : 0;

        // A partial file longer than the object can never verify, so it is discarded.
        if (already > reference.Size)
        {
            TryDelete(staging);
            already = 0;
        }

        // No request is made for an empty object. When already equals Size, the request is also
        // skipped and the code goes straight to verification, which covers a run that stopped
        // between download and move.
        if (reference.Size == 0)
        {
            await File.WriteAllBytesAsync(staging, [], cancellation);
        }
        else if (already < reference.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, UrlFor(reference));
            // An offset of 1000 sends "bytes=1000-", asking for byte 1000 through the end.
            if (already > 0) request.Headers.Range = new RangeHeaderValue(already, null);

            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            // This is tested before EnsureSuccessStatusCode, which would throw a generic error.
            // Deleting the partial file makes the retry start from zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                TryDelete(staging);
                throw new TruncatedTransferException(reference.Key + ": Range refuse (416)");
            }
            response.EnsureSuccessStatusCode();

            // Un serveur sans support des Range renvoie 200 : on repart de zéro.
            if (already > 0 && response.StatusCode != HttpStatusCode.PartialContent)
            {
                TryDelete(staging);
                already = 0;
            }

            // Append is used only after the server confirmed 206, so the appended bytes follow the
            // existing offset.
            var mode = already > 0 ? FileMode.Append : FileMode.Create;
            await using var file = new FileStream(staging, mode, FileAccess.Write, FileShare.None, 256 * 1024, true);
            await using var network = await response.Content.ReadAsStreamAsync(cancellation);

            var buffer = new byte[256 * 1024];
            int read;
            while ((read = await network.ReadAsync(buffer, cancellation)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
                // Workers share one state object, so the counters are updated atomically.
                Interlocked.Add(ref state.DoneBytes, read);
                progress?.Report(state);
            }
        }

        // The file stream was disposed at the end of the block above, so the length read here
        // includes every written byte.
        long received = File.Exists(staging) ? new FileInfo(staging).Length : 0;
        if (received != reference.Size)
            throw new TruncatedTransferException($"{reference.Key}: {received} octets recus sur {reference.Size}");

        // The comparison is ordinal, so the manifest hash must match the HashFile string exactly,
        // including case.
        if (!string.Equals(InstallationVerifier.HashFile(staging), reference.Sha256, StringComparison.Ordinal))
            throw new IntegrityException(reference.Key + ": hash incorrect");

        // Promotion : l'objet entre dans l'arbre commun.
        string final = ObjectPath(reference);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // Overwrite replaces any copy already at the final path, and the move empties the staging
        // slot for this hash.
        File.Move(staging, final, overwrite: true);
        // An object counts as done only after its length and hash have been verified.
        Interlocked.Increment(ref state.DoneObjects);
        progress?.Report(state);
    }

    /// <summary>Supprime les partiels inutiles (<paramref name="keep"/> = hashes encore attendus).</summary>
    public int CleanupStaging(ISet<string>? keep = null)
    {
        int removed = 0;
        foreach (var path in Directory.EnumerateFiles(StagingPath, "*.part"))
        {
            string sha = Path.GetFileNameWithoutExtension(path);
            // A null keep deletes every .part file. The count includes files whose deletion failed
            // inside TryDelete.
            if (keep is null || !keep.Contains(sha)) { TryDelete(path); removed++; }
        }
        return removed;
    }

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed; other exceptions, such as access denied, propagate.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { /* peut suivre */ }
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
