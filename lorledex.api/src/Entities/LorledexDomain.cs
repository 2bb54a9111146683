/*
 * Describes the API endpoint to call, either one of the built-in deployments picked by enum or a
 * custom scheme, host and path, and joins these parts into a base URL.
 */
using System;
using lorledex.api.Enums;

namespace lorledex.api.Entities
{
    public class LorledexDomain : ILorledexDomain
    {
        readonly string _name;
        readonly string _scheme;
        readonly string _host;
        readonly string _prefixPath;
        readonly LorledexDeployment _deployment;

        public string Name { get { return _name; } }
        public string BaseUrl { get { return _scheme + _host + _prefixPath; } }
        /// <summary>
        /// A new Uri is built on each read and throws UriFormatException if BaseUrl is not a valid
        /// absolute URI.
        /// </summary>
        public Uri BaseUri { get { return new Uri(BaseUrl); } }

        public LorledexDomain(LorledexDeployment deployment = LorledexDeployment.Production)
        {
            _deployment = deployment;

            switch (deployment)
            {
                case LorledexDeployment.Production:
                    _scheme = "https://";
                    _host = "api.fieldplatform.example";
                    _prefixPath = "/api/";
                    _name = "Production";
                    break;
                case LorledexDeployment.Beta:
                    _scheme = "https://";
                    _host = "api-beta.fieldplatform.example";
                    _prefixPath = "/api/";
                    _name = "Beta";
                    break;
                // Custom has no built-in endpoint, so it must come through the constructors that
                // take explicit parts.
                case LorledexDeployment.Custom:
                    throw new ArgumentException();
            }
        }

        public LorledexDomain(string name, string scheme, string host, string prefixPath)
        {
            _name = name;
            _scheme = scheme;
            _host = host;
            _prefixPath = prefixPath;
            _deployment = LorledexDeployment.Custom;
        }

        public LorledexDomain(string name, string scheme, string host, string prefixPath, LorledexDeployment deployment)
            : this(name, scheme, host, prefixPath)
        {

            _deployment = deployment;
        }
    }
}
