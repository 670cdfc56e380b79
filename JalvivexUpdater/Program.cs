/*
 * Replaces an installed folder with a new one, using the arguments --source, --target, --relaunch
 * and an optional --pid. It waits for the given process to exit, copies the target to a sibling
 * ".ancien" backup, copies the source over the target, then starts the relaunch program as a smoke
 * test. If the test fails, the backup is copied back and the program restarted. Exit codes are 0
 * for success, 1 for restored, 2 for a wait timeout, 3 for a failed restore and 4 for any other
 * error.
 */
using System.Diagnostics;

var journal = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "Jalvivex", "updater.log");
AppDomain.CurrentDomain.UnhandledException += (_, e) => Log($"PLANTAGE NON RATTRAPE : {e.ExceptionObject}");
Log($"demarrage, {args.Length} argument(s) : {string.Join(" ", args)}");

// Only "--name=value" arguments are kept, and the value keeps any later '=' signs, so
// "--target=a=b" gives "a=b".
var arguments = args
    .Where(a => a.StartsWith("--", StringComparison.Ordinal) && a.Contains('='))
    .Select(a => a[2..].Split('=', 2))
    .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);

// An empty value counts as missing.
static string Argument(Dictionary<string, string> values, string name) =>
    values.TryGetValue(name, out var value) && value.Length > 0
        ? value
        : throw new ArgumentException($"argument --{name} manquant");

try
{
    var source = Argument(arguments, "source");
    var target = Argument(arguments, "target");
    var relaunch = Argument(arguments, "relaunch");
    // A missing or unparsable pid gives 0, which skips the wait.
    var pid = int.TryParse(arguments.GetValueOrDefault("pid"), out var p) ? p : 0;

    Log($"mise a jour {source} -> {target}");

    // Wait until the launcher has really exited before touching its folder.
    if (pid > 0)
    {
        try
        {
            if (!Process.GetProcessById(pid).WaitForExit(30000))
            {
                Log("le launcher ne s'est pas ferme en 30 s, abandon");
                return 2;
            }
        }
        catch (ArgumentException) { }
    }

    Thread.Sleep(700); // let Windows release file locks properly.

    var backup = target + ".ancien";
    // Clearing an old backup stops its stale files from mixing into the new copy.
    if (Directory.Exists(backup))
        Directory.Delete(backup, true);

    Log("sauvegarde de la version actuelle");
    CopyDirectory(target, backup);

    try
    {
        Log("installation de la nouvelle version");
        // Files are overwritten, but files absent from the source stay in the target.
        CopyDirectory(source, target);

        Log("test de demarrage");
        using var smoke = Process.Start(new ProcessStartInfo
        {
            FileName = relaunch,
            WorkingDirectory = target,
            UseShellExecute = false,
        });
        // A process still running after 5 s, or one that exits with code 0, passes; only a failed
        // start or a quick non-zero exit fails.
        if (smoke == null || (smoke.WaitForExit(5000) && smoke.ExitCode != 0))
            throw new InvalidOperationException(
                $"le nouveau launcher s'est arrete immediatement (code {smoke?.ExitCode})");

        Log("mise a jour reussie");
        try
        {
            Directory.Delete(backup, true);
            Directory.Delete(source, true);
        }
        catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException)
        {
            // The new launcher already runs: a leftover folder does not undo the update.
            Log($"nettoyage incomplet : {cleanupEx.Message}");
        }
        return 0;
    }
    catch (Exception ex)
    {
        Log($"echec ({ex.Message}), restauration");
        try
        {
            // Files added by the new version are not removed by this restore.
            CopyDirectory(backup, target);
            Process.Start(new ProcessStartInfo
            {
                FileName = relaunch,
                WorkingDirectory = target,
                UseShellExecute = false,
            });
            Log("ancienne version restauree et relancee");
        }
        catch (Exception restoreEx)
        {
            Log($"RESTAURATION IMPOSSIBLE : {restoreEx.Message}");
            Log($"la version precedente reste disponible dans {backup}");
            // The backup is not deleted here, so it stays available for a manual restore.
            return 3;
        }
        return 1;
    }
}
catch (Exception ex)
{
    Log($"erreur: {ex.Message}");
    return 4;
}

// Directories are created first so that empty ones are copied too.
static void CopyDirectory(string source, string destination)
{
    Directory.CreateDirectory(destination);
    foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
        var target = Path.Combine(destination, Path.GetRelativePath(source, file));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Each file gets up to five tries, waiting 400, 800, 1200, then 1600 ms; the fifth
        // IOException propagates.
        for (var attempt = 1; ; attempt++)
        {
            try { File.Copy(file, target, overwrite: true); break; }
            catch (IOException) when (attempt < 5) { Thread.Sleep(400 * attempt); }
        }
    }
}

// Failures writing the journal are swallowed so that logging never aborts the update.
void Log(string message)
{
    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}";
    Console.WriteLine(line);
    try
    {
        Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
        File.AppendAllText(journal, line + Environment.NewLine);
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
}
