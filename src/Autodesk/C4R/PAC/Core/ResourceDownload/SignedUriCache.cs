using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient;
using RSCloudClient.SignedUriHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.C4R.PAC.Core.ResourceDownload
{
    /// <summary>
    /// Holds the resources still to download and their signed URIs, and sizes each URI batch from
    /// the measured download speed.
    /// </summary>
    public class SignedUriCache
    {
        // How much resources should we request at the very beginning
        private const int InitialBatchSize = 100;

        /// <summary>
        /// Running totals over completed downloads: bytes and milliseconds.
        /// </summary>
        private ulong _totalSize;
        private long _totalTime;
        // How long should it take to download an average resource
        private TimeSpan _acceptableTimeToDownload = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Guards AddItems so the list of resources can be filled only once.
        /// </summary>
        private bool _written;
        // Use the lock, so the resources won't be got by multiple threads
        private object _lock = new object();
        private List<SignedUriCacheEntry> _cacheEntries;
        private ModelDataAccessToken _accessToken;
        private Retry _mRetry;

        public SignedUriCache(ModelDataAccessToken accessToken)
        {
            _cacheEntries = new List<SignedUriCacheEntry>();
            _accessToken = accessToken;
            _mRetry = new Retry(new GeneralRetryAlgo(5u), true);
        }

        public void AddItems(IList<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> modelData)
        {
            if (_written)
            {
                // Entries are removed as they finish, so a second fill would re-add finished
                // resources.
                throw new Exception("You may only write to the SignedUriCache once");
            }
            foreach (var item in modelData)
            {
                // URIs start empty and are filled in batches by RefreshCache.
                _cacheEntries.Add(new SignedUriCacheEntry(item.Key, item.Value.ResourceSize, null));
            }
            _written = true;
        }

        public Uri GetItem(ResourceToDownload resourceToDownload)
        {
            lock (_lock)
            {
                // Single throws if the resource is absent or listed twice, so each resource must
                // be listed exactly once and not yet processed.
                var dataUri = _cacheEntries.Single(i => i.ResourceInfo == resourceToDownload.ResourceInfo)?.Uri;

                // A missing URI triggers a batch fetch for the resources at the head of the list,
                // which may not include this one.
                if (dataUri == null)
                {
                    RefreshCache(resourceToDownload);
                    dataUri = _cacheEntries.Single(i => i.ResourceInfo == resourceToDownload.ResourceInfo)?.Uri;
                }

                return dataUri;
            }
        }

        public void SetItemProcessed(ModelDataResourceInfo resource, long elapsedMilliseconds)
        {

            lock (_lock)
            {
                // Removing finished entries keeps the head of the list on resources that still
                // need URIs.
                var entry = _cacheEntries.Single(i => i.ResourceInfo == resource);
                _totalSize += entry.ResourceSize;
                _totalTime += elapsedMilliseconds;
                _cacheEntries.Remove(entry);
            }
        }

        /// <summary>
        /// Requests signed URIs for the next batch of resources that are still to be downloaded.
        /// The batch size depends on the download speed measured so far.
        /// </summary>
        /// <param name="resourceToDownload"></param>
        public void RefreshCache(ResourceToDownload resourceToDownload)
        {
            lock (_lock)
            {
                // Runs under the lock so that two threads never request the same batch together.
                // The URI of the given resource is dropped first, so that an expired one is not used
                // again when the batch does not include that resource.
                _cacheEntries.Single(i => i.ResourceInfo == resourceToDownload.ResourceInfo).Uri = null;
                var resourcesAmount = CalculateAverageAmountOfResources();
                // Take the first resources from _cacheEntries
                var resourceBucket = _cacheEntries.Take(resourcesAmount).ToList();
                var dataUrisDict = _mRetry.FuncWith3Params<Dictionary<string, Uri>, ServiceModelSessionToken, ModelDataAccessToken, List<ModelDataResourceInfo>>(ModelServiceClientImplementation.GetDataURIsList,
                    resourceToDownload.SessionToken, _accessToken, resourceBucket.Select(x => x.ResourceInfo).ToList());
                DataStorageClientUtils.LogMessage($"REVIT-Client: {dataUrisDict.Count} elements got DataUrls. {DateTime.UtcNow}");
                resourceBucket.ForEach(resource =>
                {
                    // The key must match the format GetDataURIsList returns:
                    // "revision|resourceNumber|resourceType".
                    string key = resource.ResourceInfo.Revision.ToString() + "|"
                    + resource.ResourceInfo.ResourceId.ResourceNumber.ToString() + "|"
                    + resource.ResourceInfo.ResourceId.ResourceType.ToString();
                    // Resources missing from the response keep their old URI, which may be null.
                    if (dataUrisDict.TryGetValue(key, out Uri value))
                    {
                        resource.Uri = value;
                    }
                });
            }
        }

        /// <summary>
        /// Calculates how many of the first InitialBatchSize resources can be downloaded
        /// within acceptableTimeToDownload at the average download rate measured so far.
        /// </summary>
        /// <returns></returns>
        private int CalculateAverageAmountOfResources()
        {
            int amount = 0;
            ulong batchDataAmount = 0;

            // With no downloads measured yet, the batch falls back to the initial size.
            if (_totalSize == 0 || _totalTime == 0)
            {
                // We do not have any statistics yet, so we try to get URIs for first 100 resources
                return InitialBatchSize;
            }

            // Integer division in bytes per millisecond, e.g. 50,000,000 bytes in 10,000 ms gives
            // 5, so a 2-minute window accepts 600,000 bytes; speeds below 1 byte/ms round to 0.
            var averageDownloadRate = _totalSize / (ulong)_totalTime;
            var acceptableDataAmount = averageDownloadRate * _acceptableTimeToDownload.TotalMilliseconds;

            foreach (var resource in _cacheEntries.Take(InitialBatchSize))
            {
                // The resource that crosses the limit is still included, so the batch is never
                // empty while entries remain, unless the rate rounded to 0.
                if (acceptableDataAmount <= batchDataAmount)
                {
                    break;
                }
                batchDataAmount += resource.ResourceSize;
                amount++;
            }
            DataStorageClientUtils.LogMessage($"REVIT-Client: An average downloading speed is {averageDownloadRate} bytes per millisecond. {DateTime.UtcNow}");
            return amount;
        }
    }
}
