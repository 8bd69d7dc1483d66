using System.Diagnostics.CodeAnalysis;

namespace QuareFen.IssueReporting;

/// <summary>
/// Where in the application a report is being opened from.
/// </summary>
[SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute",
    Justification = "An entry point names one place a report is opened from; there is no combined value.")]
public enum IssueReportEntryPoint
{
    /// <summary>The Help menu.</summary>
    HelpMenu,

    /// <summary>The Home screen.</summary>
    HomeScreen,

    /// <summary>The application settings.</summary>
    Preferences,
}
