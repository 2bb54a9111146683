/*
 * Wraps a string as UTF-8 request content labelled application/json, so callers need not build
 * StringContent themselves.
 */
using lorledex.interfaces;
using System.Net.Http;
using System.Text;

namespace lorledex.api.Factories
{
    public class ContentFactory : IContentFactory
    {
        public StringContent CreateStringContent(string content)
        {
            return new StringContent(content, Encoding.UTF8, "application/json");
        }
    }
}
