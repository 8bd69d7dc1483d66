namespace QuareFen.IssueReporting;

/// <summary>
/// What the host hands the submission API.
/// </summary>
/// <param name="EntryPoint">Which doorway the user came through.</param>
/// <param name="DocumentName">The document the feedback is about, or null.</param>
/// <param name="CopyDocument">Whether to include a copy of that document, or null.</param>
/// <param name="ReporterEmail">The reporter's address, or null.</param>
public sealed record IssueReportRequest(
    IssueReportEntryPoint EntryPoint,
    string? DocumentName = null,
    CopyIssueReportDocument? CopyDocument = null,
    string? ReporterEmail = null);
