using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.IssueReporting;

/// <summary>
/// Uploads a report's collected package.
/// </summary>
public interface IIssueReportUploader
{
    /// <summary>
    /// Upload <paramref name="package"/> and return what the backend did with it.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="token"/> was cancelled.
    /// </exception>
    Task<IssueReportResult> UploadAsync(
        IssueReportPackage package, IssueReport report,
        IProgress<IssueReportPhaseProgress> progress, CancellationToken token);
}
