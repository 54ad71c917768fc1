/*
 * Configures the versioning service client for each region through RcwClientProviderBase and
 * exposes one shared provider through Instance. AddClient appends pipeline changes for handler
 * yielding, logging, request headers and synchronization context. It then sets the retry options
 * and registers the default versioning client.
 */
using System;
using System.Collections.Generic;
using Autodesk.C4R.Versioning.Client;
using Autodesk.C4R.Versioning.Client.Logging;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using Autodesk.Revit.Config.Client;
using Microsoft.Extensions.DependencyInjection;
using RSCloudClient.ModelPermission.Pipeline;

namespace RSCloudClient.ModelPermission
{
    public class VersioningClientProvider : RcwClientProviderBase<IVersioningClient>
    {
        private static VersioningClientProvider _instance;
        public static VersioningClientProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new VersioningClientProvider();
                        }
                    }
                }

                return _instance;
            }
        }

        protected override void AddClient(ServiceCollection sc, RestClientOptions restOptions)
        {
            // ??= creates the modifier list only if the options have none; modifiers already
            // present are kept, and these four are added after them.
            var pipelineModifiers = restOptions.PipelineModifiers ??= new List<Action<IRestClientPipeline, IServiceProvider>>();
            // The cast requires the pipeline to be an IRestRequestClientPipeline; any other type
            // throws InvalidCastException when this modifier runs.
            pipelineModifiers.Add((IRestClientPipeline pipe, IServiceProvider provider) =>
            {
                ((IRestRequestClientPipeline)pipe).Options.YieldPerHandler = false;
            });

            // Each handler is inserted with AddHandlerFirst, so the order these modifiers are
            // appended in decides their order at the head of the pipeline. The logger is the
            // provider's Logger property.
            pipelineModifiers.Add((IRestClientPipeline pipe, IServiceProvider provider) =>
            {
                pipe.AddHandlerFirst(new VersioningLoggingHandler(Logger));
            });

            pipelineModifiers.Add((IRestClientPipeline pipe, IServiceProvider provider) =>
            {
                pipe.AddHandlerFirst(new RequestHeadersHandler());
            });

            pipelineModifiers.Add((IRestClientPipeline pipe, IServiceProvider provider) =>
            {
                pipe.AddHandlerFirst(new SynchronizationContextHandler());
            });

            // Three retries that honor Retry-After, with no circuit breaker. restOptions carries
            // the endpoint, the signer and the modifiers above.
            sc.Configure<VersioningOptions>(options =>
            {
                options.RestClientOptions = restOptions;
                options.CircuitBreaker = null;
                options.Retries = 3;
                options.RetryAfter = true;
            });

            sc.AddVersioningDefault();
        }

        /// <summary>
        /// Read once when the provider is constructed, so the name in effect then is used for every
        /// region.
        /// </summary>
        protected override string ServiceName { get; } =
            RevitCloudClientSettingsWrapper.VersioningServiceName;
    }
}
