/*
 * Adds an OAuth bearer token to each upload request from a service account credential read from an
 * embedded resource and scoped to one permission. The credential is built once, on the first
 * authorization, and reused after that.
 */
using System.Net.Http.Headers;
using System.Reflection;

using Google.Apis.Auth.OAuth2;

namespace QuareFen.IssueReporting.Upload;

/// <summary>
/// Authorizes an upload with the service account key this project ships,
/// scoped to read and write Cloud Storage.
/// </summary>
public sealed class ServiceAccountUploadAuthorization : IIssueReportUploadAuthorization
{
    private const string KeyResource = "QuareFen.IssueReporting.IssueReportUploadKey.json";

    private const string Scope = "https://www.googleapis.com/auth/devstorage.read_write";

    private readonly Lazy<GoogleCredential> credential;

    public ServiceAccountUploadAuthorization()
    {
        // PublicationOnly lets racing first calls each run CreateCredential but keeps one result,
        // and does not cache a thrown exception, so a later call retries.
        credential = new Lazy<GoogleCredential>(CreateCredential, LazyThreadSafetyMode.PublicationOnly);
    }

    /// <inheritdoc />
    public async Task AuthorizeAsync(HttpRequestMessage request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        string bearer = await credential.Value.UnderlyingCredential.GetAccessTokenForRequestAsync(cancellationToken: token).ConfigureAwait(false);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
    }

    private static GoogleCredential CreateCredential()
    {
        // The shipped key is an embedded resource of this assembly.
        Assembly assembly = typeof(ServiceAccountUploadAuthorization).Assembly;
        using Stream key = assembly.GetManifestResourceStream(KeyResource) ?? throw new InvalidOperationException(FormattableString.Invariant($"The issue report upload key is missing from {assembly.GetName().Name}."));
        // A missing resource throws here; the upload's PostAsync turns that into an
        // HttpRequestException, so it counts as an ordinary failed upload.
        return CredentialFactory.FromStream<ServiceAccountCredential>(key).ToGoogleCredential().CreateScoped(Scope);
    }
}
