/*
 * Downloads model data resources to local files through signed URIs held in a SignedUriCache,
 * which is seeded with the whole resource list when the helper is built. Download asks the cache
 * for a URI, falls back to a single-URI request, and then has the storage provider for the model's
 * region write the file, waiting on the task through WaitHelper. Each successful download is timed
 * and reported to the cache, which uses those timings to size its next batch of URI requests. A
 * Forbidden response leads to one cache refresh and a second attempt. IO failures become a
 * disk-space error when the low word of the HResult matches.
 */
using Autodesk.RevitServer.Storage;
using Autodesk.Bcg.Http;
using Autodesk.Revit.CloudWorksharing.ModelOperations.Exceptions;
using DataStorageClient;
using DataStorageClient.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using RSCloudClient;
using RSCloudClient.SignedUriHelper;

namespace Autodesk.C4R.PAC.Core.ResourceDownload
{
    public class ResourceDownloadHelper
    {
        /// <summary>
        /// Shared by every download through this helper. Entries are removed as resources finish,
        /// and the cache looks them up with Single, so asking for a finished or unknown resource
        /// throws InvalidOperationException.
        /// </summary>
        private readonly SignedUriCache _signedDataUriCache;
        private Retry _mRetry;
        public ResourceDownloadHelper(List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> resourcesMap, ModelDataAccessToken accessToken)
        {
            _signedDataUriCache = new SignedUriCache(accessToken);
            // AddItems throws if called a second time, so the full resource list has to be passed
            // here in one call.
            _signedDataUriCache.AddItems(resourcesMap);
            // Retry policy for the single-resource URI request made when the cache has no URI.
            _mRetry = new Retry(new GeneralRetryAlgo(5u), true);
        }

        /// <summary>
        /// Downloads the given resource using a cached signed URI.
        /// </summary>
        /// <param name="resourceToDownload"></param>
        public void Download(ResourceToDownload resourceToDownload)
        {
            // Two attempts are enough because only a Forbidden response on the first attempt leads
            // to a retry. Every failure on the second attempt is rethrown, so the loop ends either
            // at the break or with an exception.
            var attempts = 2;
            for (int retry = 0; retry < attempts; retry++)
            {
                // The timing covers the URI lookup as well as the transfer. The cache turns these
                // times into an average rate: 50,000,000 bytes over 10,000 ms gives 5,000 bytes
                // per ms.
                var sw = new Stopwatch();
                sw.Start();
                try
                {
                    GetCachedSignedURIAndDownloadResource(resourceToDownload);
                    sw.Stop();
                    // Removes the resource's entry and adds its size and time to the totals that
                    // CalculateAverageAmountOfResources reads.
                    _signedDataUriCache.SetItemProcessed(resourceToDownload.ResourceInfo, sw.ElapsedMilliseconds);
                    break;
                }
                catch (AggregateException ex)
                {
                    // Task.Wait inside WaitHelper wraps task faults in AggregateException, so only
                    // that type is inspected here. Any other exception type passes straight out of
                    // Download.
                    if (ex.GetBaseException() is HttpRequestStatusException exception)
                    {
                        if (exception.StatusCode == HttpStatusCode.Forbidden && retry == 0)
                        {
                            // A first Forbidden response is treated as an expired signed URI.
                            // RefreshCache clears it and requests a new batch, and then the loop
                            // tries again.
                            _signedDataUriCache.RefreshCache(resourceToDownload);
                            continue;
                        }
                        if (exception.StatusCode == HttpStatusCode.Forbidden && retry > 0)
                        {
                            // A second Forbidden response after a fresh URI is reported as a
                            // missing bundle of the model.
                            throw new ServerModelCorruptedException(ExceptionConstants.BundleMissingException, ex.InnerException);
                        }
                    }

                    // A non-Forbidden HTTP error falls through to here and is rethrown unless its
                    // base cause is an IOException.
                    if (ex.GetBaseException() is IOException)
                    {
                        // ThrowLowDiskSpaceException always throws, so the loop is never
                        // re-entered after an IO failure.
                        ThrowLowDiskSpaceException(ex.GetBaseException());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Translate low disk space "unhandled" exception into Disk space managed error.
        /// </summary>
        /// <param name="ex">Exception instance. Must specify low disk size.</param>
        private void ThrowLowDiskSpaceException(Exception ex)
        {
            // HResult carries a Win32 error code in its low 16 bits. Masking with 0xffff extracts
            // it, so 0x80070070 yields 0x70, which is 112.
            int lowWord = ex.HResult & 0xffff;

            //'There is not enough space on the disk.'
            const int lowDiskSpace = 112;
            if (lowWord == lowDiskSpace)
            {
                throw new InsufficientResourcesException(ExceptionConstants.LowDiskSpaceException, ex);
            }

            // Any other IO failure is rethrown as the base exception itself, without the
            // AggregateException wrapper.
            throw ex;
        }

        internal void GetCachedSignedURIAndDownloadResource(ResourceToDownload resourceToDownload)
        {
            // GetItem already refreshes the batch when the entry has no URI. A null here therefore
            // means the batch reply held no URI for this resource.
            var dataUri = _signedDataUriCache.GetItem(resourceToDownload);

            // Falls back to asking for this one resource's URI, with the request retried by
            // _mRetry.
            if (dataUri == null)
            {
                // Making sure we have a signed URI
                dataUri = _mRetry.FuncWith3Params<Uri, ServiceModelSessionToken, ModelDataAccessToken, ModelDataResourceInfo>(ModelServiceClientImplementation.GetDataURI,
                            resourceToDownload.SessionToken, resourceToDownload.ModelDataAccessToken, resourceToDownload.ResourceInfo);
            }

            if (dataUri != null)
            {
                DownloadFileFromRSStorage(resourceToDownload.SessionToken, dataUri, resourceToDownload.LocalDataFile);
            }
            else
            {
                // This exception is thrown directly rather than from a task, so it is not an
                // AggregateException and Download does not catch it.
                throw new DataStorageClient.Exceptions.ServiceException("Cannot get signed URL for resource" + resourceToDownload.ResourceInfo.ToString());
            }
        }

        internal void DownloadFileFromRSStorage(ServiceModelSessionToken serviceModelSessionToken, Uri streamUrl, string strLocalDataFile)
        {
            RevitServerStorageConfiguration rStorageConfig = getRSStorageConfiguration(serviceModelSessionToken);

            // The provider is a process-wide singleton. It reuses its storage object while the
            // provider name stays the same and builds a new one when the region's provider name
            // differs.
            IDataStorage dataStorage = DataStorageProvider.Instance.GetStorageProvider(rStorageConfig);

            var request = new GetDataRequest() { Uri = streamUrl };
            if (rStorageConfig != null)
            {
                // Copies the bucket region and the "DataLocation" entry built by
                // getRSStorageConfiguration into the request metadata.
                foreach (var keyValue in rStorageConfig.Attributes)
                {
                    request.Metadata.Add(keyValue.Key, keyValue.Value);
                }
            }
            // A default CancellationToken can never be cancelled, so the download runs until it
            // completes or fails.
            var task = dataStorage.GetFileAsync(request, strLocalDataFile, new System.Threading.CancellationToken());
            if (task != null)
            {
                // On the main thread with slice waiting enabled, this waits in 15-second slices
                // and pumps window messages in between. A faulted task surfaces as the
                // AggregateException that Download inspects.
                RSCloudClient.Threading.WaitHelper.WaitTask(task);
            }
        }

        /// <summary>
        /// Returns the storage configuration for the region of the model.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <returns></returns>
        internal RevitServerStorageConfiguration getRSStorageConfiguration(ServiceModelSessionToken sessionToken)
        {
            Dictionary<string, string> awsConfigMap = new Dictionary<string, string>();
            // Each settings lookup blocks on .Result for the model's region. A failed lookup
            // throws AggregateException, which Download handles in the same way as download
            // failures.
            string location = Autodesk.Revit.CloudWorksharing.ModelOperations.RcmCodeRestructuringScaffold.CloudConfigurationProvider.GetCloudSettings().GetS3BucketRegionAsync(sessionToken.ModelLocation.Region).Result;
            awsConfigMap.Add(Autodesk.Revit.CloudWorksharing.ModelOperations.RcmCodeRestructuringScaffold.CloudConfigurationProvider.S3BucketRegionKey, location);

            string s3BucketName = Autodesk.Revit.CloudWorksharing.ModelOperations.RcmCodeRestructuringScaffold.CloudConfigurationProvider.GetCloudSettings().GetS3BucketNameAsync(sessionToken.ModelLocation.Region).Result;
            awsConfigMap.Add("DataLocation", s3BucketName);
            string providerName = Autodesk.Revit.CloudWorksharing.ModelOperations.RcmCodeRestructuringScaffold.CloudConfigurationProvider.GetCloudSettings().GetDataStorageProviderNameAsync(sessionToken.ModelLocation.Region).Result;

            // The provider name is kept apart from the map. DataStorageProvider uses it to choose
            // the storage implementation.
            var config = new RevitServerStorageConfiguration(awsConfigMap, providerName);

            return config;
        }
    }

}
