/*
 * Runs model read, write, commit and permission calls against a remote model service for a client,
 * sending most instance calls through a shared Retry object and wrapping contended operations in a
 * PatientOperationRetry scope. Reads start with BeginReadData, which lists resources by model
 * version, records each resource's episode and may mark which resources a local PAC cache holds.
 * ReadData then uses those records to copy a file from that cache, or to download it from storage
 * through a signed URI or the service. Writes go through BeginWriteData, one upload per file
 * through storage credentials or the service, and then CommitWriteData or AbortWriteData. Static
 * state holds the local cache root, a lazily fetched storage configuration shared by all
 * instances, and a journal logger registered on first use of the type.
 */
#region Using declarations

using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Bcg.Diagnostics;

using Autodesk.Revit.RS.Common.Cache;
using Autodesk.Revit.RS.Common.ClientServer;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Bcg;
using DataStorageClient.Exceptions;
using RSCloudClient;
using Autodesk.Bcg.Http;
using RSCloudClient.Diagnostics;
using Autodesk.Revit.C4R;
using Microsoft.Practices.Unity;

using StorageProvider = Autodesk.RevitServer.Storage;
using Amazon;
using Amazon.SecurityToken;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecurityToken.Model;
using Autodesk.Revit.RS.Common.Client.Helper;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.DB.Collaborate;


#endregion

namespace DataStorageClient
{
    /// <summary>
    /// An instance carries state between calls: ReadData depends on the episode map and the PAC
    /// flags that an earlier BeginReadData on the same instance filled, so reads of a listing must
    /// go through the instance that listed it.
    /// </summary>
    public class ModelServiceClient
    {
        const string JournalLoggerName = "JournalLogger";
        /// <summary>
        /// Built in both constructors with the same settings; most instance-level service calls
        /// below go through it, including the calls made inside PatientOperationRetry scopes.
        /// </summary>
        Retry mRetry;
        /// <summary>
        /// Null when the parameterless constructor is used; otherwise passed to each
        /// ModelAccessContentionRetryAlgo this instance builds.
        /// </summary>
        DataStorageServices.CentralLockedCallBackWrapper mCentralLockedCallBackWrapper = null;
        // We use Retry class to hide all the read/write related errors to provide the synchronous behavior, so the
        // behavior is the same as running in a local environment.
        Dictionary<ModelDataResourceInfo, bool> mModelDataResInPACCacheMap = null;
        /// <summary>
        /// Root of the local cache, read once by the static constructor; ReadData and
        /// checkModelDataResourcesInPACCache add the project GUID under it to locate the PAC cache.
        /// </summary>
        static string sLocalCachePath;
        static object sLockObjectForInitRSStorageConfiguration = new object();
        /// <summary>
        /// Shared by every instance and by the static upload methods. It stays null until a fetch
        /// succeeds, so a failed fetch is tried again on the next request.
        /// </summary>
        static RevitServerStorageConfiguration sRSStorageConfiguration = null;
        /// <summary>
        /// Provider name used by DownloadFileFromRSStorage when it skips the storage configuration.
        /// </summary>
        static readonly string s3StorageProviderName = "S3";

        /// <summary>
        /// Runs once, before the type is first used, so the journal logger is registered and the
        /// cache root is known before any instance or static method runs. An exception here would
        /// surface as a TypeInitializationException on every later use of the type.
        /// </summary>
        static ModelServiceClient() 
        {
            ModelServiceClient.registerJournalLogger();
            sLocalCachePath = LocalCloudCache.getRootPath();
        }

        /// <summary>
        /// Lazily fetches the storage configuration with double-checked locking. Whichever caller's
        /// token arrives first supplies the project, model and user fields for the fetch, and later
        /// callers get that same object whatever token they pass. If the fetch throws, the
        /// exception reaches the caller and the field stays null.
        /// </summary>
        private static RevitServerStorageConfiguration getRSStorageConfiguration(ServiceModelSessionToken sessionToken)
        {
            // Fast path: after the first success, callers skip the lock entirely.
            if (null == sRSStorageConfiguration)
            {
                lock (sLockObjectForInitRSStorageConfiguration)
                {
                    // Checked again under the lock so that a thread that waited while another
                    // thread filled the field does not fetch a second time.
                    if (null == sRSStorageConfiguration)
                    {
                        // A separate token naming this operation is built from the caller's
                        // fields, so the caller's own token is not reused for this request.
                        ServiceModelSessionToken tokenForGetRevitServerStorageConfiguration =
                            DataStorageClientUtils.createServiceModelSessionToken("GetRevitServerStorageConfiguration", sessionToken.ProjectGUID, sessionToken.ModelIdentity,
                                                                sessionToken.ModelLocation, sessionToken.UserName, sessionToken.SSO_UserName, sessionToken.SSO_AccessToken, sessionToken.ClientMachineName);
                        // A new Retry is built here because this method is static and cannot reach
                        // the instance field mRetry.
                        sRSStorageConfiguration = new Retry(new GeneralRetryAlgo(5), true).FuncWith1Params<RevitServerStorageConfiguration, ServiceModelSessionToken>(ModelServiceClientImplementation.GetRevitServerStorageConfiguration, tokenForGetRevitServerStorageConfiguration);
                    }
                }
            }
            return sRSStorageConfiguration;
        }

        /// <summary>
        /// Maps each resource listed by BeginReadData to the latest episode GUID of the model
        /// version that listed it. It is never cleared, so it grows over this instance's lifetime,
        /// and ReadData looks entries up in it for version-2 PAC caches.
        /// </summary>
        Dictionary<ModelDataResourceInfo, EpisodeGuid> resourceInfoEpisodeGuidMap = new Dictionary<ModelDataResourceInfo, EpisodeGuid>();

        /// <summary>
        /// Builds an instance without a central-locked callback, so contention retries created here
        /// get a null wrapper.
        /// </summary>
        public ModelServiceClient()
        {
            this.mRetry = new Retry(new GeneralRetryAlgo(5), true);
            // ServicePointManager.Expect100Continue is process-wide, so this affects every later
            // ServicePoint-based HTTP request in the process: request bodies are sent without
            // first waiting for a 100-Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Same as the parameterless constructor, but keeps the callback wrapper for every
        /// contention retry this instance creates.
        /// </summary>
        public ModelServiceClient(DataStorageServices.CentralLockedCallBackWrapper centralLockedCallBackWrapper)
        {
            mCentralLockedCallBackWrapper = centralLockedCallBackWrapper;
            this.mRetry = new Retry(new GeneralRetryAlgo(5), true);
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Opens a read session. It reports begin-sync and touch activity, asks the service for the
        /// resources newer than localModelVersion, and returns them as one flat list. On the way it
        /// fills resourceInfoEpisodeGuidMap and, for an updating token, the PAC flags, both of
        /// which ReadData needs. The access token and the conflict flag come back through the out
        /// parameters.
        /// </summary>
        public List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> BeginReadData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion,
            out ModelDataAccessToken dataAccessToken, out bool bPossibleConflictsExist, ReadDataOption readDataOption)
        {
            // The activity context takes the project, model identity, client model GUID, latest
            // episode, major and minor version, and the read option as an int, in that order, to
            // fill the BEGIN_SYNC_CONTEXT format.
            PacClient.Instance.SendActivity(PacClient.BEGIN_SYNC_EVENT, string.Format(PacClient.BEGIN_SYNC_CONTEXT,
                serviceModelSessionToken.ProjectGUID, serviceModelSessionToken.ModelIdentity.IdentityGUID.GUID.ToString(), localModelVersion.HistoryCheckInfo.ClientModelGuid.GUID.ToString(),
                localModelVersion.HistoryCheckInfo.LatestEpisodeGuid.GUIDValue.GUID.ToString(), localModelVersion.Version.Major.ToString(), localModelVersion.Version.Minor.ToString(), (int)readDataOption));
            PacClient.Instance.SendActivity(PacClient.TOUCH_EVENT, string.Format(PacClient.TOUCH_CONTEXT,
             serviceModelSessionToken.ProjectGUID, serviceModelSessionToken.ModelIdentity.IdentityGUID.GUID.ToString()));

            // Function to help us to retry using the stream proxy.
            Func<bool, Tuple<ModelDataResourceMap, ModelDataAccessToken, bool>> callServiceWithExceptionRetry = (useStreamProxy) =>
            {
                // Temporaries are needed because C# forbids using the method's out parameters
                // inside a lambda; the tuple carries their values back out.
                ModelDataAccessToken dataAccessTokenTmp;
                bool bPossibleConflictsExistTmp;

                ModelDataResourceMap modelDataResMap;
                // The using block disposes the contention retry scope whether the service call
                // returns or throws, and the operation name "BeginReadData" is handed to the
                // contention algorithm.
                using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry,
                        new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "BeginReadData", mCentralLockedCallBackWrapper)))
                {
                    // The service call runs through mRetry; useStreamProxy is passed last and
                    // chooses between the buffered and the streamed transport for this attempt.
                    modelDataResMap = this.mRetry.RetSpecialmapSixDiffParamIIIOOII<ModelDataResourceMap, ServiceModelSessionToken, ModelVersion, ModelDataAccessToken, bool, ReadDataOption, bool>(
                        ModelServiceClientImplementation.BeginReadData,
                        serviceModelSessionToken,
                        localModelVersion,
                        ModelVersion.MaxModelVersion,
                        out dataAccessTokenTmp,
                        out bPossibleConflictsExistTmp,
                        readDataOption,
                        useStreamProxy);
                }

                // Packs the map and both out values so the caller of the lambda can unpack them
                // after either attempt.
                return new Tuple<ModelDataResourceMap, ModelDataAccessToken, bool>(modelDataResMap, dataAccessTokenTmp, bPossibleConflictsExistTmp);
            };

            Tuple<ModelDataResourceMap, ModelDataAccessToken, bool> readResult;

            try
            {
                // First attempt uses the buffered transport.
                readResult = callServiceWithExceptionRetry(false);
            }
            catch(ServerCommunicationException exception)
            {
                // Only a QuotaExceededException wrapped in a ServerCommunicationException triggers
                // the single streamed attempt. Any other communication failure, and any failure of
                // the streamed attempt itself, goes to the caller.
                if(exception.InnerException != null && exception.InnerException is QuotaExceededException)
                {
                    // Even with buffer mode we got QuotaExceededException, we reset nettcp binding to be streamed
                    // mode and try again one last time
                    readResult = callServiceWithExceptionRetry(true);
                }
                else
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
            }

            ModelDataResourceMap resourceMap = readResult.Item1;
            // Out parameters are assigned only after one attempt succeeds; if both attempts throw,
            // the caller never sees them.
            dataAccessToken = readResult.Item2; bPossibleConflictsExist = readResult.Item3;

            // Construct <ModelDataResourceInfo, EpisodeGuid> map.
            foreach (KeyValuePair<ModelVersion, ICollection<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>>> versionRes in resourceMap)
            {
                foreach (KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata> currentRes in versionRes.Value)
                {
                    // A resource seen again, also by an earlier BeginReadData call on this instance,
                    // keeps the episode of its latest listing.
                    resourceInfoEpisodeGuidMap[currentRes.Key] = versionRes.Key.HistoryCheckInfo.LatestEpisodeGuid;
                }
            }

            // PAC flags are refreshed only for a non-null token other than the no-update token.
            // When this check is skipped, mModelDataResInPACCacheMap keeps whatever an earlier
            // call left in it, or stays null.
            if (null != dataAccessToken && ModelDataAccessToken.ModelDataAccessNoUpdateToken.AccessGuid != dataAccessToken.AccessGuid)
            {
                checkModelDataResourcesInPACCache(resourceMap, serviceModelSessionToken.ProjectGUID, serviceModelSessionToken.ModelIdentity.IdentityGUID.GUID);
            }

            // Flattens the version-keyed map into one list of resource and metadata pairs; the
            // list is a new copy, so callers can change it without touching resourceMap.
            List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> resPairList = new List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>>(resourceMap.convertToModelDataResourceList());
            return resPairList;
        }

        /// <summary>
        /// Fetches one resource into strLocalDataFile. It first tries a copy from the PAC cache
        /// and, on a miss or a failed copy, downloads through a signed storage URI or through the
        /// service's ReadData. Analytics data is recorded for each outcome. Analytics failures are
        /// only logged, while a failed download is logged as an ERROR outcome and rethrown.
        /// </summary>
        public void ReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken,
            ModelDataResourceInfo resourceInfoToRead, string strLocalDataFile)
        {
            // GetDirectoryName returns an empty string or null for a bare file name or a root
            // path, and the directory step is then skipped; CreateDirectory does nothing when the
            // folder already exists.
            string strLocalDataDir = Path.GetDirectoryName(strLocalDataFile);
            if (!String.IsNullOrEmpty(strLocalDataDir))
            {
                Directory.CreateDirectory(strLocalDataDir);
            }

            bool bHintCacheMiss = true;            
            
            string projectCacheDir = Path.Combine(sLocalCachePath, serviceModelSessionToken.ProjectGUID);            
            string strPACCache = PACHelper.GetPACCacheDir(projectCacheDir, serviceModelSessionToken.ModelIdentity.IdentityGUID.GUID);
            // The layout version is read from the cache path itself; see pacCacheVersion.
            int pacVer = pacCacheVersion(strPACCache);
            if(pacVer >= 2)
            {
                // Version-2 caches keep one subfolder per episode. This needs a BeginReadData on
                // this instance to have listed resourceInfoToRead; otherwise the dictionary
                // indexer throws KeyNotFoundException before any download is tried.
                strPACCache = Path.Combine(strPACCache, resourceInfoEpisodeGuidMap[resourceInfoToRead].GUIDValue.GUID.ToString());            
            }            

            // Example: PAC dir D, latest episode g and resource file name f give D\g\f under
            // version 2, and D\f under version 1.
            String strPACDataFile = Path.Combine(strPACCache, resourceInfoToRead.ResourceFileName);
            // A version-2 cache is used whenever the file exists. A version-1 cache is used only
            // when BeginReadData flagged the resource as held in the cache; a null map or a
            // missing entry counts as a miss.
            bool bThroughPAC = ((pacVer >= 2 && File.Exists(strPACDataFile)) || 
                (pacVer == 1 && mModelDataResInPACCacheMap != null &&
                mModelDataResInPACCacheMap.ContainsKey(resourceInfoToRead) && mModelDataResInPACCacheMap[resourceInfoToRead]));

            // timer measures only the PAC copy; overalltimer measures the whole read and is the
            // duration reported on the download path and on failure.
            Stopwatch timer = new Stopwatch();
            // Time the whole read data process.
            Stopwatch overalltimer = new Stopwatch();

            timer.Start();
            overalltimer.Start();
			
            if (bThroughPAC)
            {
                // Cleared up front and set back only if the copy throws, which sends control on to
                // the download path below.
                bHintCacheMiss = false;

                try
                {
                    // Really copy from PAC cache: store the start time for Analytics
                    try
                    {
                        // Reads the size before copying so that BytesCopied can be recorded; if
                        // this throws, the inner catch only logs it and the copy is still
                        // attempted.
                        long fileSize = new FileInfo(strPACDataFile).Length;
                        // NOTE: this value will span over all read Analytics operations within each request...
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.BytesCopied, fileSize.ToString());
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.BytesRead, "0");
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage("Exception " + e.Message + "]");
                    }

                    // Copy pre-validated data file from PAC cache to local cache.
                    File.Copy(strPACDataFile, strLocalDataFile, true);
                    // Stopped right after the copy, so the hit duration leaves out logging and
                    // analytics time.
                    timer.Stop();
                    DataStorageClientUtils.LogMessage("Cache hit [" + strPACDataFile + "]");

                    // It's a successful cache hit outcome:
                    try
                    {
                        // Add duration for this reaData operation...
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Duration, timer.ElapsedMilliseconds.ToString());

                        // Mark this read request as a cache hit
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.CacheUsage, "PAC cache hit");
                        // NOTE: we still assume a successful outcome when we flush at the end of the reaData call stack
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Outcome, "ok");
                        Skyscraper.LogAnalyticsRequest(false);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage("Exception " + e.Message + "]");
                    }
                }
                catch (Exception)
                {
                    // Any failure of the copy, such as a locked or vanished cache file, is logged
                    // and treated as a cache miss rather than thrown.
                    DataStorageClientUtils.LogMessage("IO Error has occurred in accessing PAC file.  Retrying in regular Cache.");
                    bHintCacheMiss = true;
                }

                // Only a copy that did not throw reaches this block and returns early.
                if (!bHintCacheMiss)
                {
                    try
                    {
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Duration, timer.ElapsedMilliseconds.ToString());
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.CacheUsage, "PAC cache hit");
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Outcome, "ok");
                        Skyscraper.LogAnalyticsRequest(false);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage("Exception " + e.Message + "]");
                    }
                    return;
                }
            }
            
            // We couldn't get the data through the shared cache.
            try
            {
                // Reached on a PAC miss or after a failed copy from the PAC cache.
                if (bHintCacheMiss)
                {
                    DataStorageClientUtils.LogMessage("Cache miss ["+resourceInfoToRead.ResourceFileName+"]");
                    try
                    {
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.CacheUsage, "PAC cache miss");

                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage("Exception " + e.Message + "]");
                    }

                    // Send activity streaming event.
                    PacClient.Instance.SendActivity(PacClient.REQUEST_STREAM_EVENT, string.Format(PacClient.REQUEST_STREAM_CONTEXT,
                        serviceModelSessionToken.ProjectGUID, serviceModelSessionToken.ModelIdentity.IdentityGUID.GUID.ToString(), resourceInfoToRead.ResourceFileName));

                    // Chooses between a direct storage download through a signed URI and a
                    // download streamed by the service through mRetry.
                    if (DataStorageServices.RevitDBService.disableClientToAccessS3Directly() == false)
                    {
                        try
                        {
                            getSignedURIAndThenDownload(serviceModelSessionToken, dataAccessToken,
                            resourceInfoToRead, strLocalDataFile);
                        }
                        catch (ServiceException e)
                        {
                            // A 403 from storage gets exactly one more try;
                            // getSignedURIAndThenDownload asks the service for a fresh signed URI
                            // each time it runs. Any other ServiceException, or a second 403, is
                            // rethrown.
                            HttpRequestStatusException httpException = e.InnerException as HttpRequestStatusException;
                            if (null != httpException && httpException.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                getSignedURIAndThenDownload(serviceModelSessionToken, dataAccessToken,
                                    resourceInfoToRead, strLocalDataFile);
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    else
                    {
                        // Here the service writes the data to strLocalDataFile itself, with mRetry
                        // covering transient failures.
                        mRetry.ActWith4Params<ServiceModelSessionToken, ModelDataAccessToken, ModelDataResourceInfo, String>(
                        ModelServiceClientImplementation.ReadData, serviceModelSessionToken, dataAccessToken,
                        resourceInfoToRead, strLocalDataFile);
                    }

                    // The size is read from the file the download produced; if that file does not
                    // exist, FileInfo.Length throws and the outer catch records an ERROR outcome.
                    long fileSize = new FileInfo(strLocalDataFile).Length;
                    overalltimer.Stop();

                    try
                    {
                        // Log ElapsedTime on cache miss
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Duration, overalltimer.ElapsedMilliseconds.ToString());

                        // Log file size under bytes read attribute
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.BytesRead, fileSize.ToString());
                        // NOTE: we still assume a successful outcome when we flush at the end of the reaData call stack
                        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Outcome, "ok");
                        Skyscraper.LogAnalyticsRequest(false);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage("Exception " + e.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the failure, stops the overall timer if it is still running, records zero
                // bytes read with an ERROR outcome, and then rethrows the original exception with
                // its stack trace.
                DataStorageClientUtils.LogMessage("Exception " + e.Message + "]");
                try
                {
                    // Something failed? Log duration at least
                    if (overalltimer.IsRunning) overalltimer.Stop();

                    Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Duration, overalltimer.ElapsedMilliseconds.ToString());
                    Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.BytesRead, 0.ToString());
                    Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Outcome, "ERROR");
                    Skyscraper.LogAnalyticsRequest(false);
                }
                catch (Exception ex)
                {
                    DataStorageClientUtils.LogMessage("Exception " + ex.Message + "]");
                }
                throw;
            }
        }

        /// <summary>
        /// Downloads straight from an already signed URI into strLocalDataFile, with no PAC lookup,
        /// no service call and no analytics.
        /// </summary>
        public void ReadData(ServiceModelSessionToken serviceModelSessionToken, string resourceFileName, Guid latestEpisodeGuid, Uri signedUri, string strLocalDataFile)
        {
            DownloadFileFromRSStorage(serviceModelSessionToken, signedUri, strLocalDataFile);
        }

        /// <summary>
        /// Closes the read session that BeginReadData opened, through mRetry.
        /// </summary>
        public void EndReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, Guid clientModelId)
        {
            this.mRetry.ActWith3Params<ServiceModelSessionToken, ModelDataAccessToken, Guid>(ModelServiceClientImplementation.EndReadData,
            serviceModelSessionToken, dataAccessToken, clientModelId);
        }

        /// <summary>
        /// Opens a write session under contention retry named "BeginWriteData". The returned token
        /// is the one later upload, commit and abort calls take.
        /// </summary>
        public ModelDataAccessToken BeginWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localBaseInfo, VersionNumber targetVersion)
        {
            ModelDataAccessToken retToken = null;
            using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry,
                new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "BeginWriteData", null, mCentralLockedCallBackWrapper)))
            {
                retToken = this.mRetry.FuncWith3Params<ModelDataAccessToken, ServiceModelSessionToken, ModelVersion, VersionNumber>(
                    ModelServiceClientImplementation.BeginWriteData, serviceModelSessionToken, localBaseInfo, targetVersion);
            }

            return retToken;
        }

        /// <summary>
        /// Asks the service, through mRetry, for the temporary storage credentials that
        /// GetWriteDataTask and GetOneWriteDataTask upload with.
        /// </summary>
        public DataWritingCredentials GetWriteDataCredentials(ServiceModelSessionToken smsToken)
        {
            return this.mRetry.FuncWith1Params<DataWritingCredentials, ServiceModelSessionToken>(ModelServiceClientImplementation.GetWriteDataCredentials, smsToken);
        }

        /// <summary>
        /// Asks the service, through mRetry, whether another commit has occurred for the session
        /// described by the access token.
        /// </summary>
        public bool CheckForPreemptiveCommit(ServiceModelSessionToken smsToken, ModelDataAccessToken mdaToken)
        {
            DataStorageClientUtils.LogMessage("Checking for Pre-emptive commit from another user");

            return this.mRetry.FuncWith2Params<bool, ServiceModelSessionToken, ModelDataAccessToken>(ModelServiceClientImplementation.CheckForPreemptiveCommit, smsToken, mdaToken);
        }

        /// <summary>
        /// Start the asynchronous write data tasks.
        /// </summary>
        /// <param name="smsToken">ServiceModelSessionToken.</param>
        /// <param name="credentials">Credentials required for upload resource to Storage Service.</param>
        /// <param name="writeDataRecord">Write Data Record.</param>
        /// <param name="cts">The Cancellation Token Source. It could be null, if it's null, we don't support the cancel of the uploading operation.</param>
        /// <returns>New Task.</returns>
        public async Task GetWriteDataTask(ServiceModelSessionToken smsToken, DataWritingCredentials credentials, WriteDataRecord writeDataRecord, CancellationTokenSource cts)
        {
            // Credentials are required on this overload because it always uploads and never
            // deletes.
            if (credentials == null)
            {
                throw new ServiceException("credentials is unexpectedly null for non-delete action");
            }

            DataStorageClientUtils.LogMessage(string.Format("Start uploading local file {0}", writeDataRecord.LocalFileName));
            // ConfigureAwait(false) lets the upload continue on a thread-pool thread instead of
            // returning to the caller's synchronization context.
            await GetOneWriteDataTask(smsToken, credentials, writeDataRecord, cts).ConfigureAwait(false);
        }

        /// <summary>
        /// Commits the write session and sends the full resource list, so the service publishes
        /// each resource with the metadata given here. The other overload sends no list.
        /// </summary>
        public ModelIdentity CommitWriteData(ServiceModelSessionToken smsToken, ModelDataAccessToken mdaToken, ModelVersion localNewModelVersion, String comment, IList<ModelDataResource> resources)
        {
            ModelIdentity identity;
            using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry, new ModelAccessContentionRetryAlgo(smsToken, "CommitWriteData", null, mCentralLockedCallBackWrapper)))
            {
                // for new file uploaed, metaData (i.e. fildName) may be changed, commitData api will publish all resources 
                // with revised metaData.  addToCheckedResource is not reliable as ModelUpgradeData will attach resources not 
                // from the data store.
                identity = this.mRetry.FuncWith5Params<ModelIdentity, ServiceModelSessionToken, ModelDataAccessToken, ModelVersion, string, IList<ModelDataResource>>(ModelServiceClientImplementation.CommitWriteData, smsToken, mdaToken, localNewModelVersion, comment, resources);
            }

            return identity;
        }

        /// <summary>
        /// Start the asynchronous write data tasks.
        /// </summary>
        /// <param name="serviceModelSessionToken">ServiceModelSessionToken.</param>
        /// <param name="dataAccessToken">Data access token.</param>
        /// <param name="ResourceIdToWrite">ModelDataResourceId.</param>
        /// <param name="modelDataResourceWriteAction">ModelDataResourceWriteAction.</param>
        /// <param name="strLocalDataFile">Full file path of the local file.</param>
        /// <param name="modelDataResourceFileName">Resource File Name</param>
        /// <param name="cts">The Cancellation Token Source. It could be null, if it's null, we don't support the cancel of the uploading operation.</param>
        /// <returns>New Task.</returns>
        public async Task GetWriteDataTask(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceId ResourceIdToWrite,
            ModelDataResourceWriteAction modelDataResourceWriteAction, String strLocalDataFile, String modelDataResourceFileName, CancellationTokenSource cts)
        {
            // Used only when direct storage access is disabled; then the whole upload runs through
            // the service with mRetry.
            Action actionWithRetry = () =>
            {
                // Upload data. The retry would hide temporary failures like temporary network disconnection
                this.mRetry.ActWith6Params<ServiceModelSessionToken, ModelDataAccessToken, ModelDataResourceId,
                    ModelDataResourceWriteAction, String, String>(ModelServiceClientImplementation.WriteData, serviceModelSessionToken, dataAccessToken,
                    ResourceIdToWrite, modelDataResourceWriteAction, strLocalDataFile, modelDataResourceFileName);
            };

            // With direct storage access, the service first returns credentials for this resource
            // and the client uploads the file itself.
            if (!DataStorageServices.RevitDBService.disableClientToAccessS3Directly())
            {
                long lenOfFile = 0;
                // For DELETE the local file is never opened, so it need not exist, and a length of
                // 0 is sent.
                if (modelDataResourceWriteAction != ModelDataResourceWriteAction.DELETE)
                {
                    lenOfFile = new FileInfo(strLocalDataFile).Length;
                }

                // Get credentials
                DataWritingCredentials credentials = this.mRetry.FuncWith6Params<DataWritingCredentials, ServiceModelSessionToken,
                    ModelDataAccessToken, ModelDataResourceId, ModelDataResourceWriteAction, String, long>(ModelServiceClientImplementation.WriteData, serviceModelSessionToken,
                    dataAccessToken, ResourceIdToWrite, modelDataResourceWriteAction, modelDataResourceFileName, lenOfFile);
                // For DELETE, the credential request above is the only step on this path and
                // nothing is uploaded.
                if (modelDataResourceWriteAction != ModelDataResourceWriteAction.DELETE)
                {
                    // A non-delete action cannot continue without credentials, so a null value
                    // stops here with a ServiceException.
                    if (credentials == null)
                    {
                        throw new ServiceException("credentials is unexpectedly null for non-delete action");
                    }

                    DataStorageClientUtils.LogMessage(string.Format("Start uploading resource {0}, size of which is {1}", ResourceIdToWrite.ToString(), lenOfFile));
                    // The storage key is credentials.Path exactly as the service returned it.
                    await GetUploadFileToRSStorageTask(serviceModelSessionToken, credentials, strLocalDataFile, cts).ConfigureAwait(false);
                }
            }
            else
            {
                // Runs the blocking, retrying service upload on a thread-pool thread. Its
                // exceptions surface when the returned task is awaited, and cts is not consulted
                // on this path.
                await Task.Factory.StartNew(() =>
                {
                    actionWithRetry();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Ends the write session without committing, through mRetry.
        /// </summary>
        public void AbortWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken)
        {
            this.mRetry.ActWith2Params<ServiceModelSessionToken, ModelDataAccessToken>(ModelServiceClientImplementation.AbortWriteData, serviceModelSessionToken, dataAccessToken);
        }

        /// <summary>
        /// Commits without a resource list under contention retry named "CommitWriteData", and
        /// returns the model identity the service reports.
        /// </summary>
        public ModelIdentity CommitWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelVersion localNewModelVersion, String strComment)
        {
            ModelIdentity identity;
            using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry,
                    new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "CommitWriteData", null, mCentralLockedCallBackWrapper)))
            {
                identity =
                    this.mRetry.FuncWith4Params<ModelIdentity, ServiceModelSessionToken,
                    ModelDataAccessToken, ModelVersion, String>(ModelServiceClientImplementation.CommitWriteData, serviceModelSessionToken,
                    dataAccessToken, localNewModelVersion, strComment);
            }

            return identity;
        }

        #region method to upload an individual file to RevitServer's Storage
        /// <summary>
        /// Start the asynchronous write data tasks.
        /// </summary>
        /// <param name="smsToken">ServiceModelSessionToken.</param>
        /// <param name="credentials">Credentials required for upload resource to Storage Service.</param>
        /// <param name="writeDataRecord">Write Data Record.</param>
        /// <param name="cts">The Cancellation Token Source. It could be null, if it's null, we don't support the cancel of the uploading operation.</param>
        /// <returns>New Task.</returns>
        public static async Task GetOneWriteDataTask(ServiceModelSessionToken smsToken, DataWritingCredentials credentials, WriteDataRecord writeDataRecord, CancellationTokenSource cts = null)
        {
            // Fetched lazily and shared; the first caller's token decides the fetch, as described
            // at getRSStorageConfiguration.
            RevitServerStorageConfiguration revitServerStorageConfig = ModelServiceClient.getRSStorageConfiguration(smsToken); 

            // The provider is chosen by the name in the configuration, and a new provider is
            // created for each upload.
            StorageProvider.IDataStorage dataStorage = StorageProvider.ProviderFactory.CreateProvider(revitServerStorageConfig.ProviderName);
            string localFile = writeDataRecord.LocalFileName;

            // NOTE: these two fields are not used by Revit Server Application!!!
            Guid projectGuid = new Guid(smsToken.ProjectGUID);
            Guid identityGuid = smsToken.ModelIdentity.IdentityGUID.GUID;

            // A new GUID is made on each call, so uploading the same record twice gives two
            // different keys, and the record's resource object is set to the same GUID string
            // before the upload starts.
            Guid guid = System.Guid.NewGuid();
            // intentionally change the resource id to be the GUID, because g_fs on BCB requires the resource filename be the same as the id
            // This should be a harmless change because the Key sent to S3 (the real unique ID used by Revit Server is in PutDataRequest.Key
            // field, which is build based on this path string after this change.
            writeDataRecord.Resource.ResourceObject = guid.ToString();

            // format the "key" for s3://bucket/key
            String temporaryResourceKey = string.Format(credentials.Path, guid.ToString());

            // credentials.Path is a composite format string whose {0} receives the GUID; for
            // example a path ending in "/{0}" becomes that prefix followed by the GUID text. A
            // path with no placeholder is used unchanged.
            StorageProvider.PutDataRequest putRequest = new StorageProvider.PutDataRequest
            {
                Key = temporaryResourceKey,
                ContentType = "application/x-www-form-urlencoded"
            };

            // populate the metadata
            foreach (KeyValuePair<string, string> pair in revitServerStorageConfig.Attributes)
            {
                // Every configuration attribute is copied into the request metadata before the
                // credentials entry is added.
                putRequest.Metadata.Add(pair.Key, pair.Value);
            }

            // add my temporary key to the list
            Amazon.SecurityToken.Model.Credentials tempCredentials = new Amazon.SecurityToken.Model.Credentials();
            // The service's credential fields are copied into the SDK's STS credential type so
            // that they can travel in the request metadata.
            tempCredentials.AccessKeyId = credentials.AccessKey;
            tempCredentials.Expiration = credentials.Expiration;
            tempCredentials.SecretAccessKey = credentials.SecretAccessKey;
            tempCredentials.SessionToken = credentials.SessionToken;

            // Unlike the string attributes above, this metadata value is a credentials object.
            putRequest.Metadata.Add("TemporaryCredentials", tempCredentials);

            // make the call to the server
            if (cts != null)
            {
                // put the data file into RS using the supplied credentials and bucket
                await dataStorage.PutFileAsync(putRequest, localFile, cts.Token).ConfigureAwait(false);
            }
            else
            {
                // put the data file into RS using the supplied credentials and bucket
                await dataStorage.PutFileAsync(putRequest, localFile, CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Start the write data task asynchronously.
        /// </summary>
        /// <param name="serviceModelSessionToken">ServiceModelSessionToken.</param>
        /// <param name="credentials">Credentials required for upload resource to Storage Service.</param>
        /// <param name="strLocalDataFile">Full file path of the local file.</param>
        /// <param name="cts">The Cancellation Token Source. It could be null, if it's null, we don't support the cancel of the uploading operation.</param>
        /// <returns>New Task.</returns>
        public static async Task GetUploadFileToRSStorageTask(ServiceModelSessionToken serviceModelSessionToken, DataWritingCredentials credentials,
            String strLocalDataFile, CancellationTokenSource cts = null)
        {         
            // Same flow as GetOneWriteDataTask, but the key is credentials.Path used as is, no
            // GUID is made, no record is changed and the content type is binary.
            RevitServerStorageConfiguration revitServerStorageConfig = ModelServiceClient.getRSStorageConfiguration(serviceModelSessionToken);
            StorageProvider.IDataStorage dataStorage = StorageProvider.ProviderFactory.CreateProvider(revitServerStorageConfig.ProviderName);

            // create the put request
            StorageProvider.PutDataRequest putRequest = new StorageProvider.PutDataRequest()
            {
                Key = credentials.Path,
                ContentType = "application/octet-stream"
            };

            // populate the metadata
            foreach (KeyValuePair<string, string> pair in revitServerStorageConfig.Attributes)
            {
                // Configuration attributes are copied first, then the temporary credentials entry
                // is added.
                putRequest.Metadata.Add(pair.Key, pair.Value);
            }

            // add my temporary key to the list
            putRequest.Metadata.Add("TemporaryCredentials", new Amazon.SecurityToken.Model.Credentials
            {
                AccessKeyId = credentials.AccessKey,
                Expiration = credentials.Expiration,
                SecretAccessKey = credentials.SecretAccessKey,
                SessionToken = credentials.SessionToken
            });

            // make the call to the server
            if (cts != null)
            {
                // put the data file into RS using the supplied credentials and bucket
                await dataStorage.PutFileAsync(putRequest, strLocalDataFile, cts.Token).ConfigureAwait(false);
            }
            else
            {
                // put the data file into RS using the supplied credentials and bucket
                await dataStorage.PutFileAsync(putRequest, strLocalDataFile, CancellationToken.None).ConfigureAwait(false);
            }
        }
        #endregion

        #region method to handle aggregate exception
        /// <summary>
        /// Handle aggregate exception.
        /// </summary>
        /// <param name="ex">aggregate exception.</param>
        public static void HandleAggregateException(AggregateException ex)
        {
            // A null argument returns quietly. Any other argument always ends in a throw, so
            // callers treat this as a rethrow that changes the exception type.
            if(ex == null)
            {
                return;
            }

            // Follows InnerException only. For an AggregateException that is its first inner
            // exception, so failures held in its other inner exceptions are not visited.
            Exception currentEx = ex;
            Exception innerException = ex.InnerException;

            String exceptionDetails = String.Empty;

            // Loop through the inner exceptions until the last one
            while (innerException != null)
            {
                // The loop ends with currentEx on the innermost exception. Example: Aggregate,
                // then ServiceException, then AmazonS3Exception, then WebException yields one S3
                // detail line and currentEx is the WebException.
                currentEx = innerException;
                innerException = currentEx.InnerException;

                if (currentEx is AmazonS3Exception)
                {
                    AmazonS3Exception amazonS3Exception = currentEx as AmazonS3Exception;
                    // The status code and error type enums are written as ints so that the detail
                    // line carries numeric codes.
                    int statusCode = (int)amazonS3Exception.StatusCode;
                    int errorType = (int)amazonS3Exception.ErrorType;
                    exceptionDetails += String.Format("AmazonS3Exception:  ErrorCode={0}; ErrorType={1}; StatusCode={2}; ErrorMessage={3}\n"
                        , amazonS3Exception.ErrorCode, errorType, statusCode, amazonS3Exception.Message);
                }
            }

            // Only the innermost exception is logged.
            DataStorageClientUtils.LogMessage(currentEx);

            // With no S3 exception in the chain the result is a ServiceException; otherwise it is
            // CollaborationNotAvailableExternalResourceException, with the S3 detail lines placed
            // before the innermost exception's text.
            if (exceptionDetails == String.Empty)
            {
                throw new ServiceException(currentEx.ToString(), currentEx);
            }
            else
            {
                throw new CollaborationNotAvailableExternalResourceException(exceptionDetails + currentEx.ToString(), currentEx);
            }
        }
        #endregion

        /// <summary>
        /// Sends a timing entry to the service without retry, and never lets a failure reach the
        /// caller.
        /// </summary>
        public void TimingLog(ServiceModelSessionToken serviceModelSessionToken, double time, String logString)
        {
            try
            {
                ModelServiceClientImplementation.TimingLog(serviceModelSessionToken, time, logString);
            }
            catch(System.Exception exception)
            {
                // Ignore time logging related exceptions.

                DataStorageClientUtils.LogMessage("Ignore the following Exception only if preceding operation did not succeed.");
                // The exception is logged and then dropped.
                DataStorageClientUtils.LogMessage(exception);
            }
        }

        /// <summary>
        /// Relinquishes permissions against the given base transaction under contention retry named
        /// "RelinquishPermissions", with the service call made through mRetry.
        /// </summary>
        public PermissionsRelinquishUpdateData RelinquishPermissions(ServiceModelSessionToken serviceModelSessionToken,
                    ModelVersion localModelVersion, PermissionsTransactionId basePermTransactionId, RelinquishPermissionsOperationData relinquishPermissionsData)
        {
            PermissionsRelinquishUpdateData retData = null;
            using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry,
                    new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "RelinquishPermissions", mCentralLockedCallBackWrapper)))
            {
                retData =
                    this.mRetry.FuncWith4Params<PermissionsRelinquishUpdateData, ServiceModelSessionToken,
                    ModelVersion, PermissionsTransactionId, RelinquishPermissionsOperationData>(ModelServiceClientImplementation.RelinquishPermissions,
                    serviceModelSessionToken, localModelVersion, basePermTransactionId, relinquishPermissionsData);
            }

            return retData;
        }

        /// <summary>
        /// Checks out and relinquishes worksets in one service call, with the same contention and
        /// retry wrapping as RelinquishPermissions.
        /// </summary>
        public PermissionsWorksetsUpdateData CheckoutAndRelinquishWorksets(ServiceModelSessionToken serviceModelSessionToken,
                    ModelVersion localModelVersion, PermissionsTransactionId basePermTransactionId, CheckoutAndRelinquishWorksetsData worksetsData)
        {
            PermissionsWorksetsUpdateData retData = null;
            using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry,
                new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "CheckoutAndRelinquishWorksets", mCentralLockedCallBackWrapper)))
            {
                retData =
                    this.mRetry.FuncWith4Params<PermissionsWorksetsUpdateData, ServiceModelSessionToken,
                        ModelVersion, PermissionsTransactionId, CheckoutAndRelinquishWorksetsData>(ModelServiceClientImplementation.CheckoutAndRelinquishWorksets,
                            serviceModelSessionToken, localModelVersion, basePermTransactionId, worksetsData);
            }

            return retData;
        }

        /// <summary>
        /// Grants, denies or retracts editing requests in one service call, with the same
        /// contention and retry wrapping.
        /// </summary>
        public PermissionsRequestsUpdateData GrantDenyRetractEditingRequests(ServiceModelSessionToken serviceModelSessionToken,
                    ModelVersion localModelVersion, PermissionsTransactionId basePermTransactionId, EditingRequestsData requestsData)
        {
            PermissionsRequestsUpdateData retData = null;
            using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry,
                    new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "GrantDenyRetractEditingRequests", mCentralLockedCallBackWrapper)))
            {
                retData =
                    this.mRetry.FuncWith4Params<PermissionsRequestsUpdateData, ServiceModelSessionToken,
                        ModelVersion, PermissionsTransactionId, EditingRequestsData>(ModelServiceClientImplementation.GrantDenyRetractEditingRequests,
                            serviceModelSessionToken, localModelVersion, basePermTransactionId, requestsData);
            }

            return retData;
        }

        /// <summary>
        /// Reads permission updates since localTransId. It starts in streamed mode when the local
        /// ids are invalid, and otherwise switches to streamed mode for one more try on a quota
        /// failure. With noWaitOnContention set, no contention retry scope is created, and the flag
        /// is also passed on to the service.
        /// </summary>
        public DataStorageClient.Result.ReadAllPermissionsUpdatesResult readAllPermissionsUpdates(ServiceModelSessionToken sessionToken,
            PermissionsTransactionId localTransId, ModelVersion localModelVersion, bool useCacheProxy = true, bool noWaitOnContention = false)
        {
            bool useStreamProxy = false;
            // An invalid permissions identity or transaction id starts streamed from the first
            // attempt, and the quota fallback below is then skipped.
            if (localTransId.PermssionsIdentity.IdentityGUID == GUIDValue.Invalid ||
                localTransId.TransactionId == TransactionId.Invalid)
            {
                useStreamProxy = true;
            }           

            // Function to help us to retry using the stream proxy.
            Func<DataStorageClient.Result.ReadAllPermissionsUpdatesResult> callServiceWithExceptionRetry = () =>
            {
                DataStorageClient.Result.ReadAllPermissionsUpdatesResult result;
                // A using statement on a null resource is legal in C# and disposes nothing, so no
                // contention waiting is wrapped around the call when noWaitOnContention is set.
                using (noWaitOnContention ? null :new PatientOperationRetry(this.mRetry,
                        new ModelAccessContentionRetryAlgo(sessionToken, "readAllPermissionsUpdates", mCentralLockedCallBackWrapper)))
                {
                    result = this.mRetry.FuncWith6Params<DataStorageClient.Result.ReadAllPermissionsUpdatesResult, ServiceModelSessionToken,
                    PermissionsTransactionId, ModelVersion, bool, bool, bool>(ModelServiceClientImplementation.readAllPermissionsUpdates, sessionToken,
                    localTransId, localModelVersion, useStreamProxy, useCacheProxy, noWaitOnContention);
                }

                return result;
            };

            try
            {
                return callServiceWithExceptionRetry();   
            }
            catch (ServerCommunicationException exception)
            {
                // Retries only when the first attempt was buffered; a quota failure in streamed
                // mode propagates.
                if(useStreamProxy == false && exception.InnerException != null && exception.InnerException is QuotaExceededException)
                {
                    // Even with buffer mode we got QuotaExceededException, we reset nettcp binding to be streamed
                    // mode and try again one last time
                    useStreamProxy = true;
                    // The lambda captures useStreamProxy as a variable, so setting it to true
                    // before this call makes the second attempt streamed.
                    return callServiceWithExceptionRetry();
                }
                else
                {
                    throw;
                }                
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks out elements, optionally as a pre-checkout or with a request placed, under
        /// contention retry named "checkoutElements". The update data comes back through the out
        /// parameter from the same retried call as the boolean result.
        /// </summary>
        public bool checkoutElements(ServiceModelSessionToken serviceModelSessionToken, PermissionsTransactionId basePermTransactionId,
            List<KingElementSnapshot> toCheckoutElements, bool bPreCheckout, bool bPlaceRequest,
            ModelVersion localModelVersion, out PermissionsElementCheckoutUpdateData permissionsUpdateData)
        {
            bool bResult = false;
            using (PatientOperationRetry sOperationRetry = new PatientOperationRetry(this.mRetry,
                     new ModelAccessContentionRetryAlgo(serviceModelSessionToken, "checkoutElements", mCentralLockedCallBackWrapper)))
            {
                bResult =
                    this.mRetry.RetBoolSixDiffParamIIIIIIO<ServiceModelSessionToken,
                        PermissionsTransactionId, List<KingElementSnapshot>, bool, ModelVersion, PermissionsElementCheckoutUpdateData>(
                            ModelServiceClientImplementation.checkoutElements,
                                serviceModelSessionToken, basePermTransactionId, toCheckoutElements, bPreCheckout, bPlaceRequest, localModelVersion, out permissionsUpdateData);
            }

            return bResult;
        }

        /// <summary>
        /// Reports touch activity for the model, then asks the service through mRetry whether
        /// localModelVersion is current.
        /// </summary>
        public bool IsUpToDate(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion)
        {
            // TOUCH event
            PacClient.Instance.SendActivity(PacClient.TOUCH_EVENT, string.Format(PacClient.TOUCH_CONTEXT,
                serviceModelSessionToken.ProjectGUID, serviceModelSessionToken.ModelIdentity.IdentityGUID.GUID.ToString()));

            return this.mRetry.FuncWith2Params<bool, ServiceModelSessionToken, ModelVersion>(ModelServiceClientImplementation.IsUpToDate,
                serviceModelSessionToken, localModelVersion);
        }

        /// <summary>
        /// Each call asks the service, through mRetry, for a new signed URI; a null URI becomes a
        /// ServiceException naming the resource.
        /// </summary>
        private void getSignedURIAndThenDownload(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfoToRead, string strLocalDataFile)
        {
            Uri streamURL = this.mRetry.FuncWith3Params<Uri, ServiceModelSessionToken, ModelDataAccessToken, ModelDataResourceInfo>
                 (ModelServiceClientImplementation.GetDataURI, serviceModelSessionToken, dataAccessToken, resourceInfoToRead);
            if (streamURL != null)
            {
                DownloadFileFromRSStorage(serviceModelSessionToken, streamURL, strLocalDataFile);
            }
            else
            {
                ServiceException exception = new ServiceException("Cannot get signed URL for resource" + resourceInfoToRead.ToString());
                throw exception;
            }
        }

        /// <summary>
        /// Downloads from a URI synchronously and turns every fault of the download task into the
        /// exception types that HandleAggregateException throws.
        /// </summary>
        private static void DownloadFileFromRSStorage(ServiceModelSessionToken serviceModelSessionToken, Uri streamUrl, string strLocalDataFile)
        {
            // When useBuiltInCloudServerName is true, the configuration fetch is skipped and the
            // provider named "S3" is used with no attribute metadata.
            bool bUseS3Directly = DataStorageServices.RevitDBService.useBuiltInCloudServerName();
            RevitServerStorageConfiguration revitServerStorageConfig = bUseS3Directly? null : getRSStorageConfiguration(serviceModelSessionToken);

            StorageProvider.IDataStorage getProvider = (revitServerStorageConfig == null)
                ? StorageProvider.ProviderFactory.CreateProvider(s3StorageProviderName)
                : StorageProvider.ProviderFactory.CreateProvider(revitServerStorageConfig.ProviderName);

            try
            {
                // Get the file.
                StorageProvider.GetDataRequest getRequest = new StorageProvider.GetDataRequest
                {
                    Uri = streamUrl
                };

                // populate the meta data.
                if(revitServerStorageConfig != null)
                {
                    // With a configuration, its attributes travel as request metadata, as they do
                    // on uploads.
                    foreach (KeyValuePair<string, string> pair in revitServerStorageConfig.Attributes)
                    {
                        getRequest.Metadata.Add(pair.Key, pair.Value);
                    }
                }

                // make the call to the server
                // get the data file from RS using the supplied credentials
                Task task = getProvider.GetFileAsync(getRequest, strLocalDataFile);
                // Blocks the caller until the download ends; Wait wraps any fault of the task in
                // an AggregateException.
                task.Wait();
            }
            catch (AggregateException aex)
            {
                // HandleAggregateException always throws for a non-null argument, so a failed
                // download never returns normally.
                ModelServiceClient.HandleAggregateException(aex);
            }
        }

        /// <summary>
        /// Rebuilds mModelDataResInPACCacheMap, marking every resource of a model version true when
        /// the PAC cache provider reports that version and false otherwise. Any exception,
        /// including one from the provider, is logged and leaves the map as far as it was filled,
        /// so ReadData falls back to downloading the unmarked resources.
        /// </summary>
        private void checkModelDataResourcesInPACCache(Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelDataResourceMap modelDataResMap, string projectGuid, Guid modelGuid)
        {
            try
            {
                string projectCacheDir = Path.Combine(sLocalCachePath, projectGuid);
                string sharedSrc = Path.Combine(projectCacheDir, @"PacCache");
                Autodesk.Revit.RS.Common.Client.Helper.ICacheModelProvider cacheModelProvider = Autodesk.Revit.RS.Common.Client.Helper.PACHelper.GetCacheModelProvider(sharedSrc, modelGuid, modelDataResMap.Keys);
                // A new map replaces the old one on each call, so flags from earlier listings are
                // dropped.
                this.mModelDataResInPACCacheMap = new Dictionary<ModelDataResourceInfo, bool>();

                foreach (KeyValuePair<ModelVersion, ICollection<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>>> versionRes in modelDataResMap)
                {
                    if (cacheModelProvider.HasVersion(versionRes.Key))
                    {
                        DataStorageClientUtils.LogMessage(@"Hit Model Version " + versionRes.Key + @" in PAC cache.");
                        foreach (KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata> currentRes in versionRes.Value)
                        {
                            // Add throws on a resource listed under two versions; the catch below
                            // then stops the loop, and the map keeps the entries already added.
                            this.mModelDataResInPACCacheMap.Add(currentRes.Key, true);
                        }
                    }
                    else
                    {
                        DataStorageClientUtils.LogMessage(@"Miss Model Version " + versionRes.Key + @" in PAC cache.");
                        foreach (KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata> currentRes in versionRes.Value)
                        {
                            this.mModelDataResInPACCacheMap.Add(currentRes.Key, false);
                        }
                    }
                }
            }
            catch(Exception exception)
            {
                DataStorageClientUtils.LogMessage("Exception happened in checkModelDataResourcesInPACCache, PAC data would not be used! The details are " + exception.ToString());
            }
        }

        /// <summary>
        /// Returns 1 when the path contains "CollaborationCache" and 2 otherwise; for a null path,
        /// IndexOf throws and the catch leaves the default of 1.
        /// </summary>
        private int pacCacheVersion(string strPACCache)
        {
            int pacver = 1;

            try
            {
                // Example: a path containing ...\CollaborationCache\... gives index above -1, so
                // 1; a path without that text gives -1, so 2.
                int index = strPACCache.IndexOf("CollaborationCache");
                pacver = (index > -1) ? 1 : 2;
            }
            catch (Exception)
            {
            }

            return pacver;
        }

        /// <summary>
        /// Called only from the static constructor, so the logger is created and registered once
        /// for the type.
        /// </summary>
        private static void registerJournalLogger()
        {
            JournalLogger journalLogger = new JournalLogger(ModelServiceClient.JournalLoggerName);
            // A ContainerControlledLifetimeManager makes the container hand out this same logger
            // instance for every resolve of ILog under the name "BcgDiagnostics".
            ApplicationServices.Instance.Container.RegisterInstance<ILog>("BcgDiagnostics", journalLogger, new ContainerControlledLifetimeManager());
        }
    }
}
