/*
 * Runs one issue-report submission in two phases: getting a package, either the one the caller
 * hands in or a freshly collected one, and then delivering it by upload or by writing it to a
 * destination. SendAsync and SaveAsync differ only in the delivery delegate they pass to RunAsync,
 * which wraps the caller's progress together with the configured phase weights. If a run is
 * cancelled or fails, a package collected during that run is deleted, while a package handed in by
 * the caller is left for the caller to Discard.
 */
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.IssueReporting;

/// <summary>
/// Runs the whole submission: gather what the report is about, then hand it
/// to the uploader or the writer.
/// </summary>
public sealed class IssueReportService : IIssueReportService
{
    private readonly IIssueReportCollector collector;
    private readonly IIssueReportUploader uploader;
    private readonly IIssueReportWriter writer;
    private readonly IssueReportProgressWeights weights;
    private readonly ILogger logger;

    /// <summary>
    /// Uses the default weights, so collecting is worth 0.3 of the whole and sending 0.7.
    /// </summary>
    public IssueReportService(
        IIssueReportCollector collector,
        IIssueReportUploader uploader,
        IIssueReportWriter writer,
        ILogger logger)
        : this(collector, uploader, writer, IssueReportProgressWeights.Default, logger)
    {
    }

    public IssueReportService(
        IIssueReportCollector collector,
        IIssueReportUploader uploader,
        IIssueReportWriter writer,
        IssueReportProgressWeights weights,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(collector);
        ArgumentNullException.ThrowIfNull(uploader);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(weights);
        ArgumentNullException.ThrowIfNull(logger);

        this.collector = collector;
        this.uploader = uploader;
        this.writer = writer;
        this.weights = weights;
        this.logger = logger;
    }

    public Task<IssueReportRun> SendAsync(
        IssueReport report,
        IssueReportPackage? collected,
        IProgress<IssueReportProgress>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The lambda captures report and token, and RunAsync supplies the package and the
        // sending-phase progress.
        return RunAsync(
            report,
            collected,
            progress,
            (package, phase) => uploader.UploadAsync(package, report, phase, token),
            token);
    }

    public Task<IssueReportRun> SaveAsync(
        IssueReport report,
        string destination,
        IssueReportPackage? collected,
        IProgress<IssueReportProgress>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(report);
        // An empty destination is rejected here, before anything is collected.
        ArgumentException.ThrowIfNullOrEmpty(destination);

        return RunAsync(
            report,
            collected,
            progress,
            (package, phase) => writer.WriteAsync(package, destination, phase, token),
            token);
    }

    public void Discard(IssueReportPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        try
        {
            // Removes the package folder and everything in it. IO and access failures are only
            // logged, so a failed removal does not stop the caller.
            Directory.Delete(package.Folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarn("The collected submission could not be removed.", exception);
        }
    }

    /// <remarks>
    /// The one place the collect-then-deliver shape lives. <paramref name="deliver"/>
    /// is where upload and save differ. A <paramref name="collected"/> package,
    /// when given, is neither collected again nor discarded here.
    /// </remarks>
    private async Task<IssueReportRun> RunAsync(
        IssueReport report,
        IssueReportPackage? collected,
        IProgress<IssueReportProgress>? progress,
        Func<IssueReportPackage, IProgress<IssueReportPhaseProgress>?, Task<IssueReportResult>> deliver,
        CancellationToken token)
    {
        var bar = new PhaseProgress(progress, weights);

        var package = collected;
        try
        {
            package ??= await collector.CollectAsync(report, bar.For(IssueReportPhase.Collecting), token).ConfigureAwait(false);
            bar.Complete(IssueReportPhase.Collecting);
            // Stops before delivery when cancellation arrives just as collection ends.
            token.ThrowIfCancellationRequested();

            var result = await deliver(package, bar.For(IssueReportPhase.Sending)).ConfigureAwait(false);
            bar.Complete(IssueReportPhase.Sending);

            return new IssueReportRun(result, package);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without being logged as an error.
            DiscardIfCollectedHere(package, collected);
            throw;
        }
        catch (Exception exception)
        {
            logger.LogError("The submission did not finish.", exception);
            DiscardIfCollectedHere(package, collected);
            throw;
        }
    }

    private void DiscardIfCollectedHere(IssueReportPackage? package, IssueReportPackage? collected)
    {
        // When collection itself throws, package is still null and nothing is deleted. When the
        // caller handed a package in, collected is set, so that package is kept.
        if (package is not null && collected is null)
        {
            Discard(package);
        }
    }
}
