using System.Diagnostics.CodeAnalysis;

namespace QuareFen.IssueReporting;

/// <summary>
/// The phase a long-running report operation is in.
/// </summary>
[SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute",
    Justification = "An operation runs in one phase; there is no combined value.")]
public enum IssueReportPhase
{
    /// <summary>Gathering the logs and device information.</summary>
    Collecting,

    /// <summary>Handing the report over.</summary>
    Sending,
}
