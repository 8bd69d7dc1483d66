// Stand-in for the maker's shared library QuareFen.Net: only what QuareFen.IssueReporting calls.
// It speaks Cloud Storage's resumable upload protocol for real, through the client it is given.
using System.Net;
using System.Net.Http.Headers;

namespace QuareFen.Net;

/// <summary>How a resumable upload ended.</summary>
public enum ResumableUploadOutcome
{
    Completed,
    Failed,
}

/// <summary>How a resumable upload ended and, when it did not complete, what the server said.</summary>
public sealed record ResumableUploadResult(ResumableUploadOutcome Outcome, string? Error)
{
    public bool IsCompleted => Outcome == ResumableUploadOutcome.Completed;
}

/// <summary>
/// Sends a file to an open resumable upload session in chunks of <c>chunkSize</c> bytes, each a
/// <c>PUT</c> with its <c>Content-Range</c>: <c>308</c> goes on after the last byte the server's
/// <c>Range</c> names, <c>200</c> or <c>201</c> completes it, any other status ends it.
/// </summary>
public sealed class ResumableUploader(HttpClient client, int chunkSize)
{
    private readonly HttpClient client = client ?? throw new ArgumentNullException(nameof(client));
    private readonly int chunkSize = chunkSize;

    /// <param name="resume">Whether the session may already hold part of the file, so it is first asked how much.</param>
    /// <param name="progress">The bytes the server has taken so far.</param>
    public async Task<ResumableUploadResult> UploadAsync(string sessionUri, string path, bool resume, IProgress<long>? progress, CancellationToken token)
    {
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long total = file.Length;
        long offset = 0;
        bool ask = resume;
        byte[] buffer = new byte[chunkSize];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int count = ask ? 0 : (int)Math.Min(chunkSize, total - offset);
            file.Position = offset;
            await file.ReadExactlyAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
            using HttpRequestMessage request = new(HttpMethod.Put, sessionUri) { Content = new ByteArrayContent(buffer, 0, count) };
            request.Content.Headers.ContentRange = ask ? new ContentRangeHeaderValue(total) : new ContentRangeHeaderValue(offset, offset + count - 1, total);
            ask = false;

            using HttpResponseMessage response = await client.SendAsync(request, token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created)
            {
                progress?.Report(total);
                return new ResumableUploadResult(ResumableUploadOutcome.Completed, null);
            }

            if ((int)response.StatusCode != 308)
            {
                string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                return new ResumableUploadResult(ResumableUploadOutcome.Failed, FormattableString.Invariant($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}"));
            }

            // "Range: bytes=0-last" names what the server holds; without it, it holds nothing yet.
            string? range = response.Headers.TryGetValues("Range", out IEnumerable<string>? values) ? values.First() : null;
            offset = range is null ? 0 : long.Parse(range[(range.IndexOf('-') + 1)..], System.Globalization.CultureInfo.InvariantCulture) + 1;
            progress?.Report(offset);
        }
    }
}
