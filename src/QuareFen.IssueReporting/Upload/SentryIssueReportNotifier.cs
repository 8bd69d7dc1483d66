using QuareFen.Telemetry;

namespace QuareFen.IssueReporting.Upload;

/// <summary>
/// Puts a submission where Sentry's triage already looks, through the
/// shared telemetry library rather than the Sentry SDK directly.
/// </summary>
public sealed class SentryIssueReportNotifier(ITelemetry telemetry) : IIssueReportNotifier
{
    private const string KindTag = "report-kind";
    private const string ReferenceTag = "reference-id";
    private const string SupportCaseTag = "support-case";
    private const string FingerprintScope = "issue-report";

    private readonly ITelemetry telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));

    /// <inheritdoc />
    public Task<string?> NotifyAsync(IssueReport report, string objectUrl, string referenceId, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Sanitized the same way as the path's case segment, so the tag, title and folder name
        // agree.
        string? supportCase = string.IsNullOrWhiteSpace(report.SupportCaseNumber) ? null : IssueReportName.Sanitize(report.SupportCaseNumber);
        Dictionary<string, string> tags = new(StringComparer.Ordinal)
        {
            [KindTag] = IssueReportKinds.TagValue(report.Kind),
            [ReferenceTag] = referenceId,

            ["Without-Stack-Trace"] = "true",

            // This is the user's own explicit action rather than a crash
            // the app caught, so it is sent regardless of crash consent.
            ["Always-Send"] = "true",
        };
        if (supportCase is not null)
            tags[SupportCaseTag] = supportCase;

        Dictionary<string, object> extra = new(StringComparer.Ordinal)
        {
            ["location"] = objectUrl,
        };

        // The scope is disposed after sending, so the fingerprint applies to this event only.
        using (telemetry.WithScope(scope => scope.SetFingerprint(Fingerprint(report.Kind, supportCase, referenceId))))
        {
            EventId eventId = telemetry.SendEvent(Title(report.Kind, supportCase), extra, tags, SeverityLevel.Information, true);

            // EventId.Empty's string form is all zeroes.
            string text = eventId.ToString();

            // A string made only of zeroes is read as no event. The uploader then records
            // sentry-notified as false.
            return Task.FromResult<string?>(text.Trim('0').Length == 0 ? null : text);
        }
    }

    /// <summary>
    /// Gives each class its own title. The case number follows because it
    /// is what identifies the submission.
    /// </summary>
    private static string Title(IssueReportKind kind, string? supportCase)
    {
        // Any kind other than a bug report is titled as diagnostic logs. For example, case 12345
        // gives "Bug Report #12345".
        string subject = kind == IssueReportKind.BugReport ? "Bug Report" : "User Diagnostic Logs";
        return supportCase is null ? subject : FormattableString.Invariant($"{subject} #{supportCase}");
    }

    /// <summary>
    /// By case number where there is one, reference identifier where not:
    /// grouping every case-less bug report in the product into one issue,
    /// or every case-less report of the same kind, would be worse than
    /// the default.
    /// </summary>
    private static IReadOnlyList<string> Fingerprint(IssueReportKind kind, string? supportCase, string referenceId) =>
        supportCase is null
            ? [FingerprintScope, referenceId]
            : [FingerprintScope, IssueReportKinds.TagValue(kind), supportCase];
}
