namespace QuareFen.IssueReporting;

/// <summary>
/// What the submission API said about the report.
/// </summary>
/// <param name="Outcome">What the server decided about the report.</param>
/// <param name="ReferenceId">The id the server filed it under, or null if the
/// call produced none.</param>
/// <param name="Location">Where the report was saved, or null when there is
/// no folder to show for it.</param>
public sealed record IssueReportResult(
    IssueReportOutcome Outcome,
    string? ReferenceId,
    string? Location)
{
    /// <summary>
    /// A result for when the call produced nothing to report.
    /// </summary>
    public static IssueReportResult Failure() => new(IssueReportOutcome.Failed, ReferenceId: null, Location: null);
}
