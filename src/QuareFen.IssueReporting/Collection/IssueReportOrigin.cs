namespace QuareFen.IssueReporting.Collection;

/// <summary>
/// Where the report came from: this application and the machine it is running on. Everything the
/// source knows without asking anyone, as opposed to what the user typed.
/// </summary>
public sealed record IssueReportOrigin(
    string Application,
    string? Package,
    string? AppVersion,
    string? Deployment,
    string? DeviceId);
