/*
 * Reads a model's data resources at a given timeline version from the model data service for one
 * region. It returns them as a flat list of resource-info and metadata pairs, together with the
 * access token from the same response. Each call gets a client for the stored region from the
 * ModelDataClientProvider singleton and sends one ReadDataRequest. Any failure is logged and
 * rethrown; on success the token is built and every version's resources are copied into the list.
 */
using Autodesk.C4R.Model.Client;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.C4R.Model.Client.DataContracts.ModelData;
using Autodesk.Revit.CloudConfiguration.Abstractions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using DataStorageClient.ModelPermission.DataContracts;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RSCloudClient.ModelData
{
    public class ModelDataClient
    {
        private string _region;
        public ModelDataClient(string region)
        {
            // Fixed at construction and passed to GetClient on every call, so one instance always
            // talks to the same region.
            _region = region;
        }


        /// <summary>
        /// The list follows the enumeration order of the response's dictionary values, then each
        /// version's resource order. If there are no resources, the list is empty but the token is
        /// still returned.
        /// </summary>
        public async Task<Tuple<List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>>, ModelDataAccessToken>> BeginReadDataAtTimelineVersion(System.Guid projectGuid, System.Guid modelGuid, int targetVersion)
        {
            //prepare model data client
            ModelDataClientProvider modelDataClientProvider = ModelDataClientProvider.Instance;
            IModelDataClient dataClient = modelDataClientProvider.GetClient(_region);

            var logger = ModelDataClientProvider.Instance.Logger;


            // Next, call ModelData.ReadDataAtTimelineVersion API endpoint
            ReadDataResponse response = null;
            ModelDataAccessToken modelDataAccessToken = null;
            IDictionary<int, VersionedDataResources> resourcesByTimelineVersion = null;
            List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> resourcePairList = new List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>>();

            ReadDataRequest request = new()
            {
                TargetVersion = targetVersion,
                ModelGuid = modelGuid,
                ProjectGuid = projectGuid
            };

            try
            {
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // caller's synchronization context.
                response = await dataClient.ReadDataAtTimelineVersionAsync(request, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
                // Kept inside the try so that an exception thrown here is logged the same way as a
                // transport failure.
                response.EnsureSuccess();
            }
            catch (Exception ex)
            {
                logger.LogError($"{nameof(ModelDataClient)}:{nameof(BeginReadDataAtTimelineVersion)} error - {ex.Message}");
                // A bare throw rethrows the original exception with its stack trace, so the caller
                // sees the real failure after it is logged.
                throw;
            }

            // load access token from data request:
            modelDataAccessToken = new ModelDataAccessToken(
                       new GUIDValue(response.DataAccessToken.AccessGuid),
                       new EpisodeGuid(new GUIDValue(response.DataAccessToken.ModelCreationEpisode)));


            // continue to process individual data resources from response
            resourcesByTimelineVersion = response.DataResources;

            // The flat list loses the dictionary key, so each resource carries its list's
            // TimelineVersion instead. For example, versions with 3 and 1 resources yield 4 pairs,
            // tagged with their versions.
            resourcesByTimelineVersion.Values.ToList().ForEach(dataResourcesList =>
            {
                foreach (var dataResource in dataResourcesList.Resources)
                {
                    // The id comes from Type and Number, with Revision kept separately; Size is
                    // the only value put into the metadata.
                    resourcePairList.Add(new KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>(
                            new ModelDataResourceInfo(new ModelDataResourceId(dataResource.Type, dataResource.Number), dataResource.Revision)
                            {
                                ResourceFileName = dataResource.FileName,
                                TimelineVersion = dataResourcesList.TimelineVersion
                            },
                            new ModelDataResourceMetadata(dataResource.Size)));
                }
            });

            return Tuple.Create(resourcePairList, modelDataAccessToken);

        }

    }

}
