/*
 * Sends the program's HTTP calls to the platform and hands back strings, streams, status codes,
 * responses or files. The constructor reads the API key and proxy from settings once and builds
 * the single client; every public method then goes through the private SendAsync, which adds the
 * key and wraps form-data bodies. GetStringAsync and the status and download methods dispose their
 * responses, while the stream methods and those returning HttpResponseMessage hand the open
 * response or its stream back to the caller.
 */
using lorledex.interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.api
{
    /// <summary>
    /// Every call to the platform goes through one HttpClient over LoggingHandler, through the proxy
    /// when one is given, with the API key in the x-api-key header. A body carrying a
    /// Content-Disposition header (AddContentDispositionHeader) is sent as a one-part
    /// multipart/form-data body. One client serves every call, so the reuseClientId overloads share
    /// it too.
    /// </summary>
    public class HttpClientWorker : IHttpWorker
    {
        private const string API_KEY_HEADER = "x-api-key";

        /// <summary>
        /// Created once in the constructor and used for every request; HttpClient accepts
        /// concurrent SendAsync calls on one instance.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Read once, so a change to the settings after construction is not seen.
        /// </summary>
        private readonly string? _apiKey;

        public HttpClientWorker(IOptions<LorledexSettings> settings, ILogger<HttpClientWorker> logger)
        {
            _apiKey = settings.Value.ApiKey;

            var clientHandler = new HttpClientHandler();
            var proxy = settings.Value.Proxy;
            // A proxy is set only when Host is non-empty. With Port 8080 the proxy is built from
            // host and port; with no port, Host alone is used as the proxy address.
            if (proxy != null && !string.IsNullOrEmpty(proxy.Host))
            {
                clientHandler.Proxy = proxy.Port.HasValue ? new WebProxy(proxy.Host, proxy.Port.Value) : new WebProxy(proxy.Host);
                // Credentials are added only with a user name; the password is passed as it is.
                if (!string.IsNullOrEmpty(proxy.Username))
                {
                    clientHandler.Proxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                }
                clientHandler.UseProxy = true;
            }

            // The logging handler sits outside the client handler, so each request passes through
            // it before reaching the proxy or network.
            _client = new HttpClient(new LoggingHandler(logger) { InnerHandler = clientHandler });
        }

        /// <summary>
        /// Sends one request; the key header is left off only when auth is false.
        /// </summary>
        private Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, HttpContent? content, CancellationToken token,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, bool auth = true)
        {
            // A new request message is built per call because one HttpRequestMessage cannot be
            // sent twice, and this keeps the key header per request.
            var request = new HttpRequestMessage(method, uri);
            if (auth)
            {
                request.Headers.Add(API_KEY_HEADER, _apiKey);
            }

            // Content named by AddContentDispositionHeader becomes the single part of a multipart
            // body, which gets its own boundary and multipart Content-Type; other content is sent
            // as it is.
            if (content != null && content.Headers.ContentDisposition != null)
            {
                var multipart = new MultipartFormDataContent();
                multipart.Add(content);
                content = multipart;
            }
            request.Content = content;

            // With the default ResponseContentRead, the task completes only after the whole body
            // is buffered.
            return _client.SendAsync(request, completionOption, token);
        }

        /// <summary>
        /// The body of a successful response; null for any other status, which callers read as
        /// not found.
        /// </summary>
        private async Task<string> GetStringAsync(Uri requestUri, CancellationToken token, bool auth)
        {
            // The response is disposed when this method returns, after its body has been read.
            using var response = await SendAsync(HttpMethod.Get, requestUri, null, token, auth: auth);
            // A 404 or 500 gives null, without reading the body.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(token) : null;
        }

        /// <summary>
        /// Sends the key exactly as GetAsync does.
        /// </summary>
        public Task<string> GetAsyncNoRoleCheck(Uri requestUri, CancellationToken token)
        {
            return GetStringAsync(requestUri, token, true);
        }

        /// <summary>
        /// The only read that sends no key.
        /// </summary>
        public Task<string> GetAsyncNoAuth(Uri requestUri, CancellationToken token)
        {
            return GetStringAsync(requestUri, token, false);
        }

        public Task<string> GetAsync(Uri requestUri, CancellationToken token)
        {
            return GetStringAsync(requestUri, token, true);
        }

        public Task<string> GetAsync(Uri requestUri, CancellationToken token, string reuseClientId)
        {
            // The reuseClientId value does not affect the request.
            return GetStringAsync(requestUri, token, true);
        }

        /// <summary>
        /// Returns the body whatever the status, so the caller reads the status in the envelope.
        /// </summary>
        public Task<Stream> GetAsync(Uri requestUri)
        {
            return GetStreamAsync(requestUri, CancellationToken.None);
        }

        /// <summary>
        /// Returns the body as it arrives, whatever the status; the caller owns the stream.
        /// </summary>
        public async Task<Stream> GetStreamAsync(Uri requestUri, CancellationToken token)
        {
            // ResponseHeadersRead completes once headers arrive, so the body is read from the
            // network as the caller consumes it; the response is not disposed here.
            var response = await SendAsync(HttpMethod.Get, requestUri, null, token, HttpCompletionOption.ResponseHeadersRead);
            return await response.Content.ReadAsStreamAsync(token);
        }

        public async Task<Stream> PostAsyncStreamResponse(Uri postUri, HttpContent content, CancellationToken token)
        {
            // Same as GetStreamAsync but posts content first; the content may be wrapped as
            // form-data.
            var response = await SendAsync(HttpMethod.Post, postUri, content, token, HttpCompletionOption.ResponseHeadersRead);
            return await response.Content.ReadAsStreamAsync(token);
        }

        public Task<HttpResponseMessage> PostAsync(Uri postUri, HttpContent content, CancellationToken token)
        {
            // The response is returned undisposed, so disposing it is up to the caller.
            return SendAsync(HttpMethod.Post, postUri, content, token);
        }

        public Task<HttpResponseMessage> PostAsync(Uri postUri, HttpContent content, CancellationToken token, string reuseClientId)
        {
            return SendAsync(HttpMethod.Post, postUri, content, token);
        }

        public Task<HttpResponseMessage> PutAsync(Uri putUri, HttpContent content, CancellationToken token)
        {
            return SendAsync(HttpMethod.Put, putUri, content, token);
        }

        public Task<HttpResponseMessage> PutAsync(Uri putUri, HttpContent content, CancellationToken token, string reuseClientId)
        {
            return SendAsync(HttpMethod.Put, putUri, content, token);
        }

        public Task<HttpResponseMessage> DeleteAsync(Uri deleteUri, CancellationToken token)
        {
            return SendAsync(HttpMethod.Delete, deleteUri, null, token);
        }

        public Task<HttpResponseMessage> DeleteAsync(Uri deleteUri, CancellationToken token, string reuseClientId)
        {
            return SendAsync(HttpMethod.Delete, deleteUri, null, token);
        }

        /// <summary>
        /// Names the body as a form-data part: Content-Disposition: form-data; name="name";
        /// filename="fileName".
        /// </summary>
        public void AddContentDispositionHeader(HttpContent content, string name, string fileName)
        {
            // With name file and fileName data.json the header reads form-data; name="file";
            // filename="data.json"; the quotes are added here.
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = $"\"{name}\"",
                FileName = $"\"{fileName}\""
            };
        }

        public void AddContentType(HttpContent content)
        {
            // Sets the media type application/json with no charset parameter.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        public async Task<HttpStatusCode> GetResponseCode(Uri uri)
        {
            // The body is discarded with the response; only the status is kept.
            using var response = await SendAsync(HttpMethod.Get, uri, null, CancellationToken.None);
            return response.StatusCode;
        }

        public Task DownloadFileTaskAsync(string address, string filename)
        {
            return DownloadFileTaskAsync(new Uri(address), filename);
        }

        public async Task DownloadFileTaskAsync(Uri address, string filename)
        {
            using var response = await SendAsync(HttpMethod.Get, address, null, CancellationToken.None);
            // A non-success status throws HttpRequestException before any file is written.
            response.EnsureSuccessStatusCode();
            // The whole body is held in memory, then written, creating the file or overwriting it.
            await File.WriteAllBytesAsync(filename, await response.Content.ReadAsByteArrayAsync());
        }

        public bool ExistsOnServer(Uri address)
        {
            // Only 200 counts, so 201 or 404 gives false; the calling thread blocks until the
            // response arrives.
            return GetResponseCode(address).GetAwaiter().GetResult() == HttpStatusCode.OK;
        }
    }
}
