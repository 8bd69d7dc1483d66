using System.Globalization;
using QuareFen.IssueReporting.Collection;

namespace QuareFen.IssueReporting.Upload;

/// <summary>
/// The folder a report is uploaded under. Bug reports and diagnostic logs
/// are filed under different prefixes:
///
///   issues/{package}/{date}/{case}/{application}-{version}-{time}Z-{referenceId}
///   logs/{package}/{date}/{case}/...
///
/// A submission that names no support case is filed under
/// <see cref="NoSupportCase"/>. Date and time are the submission's UTC
/// calendar day and time, formatted with the invariant culture.
/// </summary>
public static class IssueReportObjectPath
{
    public const string BugReportPrefix = "issues";
    public const string DiagnosticLogsPrefix = "logs";

    /// <summary>
    /// The folder under which each submission with a support case is also
    /// indexed by its ticket number: a marker object
    /// <c>by-ticket/{case}/{kind}-{package}-{date}-{leaf}</c> whose content
    /// names the submission's own folder.
    /// </summary>
    public const string TicketIndexPrefix = "by-ticket";

    /// <summary>The case segment of a submission with no ticket of its own.</summary>
    public const string NoSupportCase = "000000";

    /// <summary>
    /// The folder a submission is uploaded under.
    /// </summary>
    /// <param name="createdUtc">
    /// When the submission was created, by its host's clock. Its calendar day
    /// names a folder and its time of day leads the leaf; the reference
    /// identifier keeps two submissions made at the same instant apart.
    /// </param>
    public static string ForSubmission(IssueReport report, IssueReportOrigin origin, string referenceId, DateTimeOffset createdUtc)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(origin);
        // The reference id goes into the path unsanitized, unlike the other segments, so it must
        // be non-empty.
        ArgumentException.ThrowIfNullOrEmpty(referenceId);

        // Segments are kind, package, UTC day, case or 000000, then the leaf.
        return string.Join('/', [Kind(report), IssueReportName.Sanitize(origin.Package), Day(createdUtc), Case(report) ?? NoSupportCase, Leaf(origin, referenceId, createdUtc)]);
    }

    /// <summary>
    /// The object that indexes a submission by its ticket number, or
    /// <see langword="null"/> when the submission carries none.
    /// </summary>
    public static string? ForTicketMarker(IssueReport report, IssueReportOrigin origin, string referenceId, DateTimeOffset createdUtc)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentException.ThrowIfNullOrEmpty(referenceId);

        string? supportCase = Case(report);
        if (supportCase is null)
        {
            return null;
        }

        // Kind, package, day and leaf are joined with hyphens into one name, so every submission
        // for a case sits directly under that case's folder.
        string submission = string.Join('-', [Kind(report), IssueReportName.Sanitize(origin.Package), Day(createdUtc), Leaf(origin, referenceId, createdUtc)]);
        return string.Join('/', TicketIndexPrefix, supportCase, submission);
    }

    /// <summary>
    /// Any kind other than a bug report is filed under logs.
    /// </summary>
    private static string Kind(IssueReport report) => report.Kind switch
    {
        IssueReportKind.BugReport => BugReportPrefix,
        _ => DiagnosticLogsPrefix,
    };

    /// <summary>
    /// A blank or whitespace-only case number counts as none. That gives the 000000 folder and no
    /// ticket marker.
    /// </summary>
    private static string? Case(IssueReport report) => string.IsNullOrWhiteSpace(report.SupportCaseNumber) ? null : IssueReportName.Sanitize(report.SupportCaseNumber!);

    /// <summary>
    /// An offset timestamp is filed by its UTC day, not its local one.
    /// </summary>
    private static string Day(DateTimeOffset createdUtc) => createdUtc.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A creation time of 14:03:09 UTC yields "140309Z" in the leaf.
    /// </summary>
    private static string Leaf(IssueReportOrigin origin, string referenceId, DateTimeOffset createdUtc) =>
        FormattableString.Invariant($"{IssueReportName.Sanitize(origin.Application)}-{IssueReportName.Sanitize(origin.AppVersion)}-{createdUtc.UtcDateTime:HHmmss}Z-{referenceId}");
}
