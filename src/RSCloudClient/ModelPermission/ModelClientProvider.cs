/*
 * A generic base that registers a model service client of type T. It takes its service name from
 * the model permissions setting and wraps the REST client in a fixed set of request handlers. It
 * also sets retry and circuit-breaker options before adding the default model registrations. The
 * derived singleton providers reuse this setup unchanged, differing only in T.
 */
using Autodesk.C4R.Model.Client;
using Autodesk.C4R.Model.Client.Logging;
using Autodesk.Http;
using Autodesk.Http.CircuitBreaker;
using Autodesk.Http.Pipeline;
using Autodesk.Revit.CloudConfiguration.Abstractions;
using Autodesk.Revit.Config.Client;
using RSCloudClient.ModelPermission.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace RSCloudClient.ModelPermission
{
    public class ModelClientProvider<T> : RcwClientProviderBase<T>
    {
        protected override string ServiceName { get; } = RevitCloudClientSettingsWrapper.ModelPermissionsServiceName;

        protected override void AddClient(ServiceCollection sc, RestClientOptions restOptions)
        {
            // Add http pipeline modifiers
            var pipelineModifiers = restOptions.PipelineModifiers ??= new List<Action<IRestClientPipeline, IServiceProvider>>();
            // The modifiers are added to the caller's own restOptions list, or to a new one if it
            // was null, so any modifiers already there are kept.
            pipelineModifiers.Add((pipe, provider) => (pipe as IRestRequestClientPipeline).Options.YieldPerHandler = false);
            pipelineModifiers.Add((pipe, provider) => pipe.AddHandlerFirst(new ModelLoggingHandler(Logger)));

            pipelineModifiers.Add((pipe, provider) => pipe.AddHandlerFirst(new RequestHeadersHandler()));
            pipelineModifiers.Add((pipe, provider) => pipe.AddHandlerFirst(new DetailedErrorHandler()));
            pipelineModifiers.Add((pipe, provider) => pipe.AddHandlerFirst(new SynchronizationContextHandler()));
            // Since each handler is added at the front, the last one added runs first. The
            // resulting order starts with AccessContentionHandler, then
            // SynchronizationContextHandler, DetailedErrorHandler, RequestHeadersHandler, and
            // ModelLoggingHandler.
            pipelineModifiers.Add((pipe, provider) => pipe.AddHandlerFirst(new AccessContentionHandler()));

            sc.Configure<ModelOptions>(options =>
            {
                options.RestClientOptions = restOptions;
                options.CircuitBreaker = null; // Setting to null removes circuit breaker, default CircuitBreakerConfig.Default;
                // Retries are set to 3, and RetryAfter is set to true.
                options.Retries = 3;
                options.RetryAfter= true;
            });
            // Called after Configure, so the model registrations take in the options configured
            // just above.
            sc.AddModelDefault();
        }
    }
}
