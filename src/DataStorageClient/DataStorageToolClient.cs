/*
 * Builds a model file at a destination path by keeping a cached central copy beside it up to date
 * from the model service and then copying that cache over the destination.
 * CreateRvtFileFromCentralModel checks the destination and calls refreshCachedCentralFile. That
 * method identifies the model and its data format, reads the version stored in the cache, and asks
 * downloadResourcesIntoTempFolder for either the changes since that version or the full data set.
 * It then patches the cached file or regenerates it, and it loops again if patching fails. The
 * nested ModelDataResourceDownloader keeps its request parameters in static properties that its
 * worker threads read, so two downloads in one process must not overlap.
 */
namespace DataStorageClient
{
    using Autodesk.Bcg;
    using Autodesk.Revit.C4R;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
    using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
    using DataStorageServices;
    using DataStorageClient.Exceptions;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class DataStorageToolClient
    {
        /// <summary>
        /// Holds the instance behind the Retry property: it is created on first read and can be
        /// replaced through the setter.
        /// </summary>
        private static Retry m_retryObj = null;
        /// <summary>
        /// Appended to the destination's file name without its extension, so "C:\p\Model.rvt" gives
        /// the folder "C:\p\Model_backup", which CreateRvtFileFromCentralModel deletes before
        /// copying.
        /// </summary>
        private static string backupFolderSuffix = "_backup";

        /// <summary>
        /// Name of the cache subfolder placed next to the destination, so "C:\p\Model.rvt" is
        /// cached as "C:\p\CentralCache\Model.rvt".
        /// </summary>
        private static string latestCentralCache = "CentralCache";

        /// <summary>
        /// Prefix of every temporary download folder; generateDownloadFolder appends a GUID to it,
        /// and cleanupStaleDownloadFolders finds those folders again through
        /// downloadFolderWildcard.
        /// </summary>
        private static string downloadFolderNameBase = "Revit_ModelDataFileDownload_";
        /// <summary>
        /// Evaluates to the prefix followed by "*", which matches every folder name
        /// generateDownloadFolder can produce.
        /// </summary>
        private static string downloadFolderWildcard = string.Format("{0}*", downloadFolderNameBase);

        /// <summary>
        /// The first read creates a Retry with GeneralRetryAlgo(5). Later reads return that same
        /// instance until the setter stores another one.
        /// </summary>
        private static Retry Retry
        {
            get
            {
                if (m_retryObj == null)
                    m_retryObj = new Retry(new GeneralRetryAlgo(5), false);  // Attempt to re-download cached central 5 times max
                return m_retryObj;
            }

            set
            {
                m_retryObj = value;
            }
        }

        /// <summary>
        /// Returns the path of the cached central file, which lies in the CentralCache folder
        /// beside the destination and has the destination's file name. Exceptions from the identity
        /// query, the format query and the download are not caught here, so they reach
        /// CreateRvtFileFromCentralModel.
        /// </summary>
        private static string refreshCachedCentralFile(string projectGUIDAsString, ModelLocation centralModelLoc, 
            string strDestinationPath, 
            string strUserName, string strSSO_UserName, string strSSO_AccessToken, bool bCreateLocal, bool bOverwrite)
        {
            // Measures the whole refresh, including any repair pass, and is logged once after the
            // loop ends.
            Stopwatch stopWatch_total = new Stopwatch();
            stopWatch_total.Start();

            // 1. Call RS to query ModelIdentity and DataFormatVersion
            ServiceSessionToken sessionTokenForIdentifyServerModel =
                new ServiceSessionToken(strUserName, strSSO_UserName, strSSO_AccessToken,
                Environment.MachineName, Guid.NewGuid().ToString(), "", "", projectGUIDAsString);

            // Identify the model
            ModelIdentity modelIdentityForAccess = queryModelIdentity(sessionTokenForIdentifyServerModel, centralModelLoc);

            // queryModelDataFormat
            DataFormatVersion dataFormatVersion = queryDataFormat(sessionTokenForIdentifyServerModel,
                                                                  modelIdentityForAccess, centralModelLoc);


            // 2.  Decide where to put the downloaded central model
            var folder = Path.GetDirectoryName(strDestinationPath);
            // Because the cache file takes the destination's file name, two destinations in the
            // same folder with different names each keep their own cached copy.
            string cachedWorkingFolder = Path.Combine(folder, DataStorageToolClient.latestCentralCache);
            string cachedCentralRvtPath = Path.Combine(cachedWorkingFolder, Path.GetFileName(strDestinationPath)); // the cached central model path is specific to the destinationPath

            // 3. Check the current cached file
            bool bIsRepairAttempt = false;
            // The loop normally runs once. It repeats only after a failed delta update deleted the
            // cache. With the file gone, precheckCache returns an invalid version on the next
            // pass, which leads to a full download and a regeneration.
            do
            {
                // Reset the cached load flag
                bIsRepairAttempt = false;

                Stopwatch stopWatch_step = new Stopwatch();
                stopWatch_step.Start();
                // Yields the version recorded in the cached file, or the invalid version when
                // there is no usable cache, which decides between a delta and a full download.
                ModelVersion latestLocalVersion = precheckCache(cachedCentralRvtPath);
                stopWatch_step.Stop();
                // Each step logs its elapsed time, a label and the status "ok", and then sends the
                // request. A failing step throws before it gets here, so only completed steps are
                // logged.
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ElapsedTimeInMilliseconds, stopWatch_step.ElapsedMilliseconds.ToString());
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ActionDetails, "Pre-check cache");
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.OperationStatus, "ok");
                Skyscraper.LogAnalyticsRequest(false);

                stopWatch_step.Restart();
                // Returns null when the service reports that nothing needs updating, in which case
                // the cached file is used as it is.
                Tuple<Guid, string, ICollection<ModelDataResourceInfo>> downloadResult = downloadResourcesIntoTempFolder(
                                                                        sessionTokenForIdentifyServerModel,
                                                                        centralModelLoc,
                                                                        latestLocalVersion,
                                                                        modelIdentityForAccess);
                stopWatch_step.Stop();
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ElapsedTimeInMilliseconds, stopWatch_step.ElapsedMilliseconds.ToString());
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ActionDetails, "Download Resources");
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.OperationStatus, "ok");
                Skyscraper.LogAnalyticsRequest(false);

                stopWatch_step.Restart();
                // When the result is null, regeneration is skipped and the existing cache is
                // returned unchanged.
                if (downloadResult != null)
                {
                    // Guid.Empty marks a delta against the cached version. Any other value is a
                    // fresh GUID that becomes the episode identity of a regenerated file.
                    Guid episodeGuid = downloadResult.Item1;

                    // Get the temp folder holding the download model data resources
                    string downloadTempDir = downloadResult.Item2;

                    // Holds the entries whose reported size was zero, which are treated as
                    // resources that no longer exist.
                    ICollection<ModelDataResourceInfo> deletedResources = downloadResult.Item3;

                    // 4. Recreate rvt file.

                    try
                    {
                        //Check if its a delta download
                        if (episodeGuid == Guid.Empty)
                        {
                            // The projection is lazy, so the resource numbers are turned into
                            // strings only when UpdateRvtFileWithModelDataFolder enumerates them.
                            IEnumerable<string> ids = deletedResources.Select((ModelDataResourceInfo res) =>
                            {
                                return res.ResourceId.ResourceNumber.ToString();
                            });
                            try
                            {
                                // Applies the downloaded resources to the existing cached file and
                                // removes the resources listed in ids.
                                RvtFile.UpdateRvtFileWithModelDataFolder(downloadTempDir, dataFormatVersion,
                                                                            cachedCentralRvtPath, ids);
                                //update the deleted streams
                            }
                            catch (Exception e)
                            {
                                // The error is logged and not rethrown. Clearing the cache and
                                // setting the repair flag makes the next pass fetch the whole
                                // model instead.
                                DataStorageClientUtils.LogMessage(e);
                                // we don't want to leave a bad state, just in case it doesn't get recreated automatically.
                                dumpCachedCentralRvtAndCachedPermissions(cachedCentralRvtPath);
                                bIsRepairAttempt = true; // If fail to load the cached cental model, try it one more time
                            }
                        }
                        else
                        {
                            // we don't want to leave a bad state, just in case it doesn't get recreated automatically.
                            dumpCachedCentralRvtAndCachedPermissions(cachedCentralRvtPath);
                            // Generate an rvt file from the content downloaded
                            DataStorageClientUtils.LogMessage("generate cached central file from scratch. " + cachedCentralRvtPath);
                            // Builds the cache from scratch, giving it a new identity made from
                            // the episode GUID along with the identity used for access.
                            RvtFile.GenerateRvtFileFromModelDataFolder(downloadTempDir, dataFormatVersion,
                                                                        cachedCentralRvtPath, new ModelIdentity(new GUIDValue(episodeGuid)), modelIdentityForAccess);
                        }
                    }
                    finally
                    {
                        // The temporary download folder is removed whether the update succeeded or
                        // threw. On a full regeneration an exception still propagates after this
                        // cleanup.
                        DataStorageClientUtils.DumpFolder(downloadTempDir);
                    }
                }

                // Log the size of rvt file
                try
                {
                    // Errors reading the size, such as a missing file, are swallowed so that
                    // logging can never stop the refresh.
                    long fileSize = new FileInfo(cachedCentralRvtPath).Length;
                    Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.Document_Size, fileSize.ToString());
                }
                catch(Exception) { }

                // This third timing covers regeneration and size logging, so a repair pass logs
                // all three steps a second time.
                stopWatch_step.Stop();
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ElapsedTimeInMilliseconds, stopWatch_step.ElapsedMilliseconds.ToString());
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ActionDetails, "Generate RVT from downloaded resources");
                Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.OperationStatus, "ok");
                Skyscraper.LogAnalyticsRequest(false);
            } while (bIsRepairAttempt);

            stopWatch_total.Stop();
            Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ElapsedTimeInMilliseconds, stopWatch_total.ElapsedMilliseconds.ToString());
            Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ActionDetails, "Refresh cached central file");
            Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.OperationStatus, "ok");
            Skyscraper.LogAnalyticsRequest(false);
            return cachedCentralRvtPath;
        }

        /// <summary>
        /// Throws ArgumentException for a null or empty destination. It throws
        /// DestinationPathExistsException when the file exists and overwriting is off. Otherwise it
        /// refreshes the cache, removes the sibling backup folder and copies the cache onto the
        /// destination.
        /// </summary>
        public static void CreateRvtFileFromCentralModel(string projectGUIDAsString, ModelLocation centralModelLoc, 
            string strDestinationPath, 
            string strUserName, string strSSO_UserName, string strSSO_AccessToken, bool bCreateLocal, bool bOverwrite)
        {
            string destinationBackupFolder = string.Empty;
            
            // Derives the backup folder from the destination; for example "C:\p\Model.rvt" gives
            // "C:\p\Model_backup".
            if (!string.IsNullOrEmpty(strDestinationPath))
            {
                var destinationFolderName = Path.GetFileNameWithoutExtension(strDestinationPath) + backupFolderSuffix;
                destinationBackupFolder = Path.Combine(Path.GetDirectoryName(strDestinationPath), destinationFolderName);
            }
            else
            {
                throw new ArgumentException("strDestinationPath");
            }

            // This check runs before any service call, so a refused overwrite costs no network
            // traffic.
            if (!bOverwrite && File.Exists(strDestinationPath))
            {
                // no overwrite for existing files allowed
                //
                var message = "Destination path: " + strDestinationPath + " already exists. Will not attempt to create the bundled file";
                DataStorageClientUtils.LogMessage(message);
                throw new DestinationPathExistsException(message);
            }

            // Refresh cached central file
            string cachedCentralRvtPath;
            // CollaborationNotAvailableExternalResourceException passes through unchanged so
            // callers can tell an external-resource outage apart. Every other failure is wrapped
            // in ServerDataException, with the original as its inner exception.
            try
            {
                cachedCentralRvtPath = refreshCachedCentralFile(projectGUIDAsString, centralModelLoc, strDestinationPath, strUserName, strSSO_UserName, strSSO_AccessToken, bCreateLocal, bOverwrite);
            }
            catch (CollaborationNotAvailableExternalResourceException)
            {
                throw;
            }
            catch (Exception e)
            {
                string message = "Failed to refresh cached central file for " + strDestinationPath;
                DataStorageClientUtils.LogMessage(message);
                throw new ServerDataException(message, e);
            }

            // Copy the cached central file to the destination path
            if (Directory.Exists(destinationBackupFolder))
            {
                // A backup folder left beside the destination is deleted before the new copy is
                // written.
                DataStorageClientUtils.DumpFolder(destinationBackupFolder);
            }

            // Overwrite is true, so an existing destination is replaced; the bOverwrite check
            // above is what prevents that when overwriting is off. The cache stays in place as the
            // base for the next refresh.
            File.Copy(cachedCentralRvtPath, strDestinationPath, true);
        }

        /// <summary>
        /// Opens a read session, downloads into a new temp folder the resources the service lists,
        /// and closes the session in the finally block. It returns null when the service issues the
        /// no-update token. Otherwise it returns the episode GUID, the temp folder and the list of
        /// deleted resources.
        /// </summary>
        private static Tuple<Guid, string, ICollection<ModelDataResourceInfo>> downloadResourcesIntoTempFolder(
            ServiceSessionToken sessionToken,
            ModelLocation centralModelLoc, ModelVersion localModelVersion, ModelIdentity modelIdentityForAccess)
        {
            // Stays null unless the service hands out a real access token.
            Tuple<Guid, string, ICollection<ModelDataResourceInfo>> epGuid_and_tempfolder = null;

            var modelServiceClient = new ModelServiceClient();
            // Compared against the token BeginReadData returns, to decide whether anything must be
            // downloaded.
            ModelDataAccessToken modelDataAccessToken = ModelDataAccessToken.ModelDataAccessNoUpdateToken;
            List<KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata>> modelDataResourcesToDownload = null;

            // Runs at most twice. A rollback or relinquish conflict against a valid local version
            // resets that version to invalid and retries with a full read. The same conflict on a
            // full read is rethrown.
            bool repeat = false;
            do
            {
                repeat = false;
                try
                {
                    // A new session token is built for each attempt.
                    var sessionTokenForBeginReadModelData = DataStorageClientUtils.createServiceModelSessionToken("BeginReadData", sessionToken.ProjectGUID,
                        modelIdentityForAccess, centralModelLoc, sessionToken.UserName, sessionToken.SSO_UserName, sessionToken.SSO_AccessToken,
                        Environment.MachineName);

                    bool outdated;
                    // A valid local version asks only for deltas since that version; an invalid
                    // one asks for all model data.
                    modelDataResourcesToDownload = modelServiceClient.BeginReadData(sessionTokenForBeginReadModelData,
                                                                                localModelVersion,
                                                                                out modelDataAccessToken,
                                                                                out outdated,
                                                                                localModelVersion.Version.isValid() ?
                                                                                ReadDataOption.ReadModelDataDeltas :
                                                                                ReadDataOption.ReadAllModelData);
                }
                catch (CentralModelIncompatibleRollbackException)
                {
                    // this occurs when the latest versions from the service is less than the local reference version - so lets request latest instead.
                    if (localModelVersion.Version.isValid())
                    {
                        // Resetting to the invalid version makes the retry request
                        // ReadAllModelData.
                        localModelVersion = new ModelVersion(new VersionNumber(), new ModelHistoryCheckInfo(EpisodeGuid.Invalid, GUIDValue.Invalid));
                        repeat = true;
                    }
                    else
                    {
                        // rethrow in case we are already requesting latest version.
                        throw;
                    }
                }
                catch (CentralModelIncompatibleRelinquishException)
                {
                    // this occurs when the latest versions from the service is less than the local reference version - so lets request latest instead.
                    if (localModelVersion.Version.isValid())
                    {
                        // Same reset as for the rollback case, so the retry asks for the full
                        // model.
                        localModelVersion = new ModelVersion(new VersionNumber(), new ModelHistoryCheckInfo(EpisodeGuid.Invalid, GUIDValue.Invalid));
                        repeat = true;
                    }
                    else
                    {
                        // rethrow in case we are already requesting latest version.
                        throw;
                    }
                }
            } while (repeat);

            // An AccessGuid equal to the no-update token's means the service has nothing to send,
            // so the method returns null.
            if (modelDataAccessToken.AccessGuid != ModelDataAccessToken.ModelDataAccessNoUpdateToken.AccessGuid)
            {
                // This value is also passed to EndReadData. Guid.Empty means a delta read; a new
                // GUID means a full read whose result becomes a new episode.
                Guid epGuidDeltaLoad = localModelVersion.Version.isValid() ? Guid.Empty : Guid.NewGuid();
                // Only a path is built here; the GUID in its name keeps concurrent or leftover
                // folders apart.
                var downloadTempDir = generateDownloadFolder();

                // Contents to be downloaded (output)
                ICollection<ModelDataResourceInfo> deletedResources = new List<ModelDataResourceInfo>();
                // The tuple holds the same list object as deletedResources, so entries added below
                // appear in the returned result.
                epGuid_and_tempfolder = new Tuple<Guid, string, ICollection<ModelDataResourceInfo>>(epGuidDeltaLoad, downloadTempDir, deletedResources);
                List<ModelDataResourceInfo> resourceInfoList = new List<ModelDataResourceInfo>();

                // Split the downloaded resources list, considering deleted resources.
                modelDataResourcesToDownload.ForEach((KeyValuePair<ModelDataResourceInfo, ModelDataResourceMetadata> pair) =>
                {
                    // A size of zero marks a deleted resource. For entries of sizes 0, 120 and 40,
                    // one is listed as deleted and two are downloaded.
                    if (pair.Value.ResourceSize == 0)
                    {
                        deletedResources.Add(pair.Key);
                    }
                    else
                    {
                        resourceInfoList.Add(pair.Key);
                    }
                });

                // Download the resources into temp folder
                try
                {
                    // Only the non-deleted entries are fetched. A failure throws, and the boolean
                    // result is not used.
                    ModelDataResourceDownloader.downloadModelDataResources(
                            modelServiceClient,
                            centralModelLoc,
                            sessionToken.ProjectGUID,
                            modelIdentityForAccess,
                            modelDataAccessToken,
                            resourceInfoList,
                            downloadTempDir,
                            sessionToken.UserName, sessionToken.SSO_UserName, sessionToken.SSO_AccessToken);

                }
                catch (Exception e)
                {
                    // On failure, this call's temp folder is removed and folders older than a week
                    // are purged before the original exception is rethrown.
                    DataStorageClientUtils.LogMessage(e.Message);
                    if (epGuid_and_tempfolder != null && epGuid_and_tempfolder.Item2 != string.Empty)
                    {
                        DataStorageClientUtils.DumpFolder(epGuid_and_tempfolder.Item2);
                    }

                    cleanupStaleDownloadFolders();

                    // Setting Guid.Empty before the finally block runs makes any EndReadData error
                    // only logged, so the download exception is the one that propagates.
                    epGuidDeltaLoad = Guid.Empty;
                    throw;
                }
                finally
                {
                    try
                    {
                        // The read session is closed after every download attempt, whether it
                        // succeeded or failed.
                        var sessionTokenForEndReadModelData = DataStorageClientUtils.createServiceModelSessionToken("EndReadData",
                                                                                                sessionToken.ProjectGUID,
                                                                                                modelIdentityForAccess,
                                                                                                centralModelLoc,
                                                                                                sessionToken.UserName, sessionToken.SSO_UserName, sessionToken.SSO_AccessToken,
                                                                                                Environment.MachineName);

                        // Inform the service to stop updating the file. Whether succeed or fail, RS will remove this update entry in the end.
                        modelServiceClient.EndReadData(sessionTokenForEndReadModelData,
                                                        modelDataAccessToken,
                                                        epGuidDeltaLoad);
                    }
                    catch (Exception e)
                    {
                        DataStorageClientUtils.LogMessage(e.Message);
                        // Errors closing a delta read, or closing after a failed download, are
                        // swallowed. Errors closing a successful full read are rethrown.
                        if (epGuidDeltaLoad != Guid.Empty)
                        {
                            throw;
                        }
                    }
                }
            }

            return epGuid_and_tempfolder;
        }

        /// <summary>
        /// Returns the version stored in the cached file when that file exists and caching is not
        /// disabled. Otherwise it returns an invalid version, which makes the caller request the
        /// full model.
        /// </summary>
        private static ModelVersion precheckCache(string cachedRvtFilePath)
        {
            if (File.Exists(cachedRvtFilePath) && !RevitDBService.disableCacheCentralModel())
            {
                // The basic file info is read using the Wt_Release_2013 data format.
                var modelBasicInfoStream = new ModelBasicFileInfoStream(DataFormatVersion.Wt_Release_2013);
                BasicFileInfo fileInfo = modelBasicInfoStream.ReadFromRVTFile(cachedRvtFilePath);

                if (fileInfo != null)
                {
                    // Pairs version -1 with the file's latest central version, and takes the
                    // episode and identity GUIDs from the file.
                    return new ModelVersion(
                        new VersionNumber(-1, fileInfo.LatestCentralVersion),
                        new ModelHistoryCheckInfo(new EpisodeGuid(fileInfo.LatestCentralEpisodeGUID), fileInfo.Identity.IdentityGUID));
                }
            }

            // Also returned when the file info cannot be read, so an unreadable cache leads to a
            // full download.
            return new ModelVersion(new VersionNumber(), new ModelHistoryCheckInfo(EpisodeGuid.Invalid, GUIDValue.Invalid));
        }

        /// <summary>
        /// Deletes the cached file and a sibling folder named after it without its extension;
        /// "C:\p\CentralCache\Model.rvt" also removes "C:\p\CentralCache\Model". Each deletion has
        /// its own try, so failing one still attempts the other, and errors are only logged.
        /// </summary>
        private static void dumpCachedCentralRvtAndCachedPermissions(string cachedCentralRvtPath)
        {
            try
            {
                if (File.Exists(cachedCentralRvtPath))
                {
                    File.Delete(cachedCentralRvtPath);
                }
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage(e);
            }

            // delete cached permissions files (for the current version)
            try
            {
                var cachedPermissionsFolder = Path.Combine(Path.GetDirectoryName(cachedCentralRvtPath), Path.GetFileNameWithoutExtension(cachedCentralRvtPath));
                if (Directory.Exists(cachedPermissionsFolder))
                {
                    Directory.Delete(cachedPermissionsFolder, true);
                }
            }
            catch (Exception e)
            {
                DataStorageClientUtils.LogMessage(e);
            }
        }

        /// <summary>
        /// The "N" format writes the GUID as 32 hex digits without hyphens, so each call yields a
        /// distinct folder path under the user's temp directory.
        /// </summary>
        private static string generateDownloadFolder()
        {
            string subFolder = string.Format("{0}{1}", downloadFolderNameBase, Guid.NewGuid().ToString("N"));
            return Path.Combine(Path.GetTempPath(), subFolder);
        }

        /// <summary>
        /// Removes download folders in the temp directory whose last write is old enough. Only the
        /// top level is searched.
        /// </summary>
        private static void cleanupStaleDownloadFolders()
        {
            string[] folders = Directory.GetDirectories(Path.GetTempPath(), downloadFolderWildcard, SearchOption.TopDirectoryOnly);
            foreach (var folder in folders)
            {
                //cleanup if last update was more than a week ago.
                if ((int)(DateTime.Now - Directory.GetLastWriteTime(folder)).TotalDays > 7)
                {
                    DataStorageClientUtils.DumpFolder(folder);
                }
            }
        }

        /// <summary>
        /// Asks for the model identity without the hash key first. Only when the answer is the
        /// pre-2013 sentinel does it ask again with the flag set.
        /// </summary>
        private static ModelIdentity queryModelIdentity(ServiceSessionToken sessionToken, ModelLocation centralModelLoc)
        {
            ModelIdentity modelIdentityForAccess = DataStorageDataClient.IdentifyModel(sessionToken,
                                                                                centralModelLoc.CentralServer, centralModelLoc.RelativePath, false);

            // 2013 and prior downloads use Sha1 as cacheKey - not guid.
            // find if the model guid is available - if not - then this is a pre 2013 model and thus we need to do
            // additional work to get the sha1 hash key.
            if (modelIdentityForAccess == ModelIdentity.IdentityForModelsPre2013)
            {
                modelIdentityForAccess = DataStorageDataClient.IdentifyModel(sessionToken,
                                                                             centralModelLoc.CentralServer, centralModelLoc.RelativePath, true);
            }

            return modelIdentityForAccess;
        }

        /// <summary>
        /// Uses a session token named "ModelDataFormatVersion" to get the data format that RvtFile
        /// needs to rebuild the cached file.
        /// </summary>
        private static DataFormatVersion queryDataFormat(ServiceSessionToken sessionToken, ModelIdentity modelIdentityForAccess, ModelLocation centralModelLoc)
        {
            ServiceModelSessionToken sessionTokenForModelDataFormatVersion =
                DataStorageClientUtils.createServiceModelSessionToken("ModelDataFormatVersion", sessionToken.ProjectGUID,
                                                                      modelIdentityForAccess, centralModelLoc,
                                                                      sessionToken.UserName, sessionToken.SSO_UserName, sessionToken.SSO_AccessToken,
                                                                      Environment.MachineName);

            return DataStorageDataClient.ModelDataFormatVersion(sessionTokenForModelDataFormatVersion);
        }

        /// <summary>
        /// downloadModelDataResources fills the static properties, and the DownloadThread workers
        /// read them through token() and ModelServiceClientToDownload while they run.
        /// </summary>
        [Serializable]
        private static class ModelDataResourceDownloader
        {
            // all retry counts are per batch of requested resources - i.e. not per resource
            // request.
            private const int MAX_ATTEMPTS_ALLOWED = 5;
            /// <summary>
            /// With 2, a retryable error gets one further attempt before the worker reports
            /// Failure.
            /// </summary>
            private const int MAX_DOWNLOAD_RETRIES = 2;
            /// <summary>
            /// Each batch holds this many resources, so with 1 the resources are downloaded one
            /// after another, each on its own worker thread.
            /// </summary>
            private const int MAX_THREADS_ALLOWED = 1;
            /// <summary>
            /// Replaced by each buildThreads call and walked by doMultiThreadedDownload for the
            /// current batch.
            /// </summary>
            private static ArrayList DownloadThreads;

            /// <summary>
            /// The limit checkTries compares against before it throws.
            /// </summary>
            private static int MaxAttemptsAllowed
            {
                get
                {
                    return MAX_ATTEMPTS_ALLOWED;
                }
            }
            private static int MaxDownloadRetries
            {
                get
                {
                    return MAX_DOWNLOAD_RETRIES;
                }
            }
            private static int MaxThreadsAllowed
            {
                get
                {
                    return MAX_THREADS_ALLOWED;
                }
            }
            /// <summary>
            /// The pause checkTries sleeps between attempts.
            /// </summary>
            private static TimeSpan WaitBetweenAttempts
            {
                get
                {
                    return TimeSpan.FromSeconds(10);
                }
            }
            /// <summary>
            /// These values are set by downloadModelDataResources before any thread is built and
            /// stay in place until the next call overwrites them.
            /// </summary>
            private static ModelDataAccessToken DataAccessToken { get; set; }
            private static List<ModelDataResourceInfo> ModelResourcesToDownload { get; set; }
            private static ModelServiceClient ModelServiceClientToDownload { get; set; }
            private static string SourceProjectGuid { get; set; }
            private static ModelIdentity SourceModelIdentity { get; set; }
            private static ModelLocation SourceModelLocation { get; set; }
            private static string TargetModelDir { get; set; }
            private static string User { get; set; }
            private static string SSO_User { get; set; }
            private static string SSO_AccessToken { get; set; }
            /// <summary>
            /// A worker stays Pending until it sets one of the three final values, which the
            /// polling loop reads.
            /// </summary>
            private enum DownloadResult { Pending, Success, Failure, ExternalResourceFailure };

            [Serializable]
            private class DownloadThread
            {
                public DownloadResult Result { get; private set; }
                public ModelDataAccessToken DataAccessToken { get; private set; }
                public ModelDataResourceInfo ResourceInfoToDownload { get; private set; }
                /// <summary>
                /// Built from the index within the batch, so with one resource per batch every name
                /// is "RevitSrvToolDownloader_0".
                /// </summary>
                public string ThreadName { get; private set; }
                public Thread Worker { get; private set; }
                public string ExceptionString { get; private set; }

                private int Id { get; set; }
                private string TargetFile { get; set; }

                /// <summary>
                /// Prepares the worker thread but does not start it; doMultiThreadedDownload starts
                /// it.
                /// </summary>
                public DownloadThread(int id, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfo, string targetFile)
                {
                    Id = id;
                    DataAccessToken = dataAccessToken;
                    ResourceInfoToDownload = resourceInfo;
                    TargetFile = targetFile;
                    ExceptionString = string.Empty;

                    Result = DownloadResult.Pending;
                    ThreadName = string.Format("RevitSrvToolDownloader_{0}", Id);
                    Worker = new Thread(new ThreadStart(doDownload));
                    Worker.Name = ThreadName;
                }

                /// <summary>
                /// Loops while attempts remain and Result is still Pending. A TaskCanceledException
                /// on the first try sets tryCount to 1 and retries; a second sets it to 2 and gives
                /// Failure. Any other error ends at once with Failure or ExternalResourceFailure.
                /// </summary>
                private void doDownload()
                {
                    int tryCount = 0;
                    while (tryCount < MaxDownloadRetries && Result == DownloadResult.Pending)
                    {
                        try
                        {
                            // make the client call
                            string operationName = string.Format("ReadData - {0}", ResourceInfoToDownload);
                            // A fresh session token, named after the resource, is built for each
                            // attempt.
                            ModelServiceClientToDownload.ReadData(token(operationName), DataAccessToken, ResourceInfoToDownload, TargetFile);
                            Result = DownloadResult.Success;
                        }
                        catch (CollaborationNotAvailableExternalResourceException exp)
                        {
                            DataStorageClientUtils.LogMessage(exp);
                            DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" terminating due to external resource error.", ThreadName));
                            Result = DownloadResult.ExternalResourceFailure;
                            ExceptionString = exp.Message;
                        }
                        catch (Exception exc)
                        {
                            DataStorageClientUtils.LogMessage(exc);

                            // Should retry for timeout error
                            if (shouldRetry(exc))
                            {
                                if (++tryCount < MaxDownloadRetries)
                                {
                                    // allow another try
                                    DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" retrying (attempt:{1}, max attempts:{2})", ThreadName, tryCount, MaxDownloadRetries));
                                }
                                else
                                {
                                    // start over again
                                    DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" still failing after {1} attempts, terminating.", ThreadName, MaxDownloadRetries));
                                    Result = DownloadResult.Failure;
                                }
                            }
                            else
                            {
                                DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" terminating due to error.", ThreadName));
                                Result = DownloadResult.Failure;
                            }
                        }
                    }
                }

                /// <summary>
                /// Only TaskCanceledException counts as retryable.
                /// </summary>
                private bool shouldRetry(System.Exception e)
                {
                    if (e is System.Threading.Tasks.TaskCanceledException)
                        return true;

                    return false;
                }
            }

            /// <summary>
            /// Stores the request in static properties, then downloads in batches of
            /// MaxThreadsAllowed. With 3 resources and a batch size of 1 the ranges are (0,1),
            /// (1,1) and (2,1). An empty list returns true without calling the service. Any failure
            /// is logged and rethrown.
            /// </summary>
            public static bool downloadModelDataResources(ModelServiceClient modelServiceClient,
                                                          ModelLocation modelLocation,
                                                          string projectGuid,
                                                          ModelIdentity modelIdentity,
                                                          ModelDataAccessToken dataAccessToken,
                                                          List<ModelDataResourceInfo> resourceInfoList,
                                                          string targetDir,
                                                          string user, string ssoUser, string ssoAccessToken)
            {
                try
                {
                    ModelServiceClientToDownload = modelServiceClient;
                    SourceModelLocation = modelLocation;
                    SourceProjectGuid = projectGuid;
                    SourceModelIdentity = modelIdentity;
                    DataAccessToken = dataAccessToken;
                    ModelResourcesToDownload = resourceInfoList;
                    TargetModelDir = targetDir;
                    User = user;
                    SSO_User = ssoUser;
                    SSO_AccessToken = ssoAccessToken;

                    int resourceCount = ModelResourcesToDownload.Count;
                    if (resourceCount > 0)
                    {
                        int rangeStartIndex = 0;
                        int rangeCount = 0;
                        do
                        {
                            // on error - re-request not more than the max allowed.
                            //
                            if (rangeStartIndex + MaxThreadsAllowed < resourceCount)
                            {
                                // request max allowed.
                                //
                                rangeCount = MaxThreadsAllowed;
                            }
                            else
                            {
                                // request all that are left
                                //
                                rangeCount = resourceCount - rangeStartIndex;
                            }

                            // Each batch gets a new thread list. An exception from the download
                            // ends the loop and skips the remaining batches.
                            buildThreads(ModelResourcesToDownload.GetRange(rangeStartIndex, rangeCount));
                            doMultiThreadedDownload();
                            rangeStartIndex = rangeStartIndex + rangeCount;
                        }
                        while (rangeStartIndex < resourceCount);
                    }
                }
                catch (Exception)
                {
                    // The original exception is rethrown after logging, so its type reaches the
                    // caller unchanged.
                    DataStorageClientUtils.LogMessage("Failed to download one or more data file(s) for model \"" + SourceModelLocation + "\".");
                    throw;
                }

                return true;
            }

            /// <summary>
            /// Compares first and then increments. Starting from 0, calls see 0 through 5 and
            /// sleep, while the seventh call sees 6 and throws ServerDataException.
            /// </summary>
            private static void checkTries(ref int attempt, string message)
            {
                if (attempt++ > MaxAttemptsAllowed)
                {
                    message = string.Format("{0}; reached maximum allowed attempts ({1}).", message, MaxAttemptsAllowed);
                    DataStorageClientUtils.LogMessage(message);
                    throw new ServerDataException(message);
                }
                Thread.Sleep((int)WaitBetweenAttempts.TotalMilliseconds);
            }

            /// <summary>
            /// Throws ServerModelMissingException before creating any thread when the stored
            /// identity is null or invalid. Each target file is TargetModelDir joined with the
            /// resource's file name.
            /// </summary>
            public static void buildThreads(List<ModelDataResourceInfo> resourceInfoList)
            {
                DownloadThreads = new ArrayList();

                if (SourceModelIdentity == null || SourceModelIdentity == ModelIdentity.InvalidModelIdentity)
                {
                    throw new ServerModelMissingException();
                }

                // Cannot use Parallel.Foreach() here because "File already exist" exception sometimes is thrown.
                // However, even we just use two parallel threads, failure rate is not reduced.
                //
                // And we are not expecting particularly a lot of data resource files.
                for (int i = 0; i < resourceInfoList.Count; ++i)
                {
                    var targetFileName = Path.Combine(TargetModelDir, resourceInfoList[i].ResourceFileName);
                    var thread = new DownloadThread(i, DataAccessToken, resourceInfoList[i], targetFileName);
                    DownloadThreads.Add(thread);
                }
            }

            /// <summary>
            /// Starts every worker and then polls their Result values until all succeed or one
            /// fails. It then waits for the threads and throws when a failure was seen.
            /// </summary>
            public static void doMultiThreadedDownload()
            {
                // Launch all the download Threads
                foreach (DownloadThread dlThread in DownloadThreads)
                {
                    dlThread.Worker.Start();
                }

                DownloadResult threadResult;

                // Loop, waiting for failure or a successful finish in each thread
                bool threadFailure = false;
                int successCount = 0;
                string externalFailureMessage = string.Empty;
                while (threadFailure == false && successCount < DownloadThreads.Count)
                {
                    // Reset on each pass so the count reflects only the current states, rather
                    // than adding up over passes.
                    successCount = 0;
                    foreach (DownloadThread dlThread in DownloadThreads)
                    {
                        threadResult = dlThread.Result;
                        switch (threadResult)
                        {
                            case DownloadResult.Success:
                                successCount++;
                                break;
                            case DownloadResult.ExternalResourceFailure:
                                // Keeping the message lets the failure be raised below as an
                                // external-resource error rather than a general one.
                                externalFailureMessage = dlThread.ExceptionString;
                                DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" failed to download file \"{1}\".", dlThread.ThreadName, dlThread.ResourceInfoToDownload.ResourceFileName));
                                threadFailure = true;
                                break;
                            case DownloadResult.Failure:
                                DataStorageClientUtils.LogMessage(string.Format("Thread \"{0}\" failed to download file \"{1}\".", dlThread.ThreadName, dlThread.ResourceInfoToDownload.ResourceFileName));
                                threadFailure = true;
                                break;
                            case DownloadResult.Pending:
                                // just wait
                                break;
                        }
                    }
                }

                // Kill any threads that are still running.  Wait 10 sec for them to shut down
                foreach (DownloadThread dlThread in DownloadThreads)
                {
                    // Gives each worker 10000 ms to finish before Abort is called on it.
                    if (!dlThread.Worker.Join(10000))
                    {
                        try
                        {
                            dlThread.Worker.Abort();
                        }
                        catch (ThreadAbortException)
                        {
                            DataStorageClientUtils.LogMessage(string.Format("Aborting thread \"{0}\".", dlThread.ThreadName));
                        }
                    }
                }

                if (threadFailure == true)
                {
                    string message = "Download thread failed.";
                    DataStorageClientUtils.LogMessage(message);
                    // A general failure becomes ServerDataException. An external-resource failure
                    // becomes CollaborationNotAvailableExternalResourceException, which
                    // CreateRvtFileFromCentralModel passes through without wrapping.
                    if (externalFailureMessage == string.Empty)
                    {
                        throw new ServerDataException(message);
                    }
                    else
                    {
                        throw new CollaborationNotAvailableExternalResourceException(message);
                    }
                }
            }

            /// <summary>
            /// Builds a model session token for the given operation name from the static request
            /// properties and the local machine name.
            /// </summary>
            private static ServiceModelSessionToken token(string operation)
            {
                return DataStorageClientUtils.createServiceModelSessionToken(operation, SourceProjectGuid, SourceModelIdentity,
                    SourceModelLocation, User, SSO_User, SSO_AccessToken, Environment.MachineName);
            }
        }
    }
}
