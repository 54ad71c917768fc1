// Stand-in for the cloud model REST client library and the versioning client library: clients
// that send their requests as JSON through the REST pipeline of their options and give back the
// typed responses.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Model.Client;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.C4R.Model.Client.DataContracts.ModelData;
using Autodesk.C4R.Versioning.Client;
using Autodesk.Http;
using Autodesk.Http.CircuitBreaker;
using Autodesk.Http.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Autodesk.C4R.Model.Client
{
    public interface IModelPermissionClient
    {
        Task<RelinquishUsersResponse> RelinquishUsersAsync(RelinquishUsersRequest request, CancellationToken cancellationToken);
        Task<GetUsersWithPermissionsResponse> GetUsersWithPermissionsAsync(GetUsersWithPermissionsRequest request, CancellationToken cancellationToken);
        Task<GetAllPermissionsResponse> GetAllPermissionsAsync(GetAllPermissionsRequest request, CancellationToken cancellationToken);
    }

    public interface IModelDataClient
    {
        Task<ReadDataResponse> ReadDataAtTimelineVersionAsync(ReadDataRequest request, CancellationToken cancellationToken);
        Task<ModelRestResponse> RestoreModelAsync(RestoreModelRequest request, CancellationToken cancellationToken);
    }

    public interface IModelsDataClient
    {
    }

    public class ModelOptions
    {
        public RestClientOptions RestClientOptions { get; set; }
        public CircuitBreakerConfig CircuitBreaker { get; set; }
        public int Retries { get; set; }
        public bool RetryAfter { get; set; }
    }

    public class ModelClient : IModelPermissionClient, IModelDataClient, IModelsDataClient
    {
        private readonly RestClientPipeline _pipeline;

        public ModelClient(IOptions<ModelOptions> options, IServiceProvider services)
        {
            ModelOptions modelOptions = options.Value;
            _pipeline = new RestClientPipeline(modelOptions.RestClientOptions, services, modelOptions.Retries, modelOptions.RetryAfter);
        }

        public Task<RelinquishUsersResponse> RelinquishUsersAsync(RelinquishUsersRequest request, CancellationToken cancellationToken)
            => _pipeline.SendAsync<RelinquishUsersResponse>(request, HttpMethod.Post, ModelPath(request.ProjectGuid, request.ModelGuid) + "/users:relinquish", cancellationToken);

        public Task<GetUsersWithPermissionsResponse> GetUsersWithPermissionsAsync(GetUsersWithPermissionsRequest request, CancellationToken cancellationToken)
            => _pipeline.SendAsync<GetUsersWithPermissionsResponse>(request, HttpMethod.Get, ModelPath(request.ProjectGuid, request.ModelGuid) + "/users", cancellationToken);

        public Task<GetAllPermissionsResponse> GetAllPermissionsAsync(GetAllPermissionsRequest request, CancellationToken cancellationToken)
            => _pipeline.SendAsync<GetAllPermissionsResponse>(request, HttpMethod.Post, ModelPath(request.ProjectGuid, request.ModelGuid) + "/permissions:query", cancellationToken);

        public Task<ReadDataResponse> ReadDataAtTimelineVersionAsync(ReadDataRequest request, CancellationToken cancellationToken)
            => _pipeline.SendAsync<ReadDataResponse>(request, HttpMethod.Get, ModelPath(request.ProjectGuid, request.ModelGuid) + "/data?timelineVersion=" + request.TargetVersion, cancellationToken);

        public Task<ModelRestResponse> RestoreModelAsync(RestoreModelRequest request, CancellationToken cancellationToken)
            => _pipeline.SendAsync<ModelRestResponse>(request, HttpMethod.Post, ModelPath(request.ProjectGuid, request.ModelGuid) + "/versions:restore", cancellationToken);

        private static string ModelPath(Guid projectGuid, Guid modelGuid) => "projects/" + projectGuid + "/models/" + modelGuid;
    }

    public static class ModelServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the model clients, built from the configured ModelOptions.
        /// </summary>
        public static IServiceCollection AddModelDefault(this IServiceCollection services)
        {
            services.AddSingleton<ModelClient>();
            services.AddSingleton<IModelPermissionClient>(provider => provider.GetRequiredService<ModelClient>());
            services.AddSingleton<IModelDataClient>(provider => provider.GetRequiredService<ModelClient>());
            services.AddSingleton<IModelsDataClient>(provider => provider.GetRequiredService<ModelClient>());
            return services;
        }
    }
}

namespace Autodesk.C4R.Model.Client.Logging
{
    /// <summary>
    /// Logs each request and the status it got.
    /// </summary>
    public class ModelLoggingHandler : RestClientPipelineDelegatingHandler
    {
        private readonly ILogger _logger;

        public ModelLoggingHandler(ILogger logger)
        {
            _logger = logger;
        }

        public override Task PostInvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Model service " + context.RequestContext.Method + " " + context.RequestContext.Path + ": " + (int?)context.ResponseContext.Response?.StatusCode);
            return Task.CompletedTask;
        }
    }
}

namespace Autodesk.C4R.Versioning.Client
{
    public interface IVersioningClient
    {
    }

    public class VersioningOptions
    {
        public RestClientOptions RestClientOptions { get; set; }
        public CircuitBreakerConfig CircuitBreaker { get; set; }
        public int Retries { get; set; }
        public bool RetryAfter { get; set; }
    }

    public class VersioningClient : IVersioningClient
    {
        public VersioningClient(IOptions<VersioningOptions> options, IServiceProvider services)
        {
            VersioningOptions versioningOptions = options.Value;
            Pipeline = new RestClientPipeline(versioningOptions.RestClientOptions, services, versioningOptions.Retries, versioningOptions.RetryAfter);
        }

        public RestClientPipeline Pipeline { get; private set; }
    }

    public static class VersioningServiceCollectionExtensions
    {
        public static IServiceCollection AddVersioningDefault(this IServiceCollection services)
        {
            services.AddSingleton<IVersioningClient, VersioningClient>();
            return services;
        }
    }
}

namespace Autodesk.C4R.Versioning.Client.Logging
{
    public class VersioningLoggingHandler : Autodesk.C4R.Model.Client.Logging.ModelLoggingHandler
    {
        public VersioningLoggingHandler(ILogger logger) : base(logger)
        {
        }
    }
}
