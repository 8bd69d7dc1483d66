using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.IssueReporting;

/// <summary>
/// Sends or saves a collected report.
/// </summary>
public interface IIssueReportService
{
    /// <summary>Send the report.</summary>
    Task<IssueReportRun> SendAsync(IssueReport report, IssueReportPackage collected,
        IProgress<IssueReportProgress> progress, CancellationToken token);

    /// <summary>Write the report into <paramref name="destination"/> without uploading it.</summary>
    Task<IssueReportRun> SaveAsync(IssueReport report, string destination,
        IssueReportPackage collected, IProgress<IssueReportProgress> progress,
        CancellationToken token);

    /// <summary>
    /// Discard a collected package.
    /// </summary>
    void Discard(IssueReportPackage package);
}
