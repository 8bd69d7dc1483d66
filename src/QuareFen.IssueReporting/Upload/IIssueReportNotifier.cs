using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.IssueReporting.Upload;

/// <summary>
/// Tells whoever is to look at an uploaded report about it, and returns the notification's
/// identifier.
/// </summary>
public interface IIssueReportNotifier
{
    /// <summary>
    /// Sends the notification and returns its identifier.
    /// <paramref name="objectUrl"/> is the uploaded report's location.
    /// </summary>
    /// <exception cref="System.OperationCanceledException">
    /// <paramref name="token"/> was cancelled.
    /// </exception>
    Task<string> NotifyAsync(IssueReport report, string objectUrl, string referenceId,
        CancellationToken token);
}
