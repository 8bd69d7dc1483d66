/*
 * Carries the fields of one issue report and maps its kind to a tag string through an extension
 * method.
 */
using QuareFen.IssueReporting.Collection;

namespace QuareFen.IssueReporting;

public sealed record IssueReport(
    IssueReportKind Kind,
    string Description,
    string SupportCaseNumber,
    bool IncludeDocument,
    string DocumentName,
    CopyIssueReportDocument CopyDocument,
    IssueReportEntryPoint EntryPoint,
    string ReporterEmail = null);

public static class IssueReportKinds
{
    /// <summary>
    /// Only BugReport yields "bug"; every other kind falls to the default tag.
    /// </summary>
    public static string TagValue(this IssueReportKind kind) => kind switch
    {
        IssueReportKind.BugReport => "bug",
        _ => "user-diagnostic-log"
    };
}
