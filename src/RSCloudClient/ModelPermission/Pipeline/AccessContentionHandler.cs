/*
 * Retries a request through the model-access-contention algorithm when the request carries one in
 * its properties. Otherwise it passes the request straight to the inner handler. The retry path
 * runs synchronously: a Retry built from GeneralRetryAlgo(1u), wrapped by PatientOperationRetry,
 * blocks on the inner send.
 */
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using DataStorageClient;
using System;

namespace RSCloudClient.ModelPermission.Pipeline
{
    public class AccessContentionHandler : RestClientPipelineDelegatingHandler
    {
        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            if (context.RequestContext.Request.Properties.TryGetValue("ModelAccessContentionRetryAlgo", out object retry))
            {
                var modelAccessContentionRetryAlgo = retry as ModelAccessContentionRetryAlgo;
                var simpleRetry = new Retry(new GeneralRetryAlgo(1u), false);
                using (new PatientOperationRetry(simpleRetry, modelAccessContentionRetryAlgo))
                {
                    // GetAwaiter().GetResult() blocks the thread until the inner send finishes, so
                    // its exceptions surface inside ActWith2Params.
                    simpleRetry.ActWith2Params(
                        (clientCtx, ct) => InnerHandler.SendAsync(clientCtx, ct).GetAwaiter().GetResult(),
                        context,
                        cancellationToken
                    );
                }

                // Returns without awaiting, because the inner send has already finished inside the
                // retry.
                return;
            }
            await InnerHandler.SendAsync(context, cancellationToken).ConfigureAwait(false);
        }

        public override Task PostInvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public override Task PreInvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
