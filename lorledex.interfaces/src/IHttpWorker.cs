/*
 * Declares an asynchronous HTTP abstraction covering GET, POST, PUT and DELETE, plus header
 * helpers, a status-code check and file downloads. Most request members take a CancellationToken,
 * and several have an overload that adds a string argument. Depending on the member, the result is
 * the body as a string or Stream, or the full HttpResponseMessage.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace lorledex.interfaces;

public interface IHttpWorker {
    Task<string> GetAsyncNoRoleCheck(Uri requestUri, CancellationToken token);
    Task<string> GetAsyncNoAuth(Uri requestUri, CancellationToken token);
    Task<string> GetAsync(Uri requestUri, CancellationToken token);
    Task<string> GetAsync(Uri requestUri, CancellationToken token, string reuseClientId);
    /// <summary>
    /// The only GetAsync overload without a CancellationToken, and it returns the body as a Stream
    /// rather than a string.
    /// </summary>
    Task<Stream> GetAsync(Uri requestUri);

    Task<Stream> GetStreamAsync(Uri requestUri, CancellationToken token);
    /// <summary>
    /// This takes HttpContent like PostAsync but yields the response body as a Stream rather than
    /// the HttpResponseMessage.
    /// </summary>
    Task<Stream> PostAsyncStreamResponse(Uri postUri, HttpContent content, CancellationToken token);

    Task<HttpResponseMessage> PostAsync(Uri postUri, HttpContent content, CancellationToken token);
    Task<HttpResponseMessage> PostAsync(Uri postUri, HttpContent content, CancellationToken token, string reuseClientId);
    
    Task<HttpResponseMessage> PutAsync(Uri putUri, HttpContent content, CancellationToken token);
    Task<HttpResponseMessage> PutAsync(Uri putUri, HttpContent content, CancellationToken token, string reuseClientId);

    Task<HttpResponseMessage> DeleteAsync(Uri deleteUri, CancellationToken token);
    Task<HttpResponseMessage> DeleteAsync(Uri deleteUri, CancellationToken token, string reuseClientId);
    
    void AddContentDispositionHeader(HttpContent content, string name, string fileName);
    void AddContentType(HttpContent content);
    
    Task<HttpStatusCode> GetResponseCode(Uri uri);
    /// <summary>
    /// Both overloads take the address as a string or a Uri, plus a target filename, and neither
    /// takes a CancellationToken.
    /// </summary>
    Task DownloadFileTaskAsync(string address, string filename);
    Task DownloadFileTaskAsync(Uri address, string filename);
    /// <summary>
    /// Apart from the two void header helpers, this is the only synchronous member.
    /// </summary>
    bool ExistsOnServer(Uri address);
}
