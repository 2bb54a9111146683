/*
 * Declares a factory that turns a string into StringContent for HTTP request bodies.
 */
using System.Net.Http;

namespace lorledex.interfaces;

public interface IContentFactory {
    StringContent CreateStringContent(string content);
}
