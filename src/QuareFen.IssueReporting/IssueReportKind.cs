using System.Diagnostics.CodeAnalysis;

namespace QuareFen.IssueReporting;

/// <summary>
/// What a report collects.
/// </summary>
[SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute",
    Justification = "A report is one of these kinds, in this listing's order; there is no combined value.")]
public enum IssueReportKind
{
    /// <summary>A bug report.</summary>
    BugReport,

    /// <summary>
    /// Just the collected logs.
    /// </summary>
    DiagnosticLogs,
}
