/*
 * Asks the model data service for the configured region to restore a model to an earlier version.
 * The region given at construction selects the client from ModelDataClientProvider. Failures are
 * logged through the model permissions provider's logger and then rethrown unchanged.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RSCloudClient.ModelVersion
{
    public class ModelVersionClient
    {
        private readonly string _region;
        public ModelVersionClient(string region) => _region = region;

        public ModelVersionClient(ILogger logger, string region)
        {
            _region = region;
        }

        public async Task RestoreModelToVersion(Guid projectGuid, Guid modelGuid, int version)
        {
            var modelDataClient = ModelData.ModelDataClientProvider.Instance.GetClient(_region);
            var logger = ModelPermission.ModelPermissionsClientProvider.Instance.Logger;

            var request = new Autodesk.C4R.Model.Client.DataContracts.RestoreModelRequest
            {
                ProjectGuid = projectGuid,
                ModelGuid = modelGuid,
                ToVersion = version
            };
            try
            {
                // ConfigureAwait(false) lets the continuation run without returning to the
                // caller's synchronization context.
                await modelDataClient.RestoreModelAsync(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch (System.Exception)
            {
                logger.LogError($"ModelVersionClient:RestoreModelToVersion error");
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }
    }
}
