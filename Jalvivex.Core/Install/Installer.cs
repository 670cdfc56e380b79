/*
 * Installs a release by rebuilding each wanted file from content-addressed objects under
 * .jalvivex/objects, either as one whole object or as chunks joined in order, and checks its
 * SHA-256 before it replaces the destination. Install first backs up every existing file it will
 * overwrite or delete into .jalvivex/backup. It then writes the wanted files and removes obsolete
 * ones. Any failure in those steps runs Rollback, which uses that backup together with the Written
 * and Removed lists, and then throws InstallException. On success the install is recorded through
 * InstallationVerifier and the backup is deleted if possible.
 */
using System.Security.Cryptography;
using Jalvivex.Core.Manifest;
using Jalvivex.Core.Paths;
using Jalvivex.Core.Verify;

namespace Jalvivex.Core.Install;

/// <summary>
/// InsufficientSpaceException derives from this, so catching InstallException also covers the space
/// check, which is thrown before any file is touched.
/// </summary>
public class InstallException(string message) : Exception(message);
public sealed class InsufficientSpaceException(string message) : InstallException(message);

public sealed class InstallReport
{
    public List<string> Written { get; } = new();
    public List<string> Removed { get; } = new();
    public bool RolledBack { get; set; }
    public string? Reason { get; set; }
}

public sealed class Installer(string root, ReleaseManifest manifest)
{
    public const string BackupDir = "backup";

    /// <summary>
    /// Normalised to an absolute path once, so object, backup and destination paths are all built
    /// from the same root.
    /// </summary>
    private readonly string _root = Path.GetFullPath(root);

    private string ObjectsPath => Path.Combine(_root, ".jalvivex", "objects");
    private string BackupPath => Path.Combine(_root, ".jalvivex", BackupDir);

    /// <summary>
    /// Example: prefix "chunks" and a hash starting "abcd" give objects/chunks/ab/cd/&lt;full
    /// hash&gt;; a hash shorter than four characters throws when sliced.
    /// </summary>
    private string ObjectFile(string prefix, string sha256) =>
        Path.Combine(ObjectsPath, prefix, sha256[..2], sha256[2..4], sha256);

    /// <summary>
    /// Sums manifest sizes of known wanted paths, ignoring unknown ones; it does not subtract files
    /// already present, so two 10- and 20-byte entries need 30 even when installed. Duplicate
    /// manifest paths make ToDictionary throw.
    /// </summary>
    public long RequiredSpace(IEnumerable<string> wanted)
    {
        Dictionary<string, FileEntry> byPath = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        return wanted.Where(byPath.ContainsKey).Sum(p => byPath[p].Size);
    }

    public long FreeSpace() => new DriveInfo(Path.GetPathRoot(_root)!).AvailableFreeSpace;

    /// <summary>
    /// The destination changes only through the final move, so a missing object or a bad hash
    /// leaves the existing file as it was.
    /// </summary>
    private void Assemble(FileEntry entry, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string temporary = destination + ".wmxnew";
        // FileMode.Create truncates any temporary left by an earlier run before writing.
        using (FileStream output = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024))
        {
            if (entry.IsChunked)
            {
                // Chunks are appended in manifest order; the hash of the whole file is checked
                // afterwards, so a wrong order fails at the hash check.
                foreach (ChunkEntry chunk in entry.Chunks)
                {
                    string objectFile = ObjectFile("chunks", chunk.Sha256);
                    if (!File.Exists(objectFile))
                    {
                        throw new InstallException("chunk absent: " + chunk.Sha256);
                    }

                    using FileStream input = File.OpenRead(objectFile);
                    input.CopyTo(output);
                }
            }
            else
            {
                string objectFile = ObjectFile("files", entry.Sha256);
                if (!File.Exists(objectFile))
                {
                    throw new InstallException("objet absent: " + entry.Sha256);
                }

                using FileStream input = File.OpenRead(objectFile);
                input.CopyTo(output);
            }
        }

        // Ordinal comparison: the manifest hash must match HashFile's output exactly, letter case
        // included.
        if (!string.Equals(InstallationVerifier.HashFile(temporary), entry.Sha256, StringComparison.Ordinal))
        {
            File.Delete(temporary);
            throw new InstallException("hash incorrect apres assemblage: " + entry.Path);
        }

        File.Move(temporary, destination, overwrite: true);
    }

    // Install, with the removal of obsolete files.
    public InstallReport Install(IReadOnlyList<string> wantedPaths, bool checkSpace = true)
    {
        InstallReport report = new();
        Dictionary<string, FileEntry> byPath = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Keeps only paths the manifest knows, in caller order.
        List<string> wanted = wantedPaths.Where(byPath.ContainsKey).ToList();

        if (checkSpace)
        {
            long required = RequiredSpace(wanted);
            long available = FreeSpace();
            if (available < required)
            {
                throw new InsufficientSpaceException($"{required} octets necessaires, {available} disponibles");
            }
        }

        // A fresh backup each time.
        if (Directory.Exists(BackupPath))
        {
            Directory.Delete(BackupPath, recursive: true);
        }

        Directory.CreateDirectory(BackupPath);
        try
        {
            foreach (string path in wanted)
            {
                FileEntry entry = byPath[path];
                string destination = ClientPath.ResolveUnderRoot(_root, path);
                // Only files that already exist get a backup; Rollback treats a missing backup as
                // meaning the file was new.
                if (File.Exists(destination))
                {
                    string backupFile = Path.Combine(BackupPath, path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);
                    File.Copy(destination, backupFile, overwrite: true);
                }

                // A file that fails here never enters Written, and its destination still holds the
                // previous content.
                try { Assemble(entry, destination); }
                catch
                {
                    // A half-written temporary beside the destination does not survive the failure.
                    if (File.Exists(destination + ".wmxnew")) File.Delete(destination + ".wmxnew");
                    throw;
                }
                report.Written.Add(path);
            }

            // Obsolete removal runs inside the try so its failures also roll back written files.
            // Each removal enters the report as it happens, so a later failure restores it too.
            RemoveObsolete(report.Removed);
        }
        catch (Exception error) // Any failure: return to the previous state, leave no half version.
        {
            // Rollback clears both lists, then the original error is rethrown only as a message in
            // a new InstallException.
            Rollback(report);
            report.RolledBack = true;
            report.Reason = error.Message;
            throw new InstallException("installation annulee et restauree: " + error.Message);
        }

        // Recording happens only after every write and removal has succeeded.
        InstallationVerifier.Record(_root, manifest);
        try
        {
            // Only IOException is swallowed here; other exception types still propagate after the
            // install has been recorded.
            Directory.Delete(BackupPath, recursive: true);
        }
        catch (IOException)
        {
            // Backup kept if deletion fails; next install recreates it.
        }

        return report;
    }

    /// <summary>
    /// Removes client files matching a safe obsolete pattern unless a preserve pattern also
    /// matches. Each file is backed up before deletion and appended to the given list, which is the
    /// list Rollback later reads.
    /// </summary>
    private List<string> RemoveObsolete(List<string> removed)
    {
        List<string> patterns = manifest.Obsolete
            .Where(p => ClientPath.IsSafe(p.Replace("**", "x").Replace("*", "x"))) // pattern safety
            .ToList();
        if (patterns.Count == 0)
        {
            return removed;
        }

        // ToList takes a snapshot of the files first, so deleting during the loop does not disturb
        // the enumeration.
        foreach (string local in InstallationVerifier.EnumerateClientFiles(_root).ToList())
        {
            // Preserve is checked first, so a file matching both lists is kept.
            if (ClientPath.MatchesAny(manifest.Preserve, local) || !ClientPath.MatchesAny(patterns, local))
            {
                continue;
            }

            string destination;
            try
            {
                destination = ClientPath.ResolveUnderRoot(_root, local);
            }
            catch (InvalidPathException)
            {
                continue; // Path refused: skip, nothing to remove.
            }

            string backupFile = Path.Combine(BackupPath, local.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);
            // The copy comes before the delete, so a removed file always has a backup for Rollback
            // to restore.
            File.Copy(destination, backupFile, overwrite: true);
            File.Delete(destination);
            removed.Add(local);
        }

        return removed;
    }

    /// <summary>
    /// Restores in Written-then-Removed order: a path with a backup is copied back, and a written
    /// path without one is deleted. Example: an overwritten "b.dat" is restored, while a newly
    /// created "a.dat" is removed.
    /// </summary>
    private void Rollback(InstallReport report)
    {
        foreach (string local in report.Written.Concat(report.Removed))
        {
            string backupFile = Path.Combine(BackupPath, local.Replace('/', Path.DirectorySeparatorChar));
            string destination = Path.Combine(_root, local.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(backupFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(backupFile, destination, overwrite: true);
            }
            else if (File.Exists(destination) && report.Written.Contains(local))
            {
                File.Delete(destination); // Did not exist before: rollback removes it.
            }
        }

        report.Written.Clear();
        report.Removed.Clear();
    }
}
