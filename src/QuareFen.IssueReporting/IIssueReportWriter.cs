using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.IssueReporting;

/// <summary>Writes a report and its collected artifacts to a destination.</summary>
public interface IIssueReportWriter
{
    /// <summary>
    /// Write and return what happened there.
    /// </summary>
    Task<IssueReportResult> WriteAsync(IssueReportPackage package, string destination,
        IProgress<IssueReportPhaseProgress> progress, CancellationToken token);
}
