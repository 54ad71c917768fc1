/*
 * Clears the current SynchronizationContext while the rest of the pipeline runs and restores it
 * afterwards, even when an exception is thrown. Inner awaits therefore see no context to post
 * their continuations back to.
 */
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RSCloudClient.ModelPermission.Pipeline
{
    public class SynchronizationContextHandler : RestClientPipelineDelegatingHandler
    {
        public override async Task InvokeAsync(
            IRestClientContext context,
            CancellationToken cancellationToken)
        {
            var curSyncContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                await base.InvokeAsync(context, cancellationToken).ConfigureAwait(false);
            } finally
            {
                SynchronizationContext.SetSynchronizationContext(curSyncContext);
            }
        }
    }
}
