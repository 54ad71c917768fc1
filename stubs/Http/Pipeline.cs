// Stand-in for the REST client pipeline: handlers run in order (each one's PreInvoke, then its
// Invoke, which passes on to the inner handler, then its PostInvoke), and the innermost one signs
// the request, sends it with HttpClient to the host of the options and reads the JSON response,
// retrying as the client's options say.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Extensions;
using Newtonsoft.Json;

namespace Autodesk.Http.Pipeline
{
    public interface IRestClientHandler
    {
        Task SendAsync(IRestClientContext context, CancellationToken cancellationToken);
    }

    public class RestClientPipelineDelegatingHandler : IRestClientHandler
    {
        public IRestClientHandler InnerHandler { get; set; }

        public async Task SendAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            await PreInvokeAsync(context, cancellationToken).ConfigureAwait(false);
            await InvokeAsync(context, cancellationToken).ConfigureAwait(false);
            await PostInvokeAsync(context, cancellationToken).ConfigureAwait(false);
        }

        public virtual Task PreInvokeAsync(IRestClientContext context, CancellationToken cancellationToken) => Task.CompletedTask;

        public virtual Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken) => InnerHandler.SendAsync(context, cancellationToken);

        public virtual Task PostInvokeAsync(IRestClientContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public interface IRestClientPipeline
    {
        void AddHandlerFirst(RestClientPipelineDelegatingHandler handler);
    }

    public interface IRestRequestClientPipeline : IRestClientPipeline
    {
        PipelineRunOptions Options { get; }
    }

    public class PipelineRunOptions
    {
        public bool YieldPerHandler { get; set; } = true;
    }

    public class PipelineOptions
    {
        public List<Action<IRestClientPipeline, IServiceProvider>> PipelineModifiers { get; set; } = new List<Action<IRestClientPipeline, IServiceProvider>>();
    }

    public class RestClientPipeline : IRestRequestClientPipeline
    {
        private readonly List<RestClientPipelineDelegatingHandler> _handlers = new List<RestClientPipelineDelegatingHandler>();
        private readonly IRestClientHandler _entry;

        /// <summary>
        /// A pipeline for the options, with the options' modifiers applied.
        /// </summary>
        public RestClientPipeline(RestClientOptions options, IServiceProvider services, int retries, bool retryAfter)
        {
            foreach (Action<IRestClientPipeline, IServiceProvider> modifier in options.PipelineModifiers)
            {
                modifier(this, services);
            }
            IRestClientHandler next = new TransportHandler(options, retries, retryAfter);
            for (int i = _handlers.Count - 1; i >= 0; i--)
            {
                _handlers[i].InnerHandler = next;
                next = _handlers[i];
            }
            _entry = next;
        }

        public PipelineRunOptions Options { get; } = new PipelineRunOptions();

        public void AddHandlerFirst(RestClientPipelineDelegatingHandler handler)
        {
            _handlers.Insert(0, handler);
        }

        public async Task<TResponse> SendAsync<TResponse>(RestRequest request, HttpMethod method, string path, CancellationToken cancellationToken) where TResponse : RestResponse
        {
            var context = new RestClientContext(request, method, path, typeof(TResponse));
            await _entry.SendAsync(context, cancellationToken).ConfigureAwait(false);
            return (TResponse)context.ResponseContext.Response;
        }

        private class TransportHandler : IRestClientHandler
        {
            private static readonly HttpClient Client = new HttpClient();
            private readonly RestClientOptions _options;
            private readonly int _retries;
            private readonly bool _retryAfter;

            public TransportHandler(RestClientOptions options, int retries, bool retryAfter)
            {
                _options = options;
                _retries = retries;
                _retryAfter = retryAfter;
            }

            public async Task SendAsync(IRestClientContext context, CancellationToken cancellationToken)
            {
                for (int attempt = 0; ; attempt++)
                {
                    using (HttpRequestMessage message = await BuildMessage(context, cancellationToken).ConfigureAwait(false))
                    using (HttpResponseMessage response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false))
                    {
                        bool retriable = response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.ServiceUnavailable;
                        if (retriable && attempt < _retries)
                        {
                            TimeSpan delay = _retryAfter && response.Headers.RetryAfter?.Delta != null ? response.Headers.RetryAfter.Delta.Value : TimeSpan.FromMilliseconds(100 * (attempt + 1));
                            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                            continue;
                        }
                        context.ResponseContext.Response = await ReadResponse(context.ResponseContext.ResponseType, response).ConfigureAwait(false);
                        return;
                    }
                }
            }

            private async Task<HttpRequestMessage> BuildMessage(IRestClientContext context, CancellationToken cancellationToken)
            {
                RestRequestContext requestContext = context.RequestContext;
                Uri baseUri = _options.Host.ToUri();
                var message = new HttpRequestMessage(requestContext.Method, new Uri(baseUri, baseUri.AbsolutePath.TrimEnd('/') + "/" + requestContext.Path));
                requestContext.HttpRequest = message;
                foreach (KeyValuePair<string, string> header in requestContext.Request.Headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                if (requestContext.Method != HttpMethod.Get)
                {
                    message.Content = new StringContent(JsonConvert.SerializeObject(requestContext.Request), Encoding.UTF8, "application/json");
                }
                IRestRequestSigner signer = _options.Authorization?.CustomSigner;
                if (signer != null && _options.Authorization.SignerType != RequestSignerType.None)
                {
                    Maybe<AuthenticationHeaderValue> authorization = await signer.SignAsHeader(context, cancellationToken).ConfigureAwait(false);
                    if (authorization.HasValue)
                    {
                        message.Headers.Authorization = authorization.Value;
                    }
                }
                return message;
            }

            private static async Task<RestResponse> ReadResponse(Type responseType, HttpResponseMessage response)
            {
                string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                RestResponse result = null;
                if (!string.IsNullOrWhiteSpace(body))
                {
                    try
                    {
                        result = (RestResponse)JsonConvert.DeserializeObject(body, responseType);
                    }
                    catch (JsonException)
                    {
                    }
                }
                result = result ?? (RestResponse)Activator.CreateInstance(responseType);
                result.StatusCode = response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                {
                    result.Headers[header.Key] = string.Join(",", header.Value);
                }
                return result;
            }
        }
    }
}
