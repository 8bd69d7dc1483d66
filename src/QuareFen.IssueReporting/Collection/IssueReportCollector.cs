using System.Globalization;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.IssueReporting.Collection;

/// <summary>
/// Gathers everything a report needs — the logs, the document behind it, and a description of
/// the machine — into one folder under <c>%TEMP%</c> named after the report's reference id.
/// </summary>
/// <remarks>
/// <para>
/// Everything the user chose is snapshotted into that folder the moment the work starts. A
/// folder whose collection fails or is cancelled is removed again.
/// </para>
/// <para>
/// The document is handed over as a factory that copies it into a folder it is given. A document
/// that cannot be produced is logged about and left behind; the report does not fail for it.
/// </para>
/// </remarks>
public sealed class IssueReportCollector : IIssueReportCollector
{
    public const string ArchiveName = "logs.zip";

    /// <summary>
    /// 50 MiB, that is 52,428,800 bytes of archive. The archive's own progress message shows it as
    /// 51200 KB.
    /// </summary>
    private const long DefaultBudgetInBytes = 50L * 1024 * 1024;

    private readonly IIssueReportLogSources sources;
    private readonly IssueReportOrigin origin;
    private readonly string stagingRoot;
    private readonly long budgetInBytes;
    private readonly TimeProvider clock;
    private readonly ILogger logger;

    public IssueReportCollector(
        IIssueReportLogSources sources,
        IssueReportOrigin origin,
        TimeProvider clock,
        ILogger logger)
        : this(
            sources,
            origin,
            clock,
            logger,
            stagingRoot: Path.Combine(Path.GetTempPath(), "IssueReport"),
            budgetInBytes: DefaultBudgetInBytes)
    {
    }

    /// <param name="stagingRoot">Where every submission is staged.</param>
    /// <param name="budgetInBytes">How much of the logs to pack.</param>
    public IssueReportCollector(
        IIssueReportLogSources sources,
        IssueReportOrigin origin,
        TimeProvider clock,
        ILogger logger,
        string stagingRoot,
        long budgetInBytes)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrEmpty(stagingRoot);

        this.sources = sources;
        this.origin = origin;
        this.stagingRoot = stagingRoot;
        this.budgetInBytes = budgetInBytes;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<IssueReportPackage> CollectAsync(
        IssueReport report,
        IProgress<IssueReportPhaseProgress>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(report);

        // This is eight uppercase hex characters. The same id names the folder and goes into
        // metadata.txt.
        var referenceId = CreateReferenceId();
        var folder = Path.Combine(stagingRoot, referenceId);
        // This is created before the try block, so if creation fails there is no folder to remove.
        Directory.CreateDirectory(folder);

        try
        {
            progress?.Report(new IssueReportPhaseProgress(0, IssueReportStep.CollectingLogs));

            // A document is attempted only when the user asked for one and a factory was supplied.
            // Otherwise it counts as not included.
            var included = report.IncludeDocument && report.CopyDocument is not null
                ? await TryCopyDocumentAsync(report.CopyDocument, folder, token).ConfigureAwait(false)
                : false;

            // This keeps the caller's report as it was. The copy records whether the document
            // really landed, so metadata names a document only if it is in the folder.
            var collected = report with { IncludeDocument = included };

            // The archive and metadata are written synchronously, so that work runs on the thread
            // pool. A token already cancelled stops it before it starts.
            return await Task.Run(() => Collect(collected, folder, referenceId, progress, token), token).ConfigureAwait(false);
        }
        catch
        {
            // A partly-written folder is nobody's to find later; its storage goes back with it.
            TryDelete(folder);
            // This also runs on cancellation, so a cancelled report leaves no folder behind.
            throw;
        }
    }

    /// <summary>A document the form failed to produce is logged and left behind, not fatal.</summary>
    private async Task<bool> TryCopyDocumentAsync(
        CopyIssueReportDocument copy,
        string folder,
        CancellationToken token)
    {
        // The full path is needed because the check on the returned path compares normalised
        // paths. The "~" name cannot clash with logs.zip or metadata.txt.
        var scratch = Path.GetFullPath(Path.Combine(folder, "~" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)));

        try
        {
            Directory.CreateDirectory(scratch);

            var copied = await copy(scratch, token).ConfigureAwait(false);
            if (copied is null)
            {
                // A null result means the form had no document to give. That is not worth a
                // warning.
                return false;
            }

            // Only a file placed directly in the folder that was handed out is accepted.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(copied)), scratch, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarn("The attached document was not copied into the folder it was given.");
                return false;
            }

            // The document is laid beside logs.zip and metadata.txt, under a name that cannot clash with them.
            File.Move(copied, Path.Combine(folder, PackagedDocumentName(Path.GetFileName(copied))));
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarn("The attached document could not be copied.", ex);
            return false;
        }
        finally
        {
            // This runs whether or not the move succeeded, and removes anything else the factory
            // left in the scratch folder.
            TryDeleteScratch(scratch);
        }
    }

    /// <summary>
    /// Renames a document whose name would clash with one of the package's own files.
    /// </summary>
    private static string PackagedDocumentName(string name)
    {
        if (string.Equals(name, ArchiveName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, IssueReportMetadata.FileName, StringComparison.OrdinalIgnoreCase))
        {
            // For example, "logs.zip" becomes "document-logs.zip". The comparison ignores case, as
            // Windows file names do.
            return "document-" + name;
        }

        return name;
    }

    private void TryDeleteScratch(string scratch)
    {
        try
        {
            // The folder is absent if creating it failed. Checking first avoids a needless
            // warning.
            if (Directory.Exists(scratch))
            {
                Directory.Delete(scratch, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarn("The folder the document was copied to could not be removed.", ex);
        }
    }

    private void TryDelete(string folder)
    {
        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarn("The abandoned submission could not be removed.", ex);
        }
    }

    private IssueReportPackage Collect(
        IssueReport report,
        string folder,
        string referenceId,
        IProgress<IssueReportPhaseProgress>? progress,
        CancellationToken token)
    {
        // The list is read once, so the archive and the metadata's "logs-collected" line come from
        // the same sources.
        var sources = this.sources.Enumerate();

        var archive = new LogArchive(budgetInBytes).Write(
            sources,
            Path.Combine(folder, ArchiveName),
            progress is null ? null : new RelativeProgress(progress, IssueReportStep.CollectingLogs, share: 0.9),
            token);

        progress?.Report(new IssueReportPhaseProgress(0.9, IssueReportStep.CollectingDeviceInfo));
        // A cancellation during the last archived file is noticed here, before device facts are
        // read.
        token.ThrowIfCancellationRequested();

        // This is read once, so metadata.txt and the package's file name carry the same time.
        var createdUtc = clock.GetUtcNow();

        var machine = MachineFacts.Read(out var machineError);
        // Failing to read the installed frameworks costs only that detail. The report still goes
        // out.
        if (machineError is not null)
        {
            logger.LogWarn("The installed .NET Framework versions could not be read.", machineError);
        }

        var metadata = IssueReportMetadata.Write(
            report,
            origin,
            machine,
            referenceId,
            createdUtc,
            sources,
            archive.Skipped,
            sentryNotified: null,
            sentryEventId: null);

        File.WriteAllText(Path.Combine(folder, IssueReportMetadata.FileName), metadata, System.Text.Encoding.UTF8);

        progress?.Report(new IssueReportPhaseProgress(1, IssueReportStep.CollectingDeviceInfo));

        var fileName = IssueReportName.For(report, origin, createdUtc);

        // The size is that of logs.zip alone, not the whole folder.
        return new IssueReportPackage(folder, archive.SizeInBytes, referenceId, fileName);
    }

    /// <summary>A short code identifying one submission.</summary>
    private static string CreateReferenceId()
    {
        return Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..8].ToUpperInvariant();
    }

    /// <summary>Maps a phase's own 0..1 range onto its place in the overall one.</summary>
    private sealed class RelativeProgress : IProgress<double>
    {
        private readonly IProgress<IssueReportPhaseProgress> inner;
        private readonly IssueReportStep step;
        private readonly double share;

        public RelativeProgress(IProgress<IssueReportPhaseProgress> inner, IssueReportStep step, double share)
        {
            this.inner = inner;
            this.step = step;
            this.share = share;
        }

        /// <summary>
        /// For example, 0.5 of the log phase with a share of 0.9 reports 0.45 overall.
        /// </summary>
        public void Report(double value) => inner?.Report(new IssueReportPhaseProgress(value * share, step));
    }
}
