// Tests of the send job over the stand-ins for Google's token and storage services and Sentry.
using System.Security.Cryptography;
using System.Text.Json;
using QuareFen.IssueReporting.Upload;
using QuareFen.Stubs;

namespace QuareFen.IssueReporting.Tests;

public sealed class SendTests(GoogleTokenService tokens) : IDisposable, IClassFixture<GoogleTokenService>
{
    /// <summary>
    /// Every successful result's Location starts with this prefix. The text after it is the
    /// submission's folder of object names, which Submission cuts out.
    /// </summary>
    private const string Browser = "https://console.cloud.google.com/storage/browser/quarefen-diagnostic-logs-upload/";

    /// <summary>
    /// xUnit builds the class anew for each test, so each test gets its own temp root, and Dispose
    /// deletes that root recursively.
    /// </summary>
    private readonly Scratch scratch = new();

    public void Dispose() => scratch.Dispose();

    [Fact]
    public async Task SendUploadsThePackageIndexesItByItsTicketAndRecordsTheSentryEvent()
    {
        scratch.Log("app.log", RandomNumberGenerator.GetBytes(1536 * 1024));
        RecordedProgress progress = new();

        // The package is passed as null, yet the run still carries one, which the checks below
        // read.
        IssueReportRun run = await scratch.Service(tokens).SendAsync(scratch.Report(), null, progress, CancellationToken.None);

        string prefix = Submission(run);
        Assert.Equal(IssueReportOutcome.Succeeded, run.Result.Outcome);
        Assert.Equal(run.Package!.ReferenceId, run.Result.ReferenceId);
        Assert.StartsWith("issues/QuareFen.Desktop/", prefix);
        // The prefix is kind/package/day/case/leaf/, so segment 3 is the support case.
        Assert.Equal("CS-1234", prefix.Split('/')[3]);
        byte[] logs = File.ReadAllBytes(Path.Combine(run.Package.Folder, "logs.zip"));
        Assert.True(logs.Length > 1024 * 1024);
        Assert.Equal(logs, File.ReadAllBytes(Stored(prefix + "logs.zip")));
        Assert.Equal("the document", File.ReadAllText(Stored(prefix + "drawing.qfd")));
        Assert.Equal(1, progress.Reports[^1].Fraction);

        // A ticket submission leaves exactly one marker file under by-ticket/{case}, and the
        // marker's text is the submission prefix.
        string marker = Assert.Single(Directory.GetFiles(Stored("by-ticket/CS-1234")));
        Assert.Equal(prefix, File.ReadAllText(marker));
        Assert.StartsWith("issues-QuareFen.Desktop-", Path.GetFileName(marker));

        string metadata = File.ReadAllText(Stored(prefix + "metadata.txt"));
        // The stored metadata must carry the final notified state, not the pending one.
        Assert.DoesNotContain("sentry-notified: pending", metadata);
        Assert.Contains("sentry-notified: true", metadata);
        // Cutting the 17-character "sentry-event-id: " label leaves the id, which names the
        // recorded {id}.json.
        string eventId = metadata.Split(Environment.NewLine).Single(line => line.StartsWith("sentry-event-id: ", StringComparison.Ordinal))[17..];
        JsonElement recorded = Event(eventId);
        Assert.Equal("Bug Report #CS-1234", recorded.GetProperty("message").GetString());
        Assert.Equal("CS-1234", recorded.GetProperty("tags").GetProperty("support-case").GetString());
        Assert.Equal("bug", recorded.GetProperty("tags").GetProperty("report-kind").GetString());
        Assert.Equal(Browser + prefix, recorded.GetProperty("extra").GetProperty("location").GetString());
        // With a support case, the fingerprint groups events by kind and case.
        Assert.Equal(["issue-report", "bug", "CS-1234"], recorded.GetProperty("fingerprint").EnumerateArray().Select(part => part.GetString()));
    }

    [Fact]
    public async Task SendWithoutSupportCaseLeavesNoTicketMarkerAndFingerprintsByReference()
    {
        // Neither a support case nor a progress sink is given.
        IssueReportRun run = await scratch.Service(tokens).SendAsync(scratch.Report(supportCase: null, kind: IssueReportKind.DiagnosticLogs), null, null!, CancellationToken.None);

        string prefix = Submission(run);
        Assert.StartsWith("logs/QuareFen.Desktop/", prefix);
        // Without a case, the case segment falls back to NoSupportCase.
        Assert.Equal(IssueReportObjectPath.NoSupportCase, prefix.Split('/')[3]);
        Assert.False(Directory.Exists(Stored("by-ticket")));
        JsonElement recorded = Event(Path.GetFileNameWithoutExtension(Assert.Single(Directory.GetFiles(scratch.Sentry))));
        Assert.Equal("User Diagnostic Logs", recorded.GetProperty("message").GetString());
        Assert.False(recorded.GetProperty("tags").TryGetProperty("support-case", out _));
        // Without a case, the fingerprint uses the package's reference id, so each submission
        // stays its own event.
        Assert.Equal(["issue-report", run.Package!.ReferenceId], recorded.GetProperty("fingerprint").EnumerateArray().Select(part => part.GetString()));
    }

    [Fact]
    public async Task RefusedUploadFailsAndKeepsThePackageForARetry()
    {
        IssueReportRun run = await scratch.Service(tokens, new ForgedAuthorization()).SendAsync(scratch.Report(), null, null!, CancellationToken.None);

        // A refused upload yields exactly the result that Failure() builds.
        Assert.Equal(IssueReportResult.Failure(), run.Result);
        // The collected logs.zip is still on disk, so the same package can be sent again.
        Assert.True(File.Exists(Path.Combine(run.Package!.Folder, "logs.zip")));
        // RecordingTelemetry creates its folder only when an event is sent, so the missing folder
        // shows that no Sentry event was made.
        Assert.False(Directory.Exists(scratch.Sentry));
    }

    [Fact]
    public void SubmissionFolderIsKindPackageDayCaseAndLeaf()
    {
        // This time is two hours ahead of UTC, so the leaf's time is 21:30:05 UTC, written
        // 213005Z, on the same day.
        DateTimeOffset created = new(2026, 12, 10, 23, 30, 5, TimeSpan.FromHours(2));

        // Dropping the space and the slash from "CS 1234/" gives the case segment CS1234.
        Assert.Equal(
            "issues/QuareFen.Desktop/20261210/CS1234/QuareFen-4.2.0-213005Z-AB12CD34",
            IssueReportObjectPath.ForSubmission(scratch.Report("CS 1234/"), Scratch.Origin, "AB12CD34", created));
        // A blank case gives 000000, and the DiagnosticLogs kind puts the submission under logs
        // instead of issues.
        Assert.Equal(
            "logs/QuareFen.Desktop/20261210/000000/QuareFen-4.2.0-213005Z-AB12CD34",
            IssueReportObjectPath.ForSubmission(scratch.Report(" ", kind: IssueReportKind.DiagnosticLogs), Scratch.Origin, "AB12CD34", created));
    }

    /// <summary>The submission's folder, from the browse URL the result names.</summary>
    private static string Submission(IssueReportRun run)
    {
        // The prefix is checked before the Location is sliced, so a wrong prefix fails here rather
        // than as a bad object path.
        Assert.StartsWith(Browser, run.Result.Location);
        return run.Result.Location![Browser.Length..];
    }

    private string Stored(string objectName) => Path.Combine(scratch.Storage, "quarefen-diagnostic-logs-upload", objectName);

    private JsonElement Event(string eventId) => JsonDocument.Parse(File.ReadAllText(Path.Combine(scratch.Sentry, eventId + ".json"))).RootElement;

    /// <summary>Attaches a token the token stand-in never issued.</summary>
    private sealed class ForgedAuthorization : IIssueReportUploadAuthorization
    {
        public Task AuthorizeAsync(HttpRequestMessage request, CancellationToken token)
        {
            // TryAddWithoutValidation sets the raw header, so the storage handler still reads the
            // Bearer scheme and the forged parameter.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer forged");
            return Task.CompletedTask;
        }
    }
}
