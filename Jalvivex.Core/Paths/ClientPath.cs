using System.Text;
using System.Text.RegularExpressions;

namespace Jalvivex.Core.Paths;

/// <summary>
/// Path validation rules. The client must refuse any path that could escape its
/// own directory or play tricks with the Windows file system, before ever
/// building a real file path from manifest data.
/// </summary>
public static class ClientPath
{
    public const int MaxPathLength = 240;

    public const int MaxSegmentLength = 200;

    /// <summary>
    /// Only the part of a segment before its first dot is looked up, case-insensitively. So
    /// 'nul.txt' and 'COM1.tar.gz' are both refused.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "con", "prn", "aux", "nul",
        "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
        "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9",
    };

    /// <summary>
    /// Control characters and the characters Windows forbids in names. TryNormalize turns
    /// backslashes into slashes first, so a backslash never reaches this test from there.
    /// </summary>
    private static readonly Regex BadChars = new("[\\x00-\\x1f\\x7f<>:\"|?*\\\\]", RegexOptions.Compiled);
    /// <summary>
    /// Runs after slash unification, so 'C:foo' and 'C:\x' are both refused here.
    /// </summary>
    private static readonly Regex DriveLetter = new("^[A-Za-z]:", RegexOptions.Compiled);

    /// <summary>
    /// Normalises a manifest path: forward slashes, no drive letter, no absolute
    /// path, no empty or relative segment, no Windows reserved name.
    /// </summary>
    public static bool TryNormalize(string? raw, out string normalized, out string? reason)
    {
        normalized = string.Empty;
        reason = null;

        if (string.IsNullOrEmpty(raw))
        {
            reason = "chemin vide";
            return false;
        }

        var unified = raw.Replace('\\', '/');
        if (unified.StartsWith('/'))
        {
            reason = "chemin absolu refuse";
            return false;
        }

        if (DriveLetter.IsMatch(unified))
        {
            reason = "lettre de lecteur refusee";
            return false;
        }

        // RemoveEmptyEntries collapses doubled and trailing slashes, so 'a//b/' becomes 'a/b'.
        var segments = unified.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            reason = "chemin vide apres normalisation";
            return false;
        }

        foreach (var segment in segments)
        {
            if (segment is "." or "..")
            {
                reason = $"segment relatif refuse: '{raw}'";
                return false;
            }

            if (BadChars.IsMatch(segment))
            {
                reason = "caractere interdit";
                return false;
            }

            // Windows silently strips trailing dots and spaces, which would let
            // two manifest paths collapse onto the same file on disk.
            if (segment != segment.TrimEnd(' ', '.'))
            {
                reason = "segment terminant par espace ou point";
                return false;
            }

            if (segment.Length > MaxSegmentLength)
            {
                reason = "segment trop long";
                return false;
            }

            var stem = segment.Split('.', 2)[0];
            if (Reserved.Contains(stem))
            {
                reason = "nom reserve Windows";
                return false;
            }
        }

        var joined = string.Join('/', segments);
        // Length is measured on the rejoined form, after empty segments were dropped.
        if (joined.Length > MaxPathLength)
        {
            reason = $"chemin trop long ({joined.Length})";
            return false;
        }

        normalized = joined;
        return true;
    }

    /// <summary>
    /// IsSafe discards the reason, while Normalize throws with it.
    /// </summary>
    public static bool IsSafe(string? raw) => TryNormalize(raw, out _, out _);

    public static string Normalize(string raw)
    {
        if (!TryNormalize(raw, out var normalized, out var reason))
            throw new InvalidPathException($"{reason}: '{raw}'");
        return normalized;
    }

    /// <summary>
    /// Resolves a normalised manifest path against the client root, refusing any
    /// result that lands outside it — even through the root itself.
    /// </summary>
    public static string ResolveUnderRoot(string root, string manifestPath)
    {
        var normalized = Normalize(manifestPath);
        // Trimming the separator makes the prefix test below behave the same for roots given with
        // or without a trailing slash.
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var combined = Path.GetFullPath(Path.Combine(fullRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));

        // Appending the separator stops a sibling such as 'game2' from passing for root 'game',
        // and the root itself is never returned. Case is ignored.
        if (!combined.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidPathException($"'{manifestPath}' sort de la racine du client");

        // Reject anything that would be reached through a symbolic link or a
        // junction placed inside the client directory by a previous run.
        for (var current = Path.GetDirectoryName(combined); current is not null && current.Length > fullRoot.Length; current = Path.GetDirectoryName(current))
        {
            var info = new DirectoryInfo(current);
            if (info.Exists && info.LinkTarget is not null)
                throw new InvalidPathException($"'{manifestPath}' traverse un lien: {current}");
        }

        return combined;
    }

    /// <summary>Case-insensitive match of <c>**</c>, <c>*</c> and <c>?</c> globs.</summary>
    public static bool Matches(string pattern, string path)
    {
        var escaped = new StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            if (i + 2 < pattern.Length && pattern[i] == '*' && pattern[i + 1] == '*' && pattern[i + 2] == '/')
            {
                escaped.Append("(?:.*/)?");
                i += 2;
            }
            else if (i + 1 < pattern.Length && pattern[i] == '*' && pattern[i + 1] == '*')
            {
                // A bare '**' crosses slashes, while '*' and '?' stay inside one segment.
                escaped.Append(".*");
                i += 1;
            }
            else if (pattern[i] == '*')
            {
                escaped.Append("[^/]*");
            }
            else if (pattern[i] == '?')
            {
                escaped.Append("[^/]");
            }
            else
            {
                // Any other character is escaped, so dots and brackets in a pattern are literal.
                escaped.Append(Regex.Escape(pattern[i].ToString()));
            }
        }
        escaped.Append('$');
        // Anchored at both ends, so the whole path must match.
        return Regex.IsMatch(path, escaped.ToString(), RegexOptions.IgnoreCase);
    }

    public static bool MatchesAny(IEnumerable<string> patterns, string path)
        => patterns.Any(p => Matches(p, path));
}

public sealed class InvalidPathException(string message) : Exception(message);
