using System.IO.Compression;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.IssueReporting.Collection;

namespace QuareFen.IssueReporting.Upload;

/// <summary>
/// Writes a collected package out as a single archive at a destination the
/// host chooses, rather than uploading it.
///
/// The files of the package travel inside the one archive, with the log
/// archive's entries copied in beside them; the metadata file is left out.
/// </summary>
public sealed class LocalIssueReportWriter(ILogger logger) : IIssueReportWriter
{
    private readonly ILogger logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <inheritdoc />
    public Task<IssueReportResult> WriteAsync(IssueReportPackage package, string destination, IProgress<IssueReportPhaseProgress>? progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrEmpty(destination);
        // The zip work is synchronous, so it runs off the caller's thread. A token already
        // cancelled stops it before it starts.
        return Task.Run(() => Write(package, destination, progress, token), token);
    }

    private IssueReportResult Write(IssueReportPackage package, string destination, IProgress<IssueReportPhaseProgress>? progress, CancellationToken token)
    {
        try
        {
            // Cancellation is checked only here; once entries are being written, the archive is
            // finished.
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // A previous attempt at the same destination is replaced rather
            // than appended to - a zip's entries are unique, so appending
            // would otherwise fail outright the second time around.
            File.Delete(destination);

            using ZipArchive archive = ZipFile.Open(destination, ZipArchiveMode.Create);
            foreach (string path in Directory.EnumerateFiles(package.Folder))
            {
                string name = Path.GetFileName(path);
                // These name matches are case-sensitive, unlike the metadata match in the
                // uploader.
                if (name == IssueReportCollector.ArchiveName)
                {
                    CopyEntries(path, archive);
                    continue;
                }

                if (name == IssueReportMetadata.FileName)
                    continue;

                archive.CreateEntryFromFile(path, name);
            }

            // There is no per-file progress: the phase jumps straight to complete.
            progress?.Report(new IssueReportPhaseProgress(1, IssueReportStep.Uploading));
            return new IssueReportResult(IssueReportOutcome.Succeeded, package.ReferenceId, destination);
        }
        catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
        {
            logger.LogWarn("The submission was not saved.", x);
            return IssueReportResult.Failure();
        }
    }

    /// <summary>
    /// Copies each entry of the log archive into the outer one rather than
    /// nesting the archive inside it, so the log files are readable as
    /// themselves instead of only through a second zip.
    /// </summary>
    private static void CopyEntries(string sourceArchive, ZipArchive destination)
    {
        using ZipArchive source = ZipFile.OpenRead(sourceArchive);
        foreach (ZipArchiveEntry entry in source.Entries)
        {
            // Entries are recompressed at Optimal, keeping their paths inside the log archive and
            // their timestamps.
            ZipArchiveEntry copy = destination.CreateEntry(entry.FullName, CompressionLevel.Optimal);
            copy.LastWriteTime = entry.LastWriteTime;
            using Stream read = entry.Open();
            using Stream written = copy.Open();
            read.CopyTo(written);
        }
    }
}
