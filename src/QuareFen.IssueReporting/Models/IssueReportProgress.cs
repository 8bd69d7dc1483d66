namespace QuareFen.IssueReporting;

/// <summary>
/// How far the work is, in which phase, and what step it has just reached.
/// </summary>
public sealed record IssueReportProgress(
    double Fraction,
    IssueReportPhase Phase,
    IssueReportStep Step);
