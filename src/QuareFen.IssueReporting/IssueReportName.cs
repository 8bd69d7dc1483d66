/*
 * Builds file names for issue reports from the origin, case number, creation time and version,
 * reducing each free-text part to letters, digits, hyphens and dots, capped at 40 characters.
 */
using System;
using System.Globalization;
using System.Linq;
using QuareFen.IssueReporting.Collection;

namespace QuareFen.IssueReporting;

public static class IssueReportName
{
    public const string Extension = ".zip";

    private const int MaxPartLength = 40;

    public static string For(IssueReport report, IssueReportOrigin origin, DateTimeOffset created)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(origin);
        var parts = new[]
        {
            Keep(origin.Application),
            "logs",
            Keep(report.SupportCaseNumber),
            created.LocalDateTime.ToString("yyyy.MM.dd.HH.mm.ss.ffff", CultureInfo.InvariantCulture),
            Keep(origin.AppVersion)
        };
        // Blank parts are dropped, so "My App!" with no case number and version 1.2 gives
        // MyApp_logs_<stamp>_1.2.
        return string.Join('_', parts.Where(part => !string.IsNullOrEmpty(part)));
    }

    public static string Sanitize(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var part = Keep(value);
        // Unlike the name parts, an input that keeps no characters, such as "!!!", becomes
        // "unknown" instead of empty.
        return part.Length == 0 ? "unknown" : part;
    }

    private static string Keep(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var safe = new string(value.Where(character =>
            char.IsLetterOrDigit(character) || character == '-' || character == '.').ToArray());
        return safe[..Math.Min(safe.Length, MaxPartLength)];
    }
}
