// Stand-in for the REST client library: the request context that travels through the pipeline,
// its request and response, the options, signing and the header names.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Extensions;
using Autodesk.Http.Pipeline;

namespace Autodesk.Http
{
    public interface IRestClientContext
    {
        RestRequestContext RequestContext { get; }
        RestResponseContext ResponseContext { get; }
    }

    public class RestClientContext : IRestClientContext
    {
        public RestClientContext(RestRequest request, HttpMethod method, string path, Type responseType)
        {
            RequestContext = new RestRequestContext(request, method, path);
            ResponseContext = new RestResponseContext(responseType);
        }

        public RestRequestContext RequestContext { get; private set; }
        public RestResponseContext ResponseContext { get; private set; }
    }

    public class RestRequestContext
    {
        public RestRequestContext(RestRequest request, HttpMethod method, string path)
        {
            Request = request;
            Method = method;
            Path = path;
        }

        public RestRequest Request { get; private set; }
        public HttpMethod Method { get; private set; }
        public string Path { get; private set; }

        /// <summary>
        /// The HTTP message being sent; set by the transport once it is built.
        /// </summary>
        public HttpRequestMessage HttpRequest { get; set; }
    }

    public class RestResponseContext
    {
        public RestResponseContext(Type responseType)
        {
            ResponseType = responseType;
        }

        public Type ResponseType { get; private set; }
        public RestResponse Response { get; set; }
    }

    /// <summary>
    /// Base of the requests: headers and properties that the pipeline handlers read and write.
    /// </summary>
    public class RestRequest
    {
        [Newtonsoft.Json.JsonIgnore]
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [Newtonsoft.Json.JsonIgnore]
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Base of the responses: the HTTP status and headers.
    /// </summary>
    public class RestResponse
    {
        [Newtonsoft.Json.JsonIgnore]
        public HttpStatusCode StatusCode { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsSuccessStatusCode => (int)StatusCode >= 200 && (int)StatusCode <= 299;

        [Newtonsoft.Json.JsonIgnore]
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public interface IRestRequestSigner
    {
        Task<Maybe<AuthenticationHeaderValue>> SignAsHeader(IRestClientContext context, CancellationToken cancellationToken);
        Task<Maybe<string>> SignAsPayload(IRestClientContext context, CancellationToken cancellationToken);
        Task<Maybe<T>> SignAsCustom<T>(IRestClientContext context, CancellationToken cancellationToken) where T : class;
        void InvalidateSigning(IRestClientContext context);
    }

    public enum RequestSignerType
    {
        Default,
        None
    }

    public class AuthorizationOptions
    {
        public RequestSignerType SignerType { get; set; }
        public IRestRequestSigner CustomSigner { get; set; }
    }

    public class RestClientOptions : PipelineOptions
    {
        public UriFragment Host { get; set; }
        public AuthorizationOptions Authorization { get; set; }
    }

    public class UriFragment
    {
        public string Scheme { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }

        public Uri ToUri() => new UriBuilder(Scheme, Host, Port, Path).Uri;
    }

    public static class HeaderNames
    {
        public const string UserAgent = "User-Agent";
        public const string XAdsCorrelationId = "x-ads-correlation-id";
        public const string XAdsRequestId = "x-ads-request-id";
        public const string XAdsContextUser = "x-ads-context-user";
    }

    public class HttpResponseException : Exception
    {
        public HttpResponseException(HttpStatusCode statusCode)
            : this(statusCode, "Response status code " + (int)statusCode + " " + statusCode)
        {
        }

        public HttpResponseException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}

namespace Autodesk.Http.CircuitBreaker
{
    /// <summary>
    /// Settings of a circuit breaker; a client given none runs without one.
    /// </summary>
    public class CircuitBreakerConfig
    {
    }
}
