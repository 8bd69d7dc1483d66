// Test helper: a temp folder with a log source and a document in it, and the caller's parts that
// the library is handed (log sources, a report whose copy delegate copies the document).
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.IssueReporting.Collection;
using QuareFen.IssueReporting.Upload;
using QuareFen.Stubs;
using QuareFen.Telemetry;

namespace QuareFen.IssueReporting.Tests;

/// <summary>
/// The fixture is itself the log sources handed to the collector.
/// </summary>
public sealed class Scratch : IDisposable, IIssueReportLogSources
{
    public static readonly IssueReportOrigin Origin = new("Quare Fen", "QuareFen.Desktop", "4.2.0", "store", "device-1");

    public static readonly ILogger Logger = new StandardErrorLogger();

    /// <summary>
    /// Each instance gets its own temp folder, so tests share no files; Dispose deletes it whole.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("issue-report-tests-").FullName;

    public string Logs => Path.Combine(Root, "logs");

    public string Staging => Path.Combine(Root, "staging");

    public string Storage => Path.Combine(Root, "storage");

    public string Sentry => Path.Combine(Root, "sentry");

    /// <summary>
    /// A single source whose name, App, becomes the top folder of the archive entries.
    /// </summary>
    public IReadOnlyList<IssueReportLogSource> Enumerate() => [new IssueReportLogSource(Logs, "App")];

    /// <summary>Writes a file under the log folder, last written <paramref name="age"/> ago.</summary>
    public string Log(string relative, byte[] content, TimeSpan age = default)
    {
        string path = Path.Combine(Logs, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        // The archive orders files by this time; a default age means now, the newest.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    /// <summary>
    /// The default budget of 4 MB is large enough that every test's logs go in whole, including the
    /// 1.5 MB one.
    /// </summary>
    public IssueReportCollector Collector(long budgetInBytes = 4 * 1024 * 1024) =>
        new(this, Origin, TimeProvider.System, Logger, Staging, budgetInBytes);

    /// <summary>
    /// The service joined as an application joins it, uploading to the Cloud Storage stand-in
    /// under <see cref="Storage"/> when <paramref name="tokens"/> is given.
    /// </summary>
    public IssueReportService Service(GoogleTokenService? tokens = null, IIssueReportUploadAuthorization? authorization = null)
    {
        GoogleCloudStorageUploader uploader = new(
            tokens is null ? new HttpClient() : new HttpClient(new CloudStorageHandler(Storage, tokens)),
            authorization ?? new ServiceAccountUploadAuthorization(),
            new SentryIssueReportNotifier(new RecordingTelemetry(Sentry)),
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

/// <summary>Keeps every report in the order it was made, on the reporting thread.</summary>
public sealed class RecordedProgress : IProgress<IssueReportProgress>
{
    public List<IssueReportProgress> Reports { get; } = [];

    public void Report(IssueReportProgress value)
    {
        // Progress may be reported from more than one thread, so additions are serialized.
        lock (Reports)
        {
            Reports.Add(value);
        }
    }
}
