using System.Net.Http.Headers;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.IssueReporting.Collection;
using QuareFen.Net;

namespace QuareFen.IssueReporting.Upload;

/// <summary>
/// Uploads a package's files to Google Cloud Storage through the JSON API,
/// each under the submission's own folder, then indexes the submission by
/// its ticket, notifies Sentry of it and sends its metadata.
/// </summary>
public sealed class GoogleCloudStorageUploader : IIssueReportUploader
{
    /// <summary>
    /// Where an object is put, addressed by its JSON API name.
    /// </summary>
    private const string UploadRoot = "https://storage.googleapis.com/upload/storage/v1/b";

    /// <summary>
    /// Where a submission is browsed, for the link recorded with it.
    /// </summary>
    private const string BucketRoot = "https://console.cloud.google.com/storage/browser";

    /// <summary>The bucket reports are filed in.</summary>
    private const string Bucket = "quarefen-diagnostic-logs-upload";

    /// <summary>
    /// The size of a chunk of a file being uploaded.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;

    private readonly HttpClient client;
    private readonly ResumableUploader resumable;
    private readonly IIssueReportUploadAuthorization authorization;
    private readonly IIssueReportNotifier notifier;
    private readonly IssueReportOrigin origin;
    private readonly TimeProvider clock;
    private readonly ILogger logger;

    public GoogleCloudStorageUploader(
        HttpClient client,
        IIssueReportUploadAuthorization authorization,
        IIssueReportNotifier notifier,
        IssueReportOrigin origin,
        TimeProvider clock,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        this.client = client;
        this.resumable = new ResumableUploader(client, ChunkSize);
        this.authorization = authorization;
        this.notifier = notifier;
        this.origin = origin;
        this.clock = clock;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<IssueReportResult> UploadAsync(
        IssueReportPackage package,
        IssueReport report,
        IProgress<IssueReportPhaseProgress>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(report);
        DateTimeOffset created = clock.GetUtcNow();
        string prefix = IssueReportObjectPath.ForSubmission(report, origin, package.ReferenceId, created);
        string metadataPath = Path.Combine(package.Folder, IssueReportMetadata.FileName);
        // The metadata file is held back and sent last, once the Sentry event id is known. The
        // name match ignores case.
        List<string> files = [.. Directory.EnumerateFiles(package.Folder).Where(path => !string.Equals(path, metadataPath, StringComparison.OrdinalIgnoreCase))];
        try
        {
            // Only request failures, and cancellations not caused by the caller's token (such as
            // an HttpClient timeout), count as a failed upload. Cancellation by the caller
            // propagates.
            await SendAsync(files, prefix, progress, token).ConfigureAwait(false);
        }
        catch (Exception x) when (x is HttpRequestException || (x is OperationCanceledException && !token.IsCancellationRequested))
        {
            logger.LogWarn("The submission was not uploaded.", x);
            return IssueReportResult.Failure();
        }

        // The submission has arrived. A marker object whose name carries the
        // ticket number lets it be found by its case.
        await TrySendTicketMarkerAsync(IssueReportObjectPath.ForTicketMarker(report, origin, package.ReferenceId, created), prefix).ConfigureAwait(false);

        // The trailing slash makes the link open the submission's folder in the console.
        string objectUrl = FormattableString.Invariant($"{BucketRoot}/{Bucket}/{prefix}/");

        // Sentry is notified before the metadata is sent, so the event id it returns can be
        // written into that metadata.
        string? eventId = await TryNotifyAsync(report, objectUrl, package.ReferenceId).ConfigureAwait(false);

        await TrySendMetadataAsync(metadataPath, prefix, eventId).ConfigureAwait(false);

        // Empty files and the steps after delivery report nothing, so the phase is closed here
        // explicitly.
        progress?.Report(new IssueReportPhaseProgress(1, IssueReportStep.Uploading));
        return new IssueReportResult(IssueReportOutcome.Succeeded, package.ReferenceId, objectUrl);
    }

    private async Task SendAsync(IReadOnlyList<string> files, string prefix, IProgress<IssueReportPhaseProgress>? progress, CancellationToken token)
    {
        // Sizes are summed once, up front. For example, with files of 3 MB and 1 MB, the second
        // file reports 3 MB plus its written bytes out of 4 MB.
        long total = files.Sum(path => new FileInfo(path).Length);
        long sent = 0;
        foreach (string path in files)
        {
            // This per-file copy of sent is what the progress callback captures, so advancing sent
            // later does not shift this file's reports.
            long before = sent;
            string objectName = FormattableString.Invariant($"{prefix}/{Path.GetFileName(path)}");

            // Resumable upload is uploading progressively of chunks and can upload only non-empty files so we need to check for emptiness.
            if (new FileInfo(path).Length == 0)
                await PutFileAsync(path, objectName, token).ConfigureAwait(false);
            else
            {
                string session = await StartSessionAsync(objectName, token).ConfigureAwait(false);
                ResumableUploadResult result = await resumable.UploadAsync(session, path, false, new ProgressRelay(written => Report(progress, total, before + written)), token).ConfigureAwait(false);
                // An incomplete upload is raised as a request failure, so UploadAsync turns it
                // into a failed result.
                if (!result.IsCompleted)
                {
                    throw new HttpRequestException(FormattableString.Invariant($"{Bucket} did not take {objectName}: {result.Outcome} {result.Error}"));
                }
                sent += new FileInfo(path).Length;
            }
        }
    }

    /// <summary>
    /// Sent as one simple media upload. An empty file is sent with a declared length of zero.
    /// </summary>
    private async Task PutFileAsync(string path, string objectName, CancellationToken token)
    {
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        StreamContent content = new(file) { Headers = { ContentLength = file.Length } };
        await PutAsync(content, objectName, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the success status matters here; the response body is discarded with the response.
    /// </summary>
    private async Task PutAsync(HttpContent content, string objectName, CancellationToken token)
    {
        using HttpResponseMessage response = await PostAsync(uploadType: "media", objectName, content, token).ConfigureAwait(false);
    }

    /// <summary>
    /// A resumable upload begins with an empty POST. The session URI comes back in the Location
    /// header.
    /// </summary>
    private async Task<string> StartSessionAsync(string objectName, CancellationToken token)
    {
        using HttpResponseMessage response = await PostAsync("resumable", objectName, new ByteArrayContent([]), token).ConfigureAwait(false);
        // Without a Location header there is no session to upload into, so this counts as a failed
        // request.
        return response.Headers.Location?.ToString()
            ?? throw new HttpRequestException(FormattableString.Invariant($"{Bucket} opened no session for {objectName}."));
    }

    private async Task<HttpResponseMessage> PostAsync(string uploadType, string objectName, HttpContent content, CancellationToken token)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, FormattableString.Invariant($"{UploadRoot}/{Bucket}/o?uploadType={uploadType}&name={Uri.EscapeDataString(objectName)}")) { Content = content };

        // A credential that cannot be obtained is reported as a failed
        // request, so callers treat it like any other upload failure.
        try
        {
            await authorization.AuthorizeAsync(request, token).ConfigureAwait(false);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            throw new HttpRequestException(FormattableString.Invariant($"{objectName} could not be authorized for {Bucket}."), x);
        }

        // On success the response is returned undisposed and the caller owns it. On refusal it is
        // disposed here, after its body is read into the message.
        HttpResponseMessage response = await client.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            using (response)
            {
                string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                throw new HttpRequestException(FormattableString.Invariant($"{Bucket} refused {objectName} with {(int)response.StatusCode} {response.ReasonPhrase}: {body}"));
            }
        }

        return response;
    }

    /// <summary>
    /// Indexes a submission by its ticket. A failure is logged rather than
    /// raised: the submission itself has already arrived.
    /// </summary>
    private async Task TrySendTicketMarkerAsync(string? markerName, string prefix)
    {
        // Only a submission with a support case gets a ticket marker.
        if (markerName is null)
            return;

        using CancellationTokenSource budget = new(AfterDeliveryBudget, clock);
        try
        {
            // The marker's content is the submission's folder, with a trailing slash.
            await PutAsync(new StringContent(prefix + "/"), markerName, budget.Token).ConfigureAwait(false);
        }
        catch (Exception x)
        {
            logger.LogWarn("The submission arrived, but is not indexed by its ticket.", x);
        }
    }

    /// <summary>
    /// Returns the event identifier Sentry assigned, or <see langword="null"/> when none did.
    /// </summary>
    private async Task<string?> TryNotifyAsync(IssueReport report, string objectUrl, string referenceId)
    {
        try
        {
            // The notification is not bounded by the caller's token or by a budget.
            return await notifier.NotifyAsync(report, objectUrl, referenceId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception x)
        {
            logger.LogWarn("The submission arrived, but Sentry was not notified of it.", x);
            return null;
        }
    }

    /// <summary>
    /// Runs under its own 30-second budget, separate from the marker's.
    /// </summary>
    private async Task TrySendMetadataAsync(string metadataPath, string prefix, string? eventId)
    {
        using CancellationTokenSource budget = new(AfterDeliveryBudget, clock);
        CancellationToken token = budget.Token;
        try
        {
            string text = await File.ReadAllTextAsync(metadataPath, token).ConfigureAwait(false);

            // The file written before the call is rewritten here, with the
            // facts only the result could supply, and is then sent through
            // the same path as the archive's own files.
            text = text.Replace(
                IssueReportMetadata.SentryPending,
                eventId is null ? "sentry-notified: false" : FormattableString.Invariant($"sentry-notified: true{Environment.NewLine}sentry-event-id: {eventId}"),
                StringComparison.Ordinal);
            // The local file is rewritten too, so the copy on disk records the same outcome that
            // was sent.
            await File.WriteAllTextAsync(metadataPath, text, token).ConfigureAwait(false);
            await PutFileAsync(metadataPath, FormattableString.Invariant($"{prefix}/{Path.GetFileName(metadataPath)}"), token).ConfigureAwait(false);
        }
        catch (Exception x)
        {
            logger.LogWarn("The submission arrived without its metadata.", x);
        }
    }

    /// <summary>
    /// An empty package counts as done. For example, 1.5 MB sent of 2 MB reports 0.75, and
    /// overshoot is capped at 1.
    /// </summary>
    private static void Report(IProgress<IssueReportPhaseProgress>? progress, long total, long sent) =>
        progress?.Report(new IssueReportPhaseProgress(total == 0 ? 1 : Math.Min(1, (double)sent / total), IssueReportStep.Uploading));

    /// <summary>
    /// How long each step after delivery may take.
    /// </summary>
    private static readonly TimeSpan AfterDeliveryBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Calls the action directly on the reporting thread, with no synchronization context involved.
    /// </summary>
    private sealed class ProgressRelay(Action<long> report) : IProgress<long>
    {
        private readonly Action<long> report = report;

        public void Report(long value) => report(value);
    }
}
