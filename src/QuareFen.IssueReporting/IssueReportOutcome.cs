using System.Diagnostics.CodeAnalysis;

namespace QuareFen.IssueReporting;

/// <summary>Where a report's run ended: succeeded, or failed.</summary>
[SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute",
    Justification = "A run has one outcome; there is no combined value.")]
public enum IssueReportOutcome
{
    /// <summary>The run succeeded.</summary>
    Succeeded,

    /// <summary>The run failed.</summary>
    Failed,
}
