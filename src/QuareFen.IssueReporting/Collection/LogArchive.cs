using System.IO.Compression;

namespace QuareFen.IssueReporting.Collection;

/// <summary>
/// Packs the files of each logging folder into one zip, newest first, within a byte budget.
/// </summary>
/// <remarks>
/// A file that no longer fits is left out or cut down to its tail, and a file that cannot be read
/// is left out; each is noted, and reporting never fails for it.
/// </remarks>
public sealed class LogArchive
{
    /// <summary>
    /// Once less than 4096 bytes of budget are left, every remaining file is skipped rather than
    /// packed as a sliver.
    /// </summary>
    private const long MinimumTailInBytes = 4 * 1024;

    private readonly long budgetInBytes;

    /// <summary>Folders of mail protocol logs, left out of every bundle.</summary>
    private static readonly string[] ExcludedFolders = ["Imap", "Pop3", "Smtp", "AccountSetup"];

    /// <summary>
    /// Never follows a link out of the folder it lives under – a link there would otherwise put
    /// whatever it points at into the bundle, and sit in a loop should it also point back down.
    /// </summary>
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    public LogArchive(long budgetInBytes)
    {
        if (budgetInBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(budgetInBytes));
        }

        this.budgetInBytes = budgetInBytes;
    }

    public LogArchiveResult Write(
        IReadOnlyList<IssueReportLogSource> sources,
        string archivePath,
        IProgress<double>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentException.ThrowIfNullOrEmpty(archivePath);

        var skipped = new List<string>();
        var candidates = Gather(sources, skipped);

        // Kept newest-first so the budget runs out on the oldest entirely, wherever they live.
        candidates.Sort((left, right) => right.LastWriteUtc.CompareTo(left.LastWriteUtc));

        using (var output = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // The stream is left open so its length can be read after disposal has written the
            // central directory. That final size is what gets returned.
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                var packed = 0;

                foreach (var candidate in candidates)
                {
                    token.ThrowIfCancellationRequested();

                    if (progress is not null)
                    {
                        // Progress is reported before each file, so this phase never reaches 1 on
                        // its own.
                        progress.Report((double)packed++ / candidates.Count);
                    }

                    // The budget is measured against compressed bytes already written, while the
                    // next file is limited by its raw size. Entry headers and the central
                    // directory can take the final size slightly past the budget.
                    var remaining = budgetInBytes - output.Length;

                    if (remaining < MinimumTailInBytes)
                    {
                        skipped.Add(FormattableString.Invariant($"{candidate.EntryName} (over the {budgetInBytes / 1024} KB limit)"));
                        continue;
                    }

                    if (!TryAdd(archive, candidate, maxBytes: remaining, out var truncated))
                    {
                        // A file that cannot be read is most likely still in use.
                        skipped.Add(FormattableString.Invariant($"{candidate.EntryName} (in use)"));
                    }
                    else if (truncated)
                    {
                        // For example, 10,000 bytes remaining is reported as 9 KB.
                        skipped.Add(FormattableString.Invariant($"{candidate.EntryName} (only its last {remaining / 1024} KB)"));
                    }
                }
            }

            return new LogArchiveResult(archivePath, output.Length, skipped);
        }
    }

    private static List<Candidate> Gather(IReadOnlyList<IssueReportLogSource> sources, List<string> skipped)
    {
        var candidates = new List<Candidate>();

        foreach (var source in sources)
        {
            // A missing folder is passed over without a note in the skipped list.
            if (!Directory.Exists(source.Directory))
            {
                continue;
            }

            foreach (var path in Directory.EnumerateFiles(source.Directory, "*", Walk))
            {
                // The relative path keeps subfolders. Prefixing ArchiveFolder keeps entries from
                // different sources apart.
                var relative = Path.GetRelativePath(source.Directory, path);

                if (IsExcluded(relative))
                {
                    continue;
                }

                var info = new FileInfo(path);

                candidates.Add(new Candidate(
                    path,
                    EntryName: Path.Combine(source.ArchiveFolder, relative),
                    info.LastWriteTimeUtc));
            }

            // Only an excluded folder directly under the source root adds this note. Deeper ones
            // are dropped without one.
            if (HasExcludedContent(source.Directory))
            {
                skipped.Add(FormattableString.Invariant($"{source.ArchiveFolder}: mail protocol logs (excluded by policy)"));
            }
        }

        return candidates;
    }

    private static bool IsExcluded(string relativePath)
    {
        // Every segment is checked, including the file name. For example, "Imap\session.log" and a
        // file named "Smtp" are both excluded.
        return relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(segment => ExcludedFolders.Contains(segment, StringComparer.OrdinalIgnoreCase));
    }

    private static bool HasExcludedContent(string directory)
    {
        return ExcludedFolders.Any(folder => Directory.Exists(Path.Combine(directory, folder)));
    }

    /// <summary>Stores the file, or only its tail where it is longer than <paramref name="maxBytes"/>.</summary>
    private static bool TryAdd(ZipArchive archive, Candidate candidate, long maxBytes, out bool truncated)
    {
        truncated = false;

        try
        {
            using var source = new FileStream(
                candidate.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            var length = source.Length;
            truncated = length > maxBytes;

            if (truncated)
            {
                // For example, a 100,000-byte file with 60,000 bytes allowed starts at offset
                // 40,000, so its last 60,000 bytes are kept.
                source.Seek(length - maxBytes, SeekOrigin.Begin);
            }

            using var entryStream = archive.CreateEntry(ToEntryName(candidate.EntryName), CompressionLevel.Optimal).Open();
            // The length is fixed when the file is opened, so bytes appended during the copy are
            // not taken.
            Copy(source, entryStream, Math.Min(length, maxBytes));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void Copy(Stream source, Stream destination, long count)
    {
        var buffer = new byte[80 * 1024];

        while (count > 0)
        {
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0)
            {
                // The file shrank after its length was read. What was read so far is kept.
                break;
            }

            destination.Write(buffer, 0, read);
            count -= read;
        }
    }

    private static string ToEntryName(string path)
    {
        // Zip entry names use forward slashes whatever the platform separator is.
        return path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
    }

    private readonly record struct Candidate(string Path, string EntryName, DateTime LastWriteUtc);
}
