using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.IssueReporting.Upload;

/// <summary>
/// Attaches the authorization an upload request requires, just before it goes out.
/// </summary>
public interface IIssueReportUploadAuthorization
{
    /// <summary>
    /// Authorizes <paramref name="request"/> in place, before it is sent.
    /// </summary>
    /// <exception cref="System.OperationCanceledException">
    /// <paramref name="token"/> was cancelled while obtaining the authorization.
    /// </exception>
    Task AuthorizeAsync(HttpRequestMessage request, CancellationToken token);
}
