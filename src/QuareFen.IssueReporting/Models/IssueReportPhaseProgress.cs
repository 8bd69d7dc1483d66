namespace QuareFen.IssueReporting;

/// <summary>
/// How far through one phase the work is, as the collector or the uploader
/// sees it — 0 to 1 of that phase, not of the whole submission.
/// </summary>
public sealed record IssueReportPhaseProgress(
    double Fraction,
    IssueReportStep Step);
