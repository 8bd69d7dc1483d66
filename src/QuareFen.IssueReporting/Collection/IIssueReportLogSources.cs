using System.Collections.Generic;

namespace QuareFen.IssueReporting.Collection;

/// <summary>
/// Names the log sources an issue report collects from.
/// </summary>
public interface IIssueReportLogSources
{
    /// <summary>This application's log sources.</summary>
    IReadOnlyList<IssueReportLogSource> Enumerate();
}
