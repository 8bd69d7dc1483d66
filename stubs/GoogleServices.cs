// Stand-in for Google's token service and Cloud Storage's JSON upload API, which these machines
// cannot reach. The token service is a plain sign-in stand-in on loopback; the storage handler
// keeps each object as a file, so a run can be read afterwards. No request leaves the machine.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace QuareFen.Stubs;

/// <summary>
/// Stand-in for Google's OAuth token service, listening on the loopback <c>token_uri</c> of
/// stubs/IssueReportUploadKey.json: a signed JWT-bearer assertion is answered with a fresh access
/// token. Start one per process; it stops when disposed.
/// </summary>
public sealed class GoogleTokenService : IDisposable
{
    /// <summary>The port the stand-in key's <c>token_uri</c> names.</summary>
    public const int Port = 47615;

    private const string JwtBearer = "urn:ietf:params:oauth:grant-type:jwt-bearer";

    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<string, bool> issued = new(StringComparer.Ordinal);

    public GoogleTokenService()
    {
        listener.Prefixes.Add(FormattableString.Invariant($"http://localhost:{Port}/"));
        listener.Start();
        _ = ServeAsync();
    }

    /// <summary>Whether this service issued <paramref name="token"/>.</summary>
    public bool Issued(string token) => issued.ContainsKey(token);

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception x) when (x is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using StreamReader reader = new(context.Request.InputStream, Encoding.UTF8);
            var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync().ConfigureAwait(false));
            object answer;
            if (context.Request.HttpMethod == "POST" && context.Request.Url?.AbsolutePath == "/token" && form["grant_type"] == JwtBearer && form["assertion"]?.Split('.').Length == 3)
            {
                string token = "stand-in-" + Guid.NewGuid().ToString("N");
                issued[token] = true;
                answer = new { access_token = token, token_type = "Bearer", expires_in = 3600 };
            }
            else
            {
                context.Response.StatusCode = 400;
                answer = new { error = "invalid_grant" };
            }

            context.Response.ContentType = "application/json";
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(answer);
            await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
            context.Response.Close();
        }
    }
}

/// <summary>
/// Stand-in for Cloud Storage's JSON upload API, as the handler of the uploader's
/// <see cref="HttpClient"/>: simple (<c>uploadType=media</c>) and resumable uploads, each object
/// kept as <c>{folder}/{bucket}/{object name}</c>. A request whose Bearer token
/// <paramref name="tokens"/> did not issue is answered 401.
/// </summary>
public sealed class CloudStorageHandler(string folder, GoogleTokenService tokens) : HttpMessageHandler
{
    private readonly ConcurrentDictionary<string, Session> sessions = new(StringComparer.Ordinal);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Uri uri = request.RequestUri!;
        var query = HttpUtility.ParseQueryString(uri.Query);
        byte[] body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

        // A session's own URI is its authorization, as with Cloud Storage.
        if (request.Method == HttpMethod.Put && query["upload_id"] is string id && sessions.TryGetValue(id, out Session? session))
        {
            return Take(id, session, body, request.Content!.Headers.ContentRange!);
        }

        string[] path = uri.AbsolutePath.Split('/');
        if (request.Method != HttpMethod.Post || path is not ["", "upload", "storage", "v1", "b", string bucket, "o"] || query["name"] is not string name)
        {
            return Answer(HttpStatusCode.NotFound, "No such resource.");
        }

        string? bearer = request.Headers.Authorization?.Parameter;
        if (request.Headers.Authorization?.Scheme != "Bearer" || bearer is null || !tokens.Issued(bearer))
        {
            return Answer(HttpStatusCode.Unauthorized, "Invalid Credentials");
        }

        switch (query["uploadType"])
        {
            case "media":
                Store(bucket, name, body);
                return Answer(HttpStatusCode.OK, name);
            case "resumable":
                string upload = Guid.NewGuid().ToString("N");
                sessions[upload] = new Session(bucket, name, new MemoryStream());
                HttpResponseMessage opened = Answer(HttpStatusCode.OK, name);
                opened.Headers.Location = new Uri(FormattableString.Invariant($"{uri.GetLeftPart(UriPartial.Query)}&upload_id={upload}"));
                return opened;
            default:
                return Answer(HttpStatusCode.BadRequest, "Unknown uploadType.");
        }
    }

    /// <summary>Takes a chunk at its offset; a range of <c>*</c> only asks how much is held.</summary>
    private HttpResponseMessage Take(string id, Session session, byte[] chunk, System.Net.Http.Headers.ContentRangeHeaderValue range)
    {
        lock (session)
        {
            if (range.HasRange)
            {
                session.Data.Position = range.From!.Value;
                session.Data.Write(chunk);
            }

            if (session.Data.Length == range.Length)
            {
                sessions.TryRemove(id, out _);
                Store(session.Bucket, session.Name, session.Data.ToArray());
                return Answer(HttpStatusCode.OK, session.Name);
            }

            HttpResponseMessage incomplete = Answer((HttpStatusCode)308, string.Empty);
            if (session.Data.Length > 0)
            {
                incomplete.Headers.TryAddWithoutValidation("Range", FormattableString.Invariant($"bytes=0-{session.Data.Length - 1}"));
            }

            return incomplete;
        }
    }

    private void Store(string bucket, string name, byte[] data)
    {
        string path = Path.Combine(folder, bucket, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, string message) =>
        new(status) { Content = new StringContent(message) };

    private sealed record Session(string Bucket, string Name, MemoryStream Data);
}
