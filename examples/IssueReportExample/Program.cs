// The library's example: does an application's part (its log sources, origin and report), then
// collects a report, sends it to the Cloud Storage and Sentry stand-ins, saves it as a zip and
// discards it, printing what the library reports at each step.
//
//   dotnet run --project examples/IssueReportExample -- LOGS OUTPUT [bug|logs] [SUPPORT-CASE] [DOCUMENT]
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.IssueReporting;
using QuareFen.IssueReporting.Collection;
using QuareFen.IssueReporting.Upload;
using QuareFen.Stubs;
using QuareFen.Telemetry;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: IssueReportExample LOGS OUTPUT [bug|logs] [SUPPORT-CASE] [DOCUMENT]");
    return 2;
}

string output = Path.GetFullPath(args[1]);
IssueReportKind kind = args.Length > 2 && args[2] == "logs" ? IssueReportKind.DiagnosticLogs : IssueReportKind.BugReport;
string supportCase = args.Length > 3 ? args[3] : string.Empty;
string? document = args.Length > 4 ? Path.GetFullPath(args[4]) : null;

ILogger logger = new StandardErrorLogger();
IssueReportOrigin origin = new("QuareFen Example", "QuareFen.IssueReportExample", "1.0.0", "example", Environment.MachineName);
using GoogleTokenService tokens = new();
using HttpClient storage = new(new CloudStorageHandler(Path.Combine(output, "storage"), tokens));

IssueReportCollector collector = new(new LogFolder(Path.GetFullPath(args[0])), origin, TimeProvider.System, logger);
GoogleCloudStorageUploader uploader = new(
    storage,
    new ServiceAccountUploadAuthorization(),
    new SentryIssueReportNotifier(new RecordingTelemetry(Path.Combine(output, "sentry"))),
    origin,
    TimeProvider.System,
    logger);
IssueReportService service = new(collector, uploader, new LocalIssueReportWriter(logger), logger);

IssueReport report = new(kind, "Sent from the example.", supportCase, document is not null, Path.GetFileName(document) ?? string.Empty,
    (folder, token) =>
    {
        string copy = Path.Combine(folder, Path.GetFileName(document)!);
        File.Copy(document!, copy);
        return Task.FromResult(copy);
    },
    IssueReportEntryPoint.HelpMenu);

IssueReportPackage package = await collector.CollectAsync(report, null!, CancellationToken.None);
Console.WriteLine($"Collected {package.Name}: {package.ReferenceId}, {package.SizeInBytes} bytes of logs, in {package.Folder}");
Console.WriteLine(File.ReadAllText(Path.Combine(package.Folder, IssueReportMetadata.FileName)));

Printer printer = new();
IssueReportRun sent = await service.SendAsync(report, package, printer, CancellationToken.None);
Console.WriteLine($"Sent: {sent.Result.Outcome}, {sent.Result.ReferenceId}, {sent.Result.Location}");

IssueReportRun saved = await service.SaveAsync(report, Path.Combine(output, package.Name + IssueReportName.Extension), package, printer, CancellationToken.None);
Console.WriteLine($"Saved: {saved.Result.Outcome}, {saved.Result.ReferenceId}, {saved.Result.Location}");

service.Discard(package);
Console.WriteLine(Directory.Exists(package.Folder) ? $"Discarding left {package.Folder} behind." : $"Discarded: {package.Folder} is gone.");
return 0;

/// <summary>The application's log sources: the one folder it was given.</summary>
internal sealed class LogFolder(string folder) : IIssueReportLogSources
{
    public IReadOnlyList<IssueReportLogSource> Enumerate() => [new IssueReportLogSource(folder, "Logs")];
}

/// <summary>Prints each progress report as it is made.</summary>
internal sealed class Printer : IProgress<IssueReportProgress>
{
    public void Report(IssueReportProgress value) => Console.WriteLine($"  {value.Fraction:P0} {value.Phase} {value.Step}");
}
