/*
 * Stamps each outgoing model permission request with headers before it is sent: the shared
 * User-Agent, correlation and request ids, and the login user id and id token from ManageSSO.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using Autodesk.Revit.DB.Collaborate;
using RSCloudClient.Http;
using DataStorageClient;

namespace RSCloudClient.ModelPermission.Pipeline
{
    public class RequestHeadersHandler : RestClientPipelineDelegatingHandler
    {
        // Authentication token used for authentication of end-user initiated requests to Permissions API.
        private const string IdTokenHeader = "x-ads-id-token";

        public override Task PreInvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            context.RequestContext.Request.Headers[HeaderNames.UserAgent] = Headers.UserAgent;
            // An existing correlation id is kept, and a new GUID is added only when none is
            // present.
            if (!context.RequestContext.Request.Headers.ContainsKey(HeaderNames.XAdsCorrelationId))
            {
                context.RequestContext.Request.Headers.Add(HeaderNames.XAdsCorrelationId, Guid.NewGuid().ToString());
            }
            // The request id is always overwritten with a new GUID.
            context.RequestContext.Request.Headers[HeaderNames.XAdsRequestId] = Guid.NewGuid().ToString();
            context.RequestContext.Request.Headers[HeaderNames.XAdsContextUser] = ManageSSO.getLoginUserId();
            context.RequestContext.Request.Headers[IdTokenHeader] = ManageSSO.getIdToken();
            return Task.CompletedTask;
        }
    }
}
