using System.Globalization;
using System.Text;

namespace QuareFen.IssueReporting.Collection;

/// <summary>
/// Renders the <c>metadata.txt</c> written into every report folder: what the user told us,
/// who and where they are, and what was in hand when they did.
/// </summary>
public static class IssueReportMetadata
{
    /// <summary>Written as "<c>pending</c>" until delivery finishes and its result is known.</summary>
    public const string SentryPending = "sentry-notified: pending";

    /// <summary>
    /// The collector also uses this name to keep an attached document from overwriting this file.
    /// </summary>
    public const string FileName = "metadata.txt";

    /// <summary>The revision of this file's shape.</summary>
    public const string FormatVersion = "1.0";

    /// <param name="collected">The logging folders that were packed and their archive names.</param>
    /// <param name="skipped">What was left out of the bundle, and why.</param>
    /// <param name="sentryNotified">
    /// Null while delivery is still under way, which is written as "<see cref="SentryPending"/>";
    /// otherwise whether the diagnostics service took the report.
    /// </param>
    /// <param name="sentryEventId">The diagnostics service's id for the report, if any.</param>
    public static string Write(
        IssueReport report,
        IssueReportOrigin origin,
        MachineFacts machine,
        string referenceId,
        DateTimeOffset createdUtc,
        IReadOnlyList<IssueReportLogSource>? collected,
        IReadOnlyList<string>? skipped,
        bool? sentryNotified,
        string? sentryEventId)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(machine);

        var text = new StringBuilder();

        Append(text, "version", FormatVersion);
        // This is always UTC, to whole seconds, with a literal Z, whatever the machine's culture.
        Append(text, "created", createdUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        Append(text, "report-kind", IssueReportKinds.TagValue(report.Kind));
        Append(text, "reference-id", referenceId);

        Append(text, "support-case", report.SupportCaseNumber);
        Append(text, "reporter-email", report.ReporterEmail);

        Append(text, "entry-point", report.EntryPoint switch
        {
            IssueReportEntryPoint.HelpMenu => "help-menu",
            IssueReportEntryPoint.HomeScreen => "home-screen",
            IssueReportEntryPoint.Preferences => "preferences",
            _ => throw new ArgumentOutOfRangeException(nameof(report), report.EntryPoint, null),
        });

        Append(text, "application", origin.Application);
        Append(text, "package", origin.Package);
        Append(text, "app-version", origin.AppVersion);
        Append(text, "deployment", origin.Deployment);
        Append(text, "device-id", origin.DeviceId);

        Append(text, "os", machine.OperatingSystem);
        Append(text, "os-arch", machine.OperatingSystemArchitecture);
        Append(text, "process-arch", machine.ProcessArchitecture);
        Append(text, "dotnet-runtime", machine.Runtime);
        Append(text, "dotnet-installed", machine.InstalledFrameworks);
        Append(text, "locale", machine.Locale);
        Append(text, "ui-locale", machine.UiLocale);
        Append(text, "machine-name", machine.MachineName);
        Append(text, "user-name", machine.UserName);

        // The collector clears IncludeDocument when the copy did not land, so only a document
        // actually in the folder is named here.
        Append(text, "document", report.IncludeDocument ? report.DocumentName : null);
        Append(text, "logs-collected", Join(collected));
        // Skipped entries are joined with "; " because each may contain a comma. An empty list
        // gives an empty string, and no line is written.
        Append(text, "logs-skipped", skipped is null ? null : string.Join("; ", skipped));

        if (sentryNotified.HasValue)
        {
            // Delivery has finished and its result is known.
            Append(text, "sentry-notified", sentryNotified.Value ? "true" : "false");
            // The event id appears only once delivery has a known result, and not at all when it
            // is null or blank.
            Append(text, "sentry-event-id", sentryEventId);
        }
        else
        {
            // This is written directly, not through Append, so the pending line always appears
            // while delivery is unknown.
            text.AppendLine(SentryPending);
        }

        return text.ToString();
    }

    private static string? Join(IReadOnlyList<IssueReportLogSource>? collected)
    {
        if (collected is null || collected.Count == 0)
        {
            return null;
        }

        var names = new List<string>(collected.Count);
        foreach (var source in collected)
        {
            names.Add(source.ArchiveFolder);
        }

        return string.Join(", ", names);
    }

    private static void Append(StringBuilder text, string label, string? value)
    {
        // A blank value drops the whole line. Readers must treat a missing label as unknown, never
        // as empty.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Line breaks inside a value are flattened so that every line of the file is one field.
        text.AppendLine(FormattableString.Invariant($"{label}: {value.ReplaceLineEndings(" ")}"));
    }
}
