using System;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.IssueReporting.Collection;

namespace QuareFen.IssueReporting;

/// <summary>
/// Collects a report's diagnostics.
/// </summary>
public interface IIssueReportCollector
{
    /// <summary>
    /// Collect, reporting progress through <paramref name="progress"/>.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="token"/> was cancelled; the package is not returned.
    /// </exception>
    Task<IssueReportPackage> CollectAsync(IssueReport report,
        IProgress<IssueReportPhaseProgress> progress, CancellationToken token);
}
