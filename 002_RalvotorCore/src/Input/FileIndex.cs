using System.Diagnostics;

namespace Ralvotor.Core.Input;

/// The file list behind "@", keyed by the workspace root. One enumeration backs both the panel
/// and every keystroke inside an "@" segment; dotfiles are indexed because asking for .env or
/// .github is exactly why someone types "@".
public sealed class FileIndex
{
    /// Enumeration stops at this many entries.
    public const int Limit = 20000;

    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(8);

    /// Relative paths in breadth-first order; directories are suffixed with one "/".
    public IReadOnlyList<string> Paths { get; private set; } = [];

    /// Fires when a refreshed listing lands or the old one is cleared.
    public event Action? Changed;

    private string? folder;
    private DateTime loadedAt = DateTime.MinValue;
    private bool isLoading;

    /// A cost gate, not a pure cache key: the tree is re-listed once it is more than 8 seconds
    /// old and loading is idle, so edits made by other processes and new child folders appear
    /// on a later refresh without waiting for anyone to restart.
    public async Task Refresh(string folder)
    {
        var changedRoot = !string.Equals(this.folder, folder, StringComparison.OrdinalIgnoreCase);
        // While a listing is running, every call returns at once, even for a new root; a root
        // change only takes effect on a later call.
        if (isLoading || !changedRoot && DateTime.UtcNow - loadedAt <= MaxAge)
        {
            return;
        }
        // The old root's paths are dropped before the slow listing so the picker never offers
        // files from the wrong folder.
        if (changedRoot && Paths.Count > 0)
        {
            Paths = [];
            Changed?.Invoke();
        }
        this.folder = folder;
        isLoading = true;
        List<string> paths;
        try
        {
            // The listing runs off the caller's thread and is capped at 3 seconds, apart from the
            // 8-second age check.
            paths = await Task.Run(() => List(folder, TimeSpan.FromSeconds(3)));
        }
        finally
        {
            isLoading = false;
        }
        // If another call switched the root while this listing ran, its result belongs to the old
        // folder and is thrown away.
        if (!string.Equals(this.folder, folder, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Paths = paths;
        loadedAt = DateTime.UtcNow;
        Changed?.Invoke();
    }

    /// Breadth-first, so a tool drowning one subtree never starves the rest of the folder, and
    /// time-boxed so an unexpectedly large root cannot hold the composer open. Enumeration does
    /// not follow reparse points (a link to /usr would otherwise walk the whole system) and
    /// prunes the tooling subtrees.
    public static List<string> List(string folder, TimeSpan budget)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new List<string>();
        // The queue is a list read by index and never shrunk, so entries are visited in the order
        // they were added, which gives the breadth-first order.
        var queue = new List<string> { "" };
        // AttributesToSkip is cleared so hidden entries are returned, leaving IsSystemHidden to
        // drop only those that are both hidden and system.
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false };
        // Any of the three limits ends the walk, so a partial listing is returned as it stands
        // rather than an error.
        for (var index = 0; index < queue.Count && result.Count < Limit && stopwatch.Elapsed < budget; index++)
        {
            var prefix = queue[index];
            // Queue entries hold "/"-separated relative paths ending in "/"; they are turned back
            // into native paths here.
            var directory = prefix.Length == 0 ? folder : Path.Combine(folder, prefix.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));

            List<FileSystemInfo> entries;
            try
            {
                // The attributes ride on the enumeration record, so classifying each entry costs nothing extra.
                entries = new DirectoryInfo(directory).EnumerateFileSystemInfos("*", options).ToList();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // An unreadable directory is skipped and the rest of the walk goes on.
                continue;
            }

            // Ordinal name sorting keeps the listing order the same between refreshes whatever
            // order the file system returns.
            entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (var entry in entries)
            {
                // Skipped names are matched at any depth, and a skipped directory is never queued,
                // so its whole subtree is left out.
                if (Skipped.Contains(entry.Name) || IsSystemHidden(entry.Attributes))
                {
                    continue;
                }
                var relative = prefix + entry.Name;
                if (entry.Attributes.HasFlag(FileAttributes.Directory))
                {
                    result.Add(relative + "/");
                    // Links are listed but not entered.
                    if (!entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        queue.Add(relative + "/");
                    }
                }
                else
                {
                    result.Add(relative);
                }
                if (result.Count >= Limit)
                {
                    break;
                }
            }
        }
        return result;
    }

    /// Entries the OS wants out of sight for every process (hidden && system), while ordinary
    /// dotfiles stay indexed: asking for .env or .github is exactly why someone types "@".
    private static bool IsSystemHidden(FileAttributes attributes) =>
        (attributes & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System);

    /// Tooling and OS-generated names excluded from the index.
    public static readonly IReadOnlySet<string> Skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "DerivedData", ".build", "build", "Pods", ".venv", "venv", "__pycache__",
        ".Trash", "Library", ".DS_Store", "AppData", "$RECYCLE.BIN", "System Volume Information",
        "Thumbs.db", "desktop.ini",
    };

    public IReadOnlyList<string> Matches(string query, int limit = 20) => Match(Paths, query, limit);

    /// Subsequence matching ("bphs" finds "Backup-phase-search.md") ranked by where the query
    /// lands: filename-start, then inside the filename, then anywhere in the path, then
    /// scattered letters of the filename. A query that contains "/" switches to containment on
    /// the whole relative path, path-start first, so "x/sum" finds x/summary.md and
    /// ".github/wor" finds .github/workflows.
    public static IReadOnlyList<string> Match(IReadOnlyList<string> paths, string query, int limit = 20)
    {
        var needle = query.ToLowerInvariant();
        // An empty query returns the first paths in listing order, which is breadth-first, with
        // shallow entries first.
        if (needle.Length == 0)
        {
            return [.. paths.Take(limit)];
        }

        var scored = new List<(int Rank, string Path)>();
        foreach (var path in paths)
        {
            var lower = path.ToLowerInvariant();
            // The trailing "/" of a directory is dropped by RemoveEmptyEntries, so "src/lib/"
            // gives the name "lib".
            var name = lower.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? lower;
            int rank;
            if (needle.Contains('/'))
            {
                if (!lower.Contains(needle, StringComparison.Ordinal))
                {
                    continue;
                }
                // Slash queries use only ranks 0 and 2 and never match as a subsequence.
                rank = lower.StartsWith(needle, StringComparison.Ordinal) ? 0 : 2;
            }
            else if (name.StartsWith(needle, StringComparison.Ordinal))
            {
                rank = 0;
            }
            else if (name.Contains(needle, StringComparison.Ordinal))
            {
                rank = 1;
            }
            else if (lower.Contains(needle, StringComparison.Ordinal))
            {
                rank = 2;
            }
            else if (IsSubsequence(needle, name))
            {
                rank = 3;
            }
            else
            {
                continue;
            }
            scored.Add((rank, path));
        }

        // Within a rank, shorter paths come first, then ordinal order. Example: for "read",
        // "README.md" (rank 0, 9 characters) comes before "docs/readme.md" (rank 0, 14).
        scored.Sort((a, b) =>
        {
            var rank = a.Rank.CompareTo(b.Rank);
            if (rank != 0)
            {
                return rank;
            }
            var length = a.Path.Length.CompareTo(b.Path.Length);
            return length != 0 ? length : string.CompareOrdinal(a.Path, b.Path);
        });
        return [.. scored.Take(limit).Select(static entry => entry.Path)];
    }

    private static bool IsSubsequence(string needle, string text)
    {
        var index = 0;
        foreach (var character in text)
        {
            // The needle is never empty here, since Match returns early on an empty query, so the
            // early exit only fires after at least one match.
            if (index < needle.Length && character == needle[index] && ++index == needle.Length)
            {
                return true;
            }
        }
        return index == needle.Length;
    }
}
