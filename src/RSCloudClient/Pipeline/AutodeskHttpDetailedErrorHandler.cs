/*
 * Pipeline step that runs the rest of the REST client pipeline and turns its outcomes into
 * exceptions. Timeouts and HttpRequestException become ServerCommunicationException. Once a
 * response has arrived, success codes and 304 Not Modified pass through, and any other status is
 * raised as HttpResponseException.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Http;
using Autodesk.Http.Pipeline;

namespace RSCloudClient.Pipeline
{
    public class AutodeskHttpDetailedErrorHandler : RestClientPipelineDelegatingHandler
    {
        /// <inheritdoc />
        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Only transport failures are wrapped here; any other exception from later
                // handlers propagates as thrown.
                await base.InvokeAsync(context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (TimeoutException exception)
            {
                throw new DataStorageClient.Exceptions.ServerCommunicationException("Timeout communicating with model permissions service", exception);
            }
            catch (HttpRequestException exception)
            {
                throw new DataStorageClient.Exceptions.ServerCommunicationException("HttpRequestException communicating with model permissions service", exception);
            }
            var response = context.ResponseContext.Response;

            // IsSuccessStatusCode covers only 200–299, so 304 has to be allowed separately to
            // avoid being raised as an error.
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpResponseException(response.StatusCode);
            }

        }
    }
}
