using System.Diagnostics.CodeAnalysis;

namespace QuareFen.IssueReporting;

/// <summary>
/// A unit of work within the phases of a report operation.
/// </summary>
[SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute",
    Justification = "An operation works on one step at a time; there is no combined value.")]
public enum IssueReportStep
{
    /// <summary>Preparing the logs for the report.</summary>
    CollectingLogs,

    /// <summary>Gathering the device and machine information.</summary>
    CollectingDeviceInfo,

    /// <summary>Uploading the report.</summary>
    Uploading,
}
