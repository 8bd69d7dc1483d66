// Test helper: a temp folder with a log source and a document in it, and the caller's parts that
// the library is handed (log sources, a report whose copy delegate copies the document).
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.IssueReporting.Collection;
using QuareFen.IssueReporting.Upload;
using QuareFen.Telemetry;

namespace QuareFen.IssueReporting.Tests;

public sealed class Scratch : IDisposable, IIssueReportLogSources
{
    public static readonly IssueReportOrigin Origin = new("Quare Fen", "QuareFen.Desktop", "4.2.0", "store", "device-1");

    public static readonly ILogger Logger = new StandardErrorLogger();

    public string Root { get; } = Directory.CreateTempSubdirectory("issue-report-tests-").FullName;

    public string Logs => Path.Combine(Root, "logs");

    public string Staging => Path.Combine(Root, "staging");

    public IReadOnlyList<IssueReportLogSource> Enumerate() => [new IssueReportLogSource(Logs, "App")];

    /// <summary>Writes a file under the log folder, last written <paramref name="age"/> ago.</summary>
    public string Log(string relative, byte[] content, TimeSpan age = default)
    {
        string path = Path.Combine(Logs, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    public IssueReportCollector Collector(long budgetInBytes = 1024 * 1024) =>
        new(this, Origin, TimeProvider.System, Logger, Staging, budgetInBytes);

    /// <summary>The service joined as an application joins it.</summary>
    public IssueReportService Service()
    {
        GoogleCloudStorageUploader uploader = new(
            new HttpClient(),
            new ServiceAccountUploadAuthorization(),
            new SentryIssueReportNotifier(new RecordingTelemetry(Path.Combine(Root, "sentry"))),
            Origin,
            TimeProvider.System,
            Logger);
        return new IssueReportService(Collector(), uploader, new LocalIssueReportWriter(Logger), Logger);
    }

    /// <summary>A report whose copy delegate puts <paramref name="document"/> into the folder it is handed.</summary>
    public IssueReport Report(string? supportCase = "CS-1234", string document = "drawing.qfd", IssueReportKind kind = IssueReportKind.BugReport) =>
        new(kind, "It broke.", supportCase!, true, document, async (folder, token) =>
        {
            string path = Path.Combine(folder, document);
            await File.WriteAllTextAsync(path, "the document", token);
            return path;
        }, IssueReportEntryPoint.HelpMenu, "user@example.com");

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
