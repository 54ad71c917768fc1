/*
 * Builds and caches one client of type T per region. On a miss, GetClient creates the client under
 * a lock. CreateClient gets the region's endpoint from GetHostUri, wraps it in RestClientOptions
 * with OAuth2 signing, and lets the subclass register services in a fresh ServiceCollection
 * through AddClient. It then resolves T from the built provider. Subclasses supply ServiceName and
 * AddClient and may replace GetHostUri.
 */
using Autodesk.Http;
using static Autodesk.Revit.CloudWorksharing.ModelOperations.RcmCodeRestructuringScaffold;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RSCloudClient.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RSCloudClient.ModelPermission
{
    public abstract class RcwClientProviderBase<T>
    {
        /// <summary>
        /// Keyed by region; each region's client is created once and reused for the life of the
        /// provider.
        /// </summary>
        private readonly ConcurrentDictionary<string, T> _clients = new ConcurrentDictionary<string, T>();
        
        public ILogger Logger { get; private set; } = new JournalLogger();

        /// <summary>
        /// A null region throws ArgumentNullException from the dictionary. If CreateClient throws,
        /// nothing is cached, so the next call tries again.
        /// </summary>
        public T GetClient(string region)
        {
            // The unlocked read is safe on the concurrent dictionary. Only creation is under the
            // lock, and the inner check prevents a second client for the same region.
            if (!_clients.ContainsKey(region))
            {
                lock (_lockObject)
                {
                    if (!_clients.ContainsKey(region))
                    {
                        _clients[region] = CreateClient(region);
                    }
                }
            }

            return _clients[region];
        }

        protected abstract string ServiceName { get; }
        /// <summary>
        /// Override this if need to add more services to the host.
        /// </summary>
        protected abstract void AddClient(ServiceCollection sc, RestClientOptions options);
        /// <summary>
        /// Static in a generic class, so each closed type such as
        /// RcwClientProviderBase&lt;IVersioningClient&gt; has its own lock.
        /// </summary>
        protected static readonly object _lockObject = new object();

        protected virtual UriFragment GetHostUri(string region, string serviceName)
        {
            // Blocks on the async endpoint lookup; a null endpoint is reported as
            // ArgumentNullException naming the service.
            UriFragment endpointUri = CloudConfigurationProvider.GetServiceEndpointAsync(region, serviceName).Result;
            if (endpointUri == null) throw new ArgumentNullException(serviceName + " endpoint");

            // Copies only host, port, path and scheme into a new fragment.
            UriFragment host = new()
            {
                Host = endpointUri.Host,
                Port = endpointUri.Port,
                Path = endpointUri.Path,
                Scheme = endpointUri.Scheme
            };

            return host;
        }

        protected RestClientOptions GetClientOptions(string region, string serviceName)
        {
            UriFragment host = GetHostUri(region, serviceName);

            return new RestClientOptions()
            {
                Host = host,
                Authorization = new AuthorizationOptions()
                {
                    SignerType = RequestSignerType.Default,
                    CustomSigner = new AutodeskNetOAuth2Signer()
                }
            };
        }

        /// <summary>
        /// Each region gets its own ServiceCollection and service provider, so registrations never
        /// mix between regions. GetService returns null if AddClient registered no T.
        /// </summary>
        protected T CreateClient(string region)
        {
            var services = new ServiceCollection();

            var options = GetClientOptions(region, ServiceName);

            AddClient(services, options);

            var provider = services.BuildServiceProvider();
            return provider.GetService<T>();
        }
    }
}
