/*
 * Wraps calls to a model data-storage service so that callers get a plain result instead of an
 * exception. Each public method passes its arguments to the matching
 * DataStorageDataClientImplementation method, or for uploads to ModelServiceClientImplementation
 * and ModelServiceClient, through a Retry object. Most calls share one lazily created Retry, while
 * the unlock and lock-check calls build their own. Any exception goes to handleException, which
 * offers it to a fixed chain of DataStorageExceptionHandlerUtility helpers in order. When that
 * chain returns instead of throwing, the public method falls back to a value such as false, null,
 * UNKNOWN or a starting lock status.
 */
using System;
using System.ServiceModel;
using System.Collections;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using DataStorageServices;
using System.Diagnostics;
using System.Management;
using System.IO;


namespace DataStorageClient
{
    /// <summary>
    /// Static, so the retry object below is shared by every caller in the process. Each public
    /// method follows the same shape: one retried call inside try, then handleException in the
    /// catch, then a fallback value.
    /// </summary>
    public static class DataStorageDataClient
    {        
        /// <summary>
        /// Holds the shared Retry once the property below has created it, or whatever instance was
        /// last assigned through the setter.
        /// </summary>
        private static Retry m_retryObj;

        /// <summary>
        /// Creates the Retry on first read, built with a GeneralRetryAlgo of 5u and false. Later
        /// reads return that same instance. Assigning through the setter replaces it for all
        /// methods that read this property.
        /// </summary>
        private static Retry Retry
        {
            get
            {
                if (m_retryObj == null)
                {
                    m_retryObj = new Retry(new GeneralRetryAlgo(5u), false);
                }

                return m_retryObj;
            }
            set
            {
                m_retryObj = value;
            }
        }

        /// <summary>
        /// Takes a general ServiceSessionToken because callers pass both token kinds, and sometimes
        /// null.
        /// </summary>
        private static void handleException(Exception e, ServiceSessionToken sessionToken)
        {

            // Stays null unless the token is a ServiceModelSessionToken. Only the model-missing
            // helper receives it.
            ServiceModelSessionToken serviceModelSessionToken = null;

            if (sessionToken != null && sessionToken is ServiceModelSessionToken)
            {
                serviceModelSessionToken = (ServiceModelSessionToken)sessionToken;
            }

            // A skipped command is rethrown as it is, with its stack trace, before any helper can
            // translate it.
            if (e is ServerCommandSkippedException)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            }

            // The helpers are tried in a fixed order, and the first one that returns true ends the
            // handling. Reordering them changes which helper claims an exception that more than
            // one would accept.
            if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
            {
                return;
            }

            if (DataStorageExceptionHandlerUtility.HandleModelMissingException(e, serviceModelSessionToken))
            {
                return;
            }

            if (DataStorageExceptionHandlerUtility.HandleModelCorruptedException(e))
            {
                return;
            }
            
            if (DataStorageExceptionHandlerUtility.HandleAuthenticationException(e))
            {
                return;
            }

            if (DataStorageExceptionHandlerUtility.HandleAuthorizationException(e))
            {
                return;
            }

            if (DataStorageExceptionHandlerUtility.HandleModelAlreadyExists(e))
            {
                return;
            }


            if (DataStorageExceptionHandlerUtility.HandleServiceDataException(e))
            {
                return;
            }

            // Last resort for any exception no earlier helper claimed. Whether it throws decides
            // whether the public callers reach their fallback return values.
            DataStorageExceptionHandlerUtility.HandleServiceInsideException(e);
        }

      
        // Return true if the file is uploaded successfully.
        public static bool UploadFile(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, string strLocalSrcFile, string strServerDestFile)
        {
            try
            {
                // When this call returns false, the upload runs in two steps: file metadata is
                // written first, and then the bytes are uploaded with the credentials that write
                // returns. Otherwise the whole upload goes through the implementation's
                // UploadFile.
                if (!RevitDBService.disableClientToAccessS3Directly())
                {
                    //In regular NON-S3 case we should write metadata to the new serive and upload the file using High-Level upload API
                    long length = new FileInfo(strLocalSrcFile).Length;
                    // Registers the new file under only the file-name part of the destination
                    // path, with no existing resource id and the CREATE action. Example: for
                    // "models/a/Data.bin" the service is told "Data.bin" and its byte length.
                    DataWritingCredentials credentials = Retry.FuncWith6Params<DataWritingCredentials, ServiceModelSessionToken, ModelDataAccessToken, ModelDataResourceId, ModelDataResourceWriteAction, string, long>(ModelServiceClientImplementation.WriteData, sessionToken, dataAccessToken, null, ModelDataResourceWriteAction.CREATE, Path.GetFileName(strServerDestFile), length);
                    // A zero-length file stops after the metadata write. No upload task is made,
                    // and the method still returns true.
                    if (length > 0)
                    {
                        // Credentials are needed only for the byte transfer, so a null result is
                        // an error only when there is data to send.
                        if (credentials == null)
                            throw new ServiceException("credentials is unexpectedly null for non-delete action");
                        try
                        {
                            // Wait blocks until the upload task ends. A fault inside it comes back
                            // wrapped in an AggregateException, which is handed to
                            // ModelServiceClient for unwrapping.
                            var task = ModelServiceClient.GetUploadFileToRSStorageTask(sessionToken, credentials, strLocalSrcFile, null);
                            if (task != null)
                                task.Wait();
                        }
                        catch (AggregateException exception)
                        {
                            ModelServiceClient.HandleAggregateException(exception);
                        }
                    }
                    
                    // Returns true once the metadata is written and any upload task has finished,
                    // including when the task came back null and nothing was awaited.
                    return true;
                }
                else
                    return Retry.FuncWith4Params <bool, ServiceModelSessionToken, ModelDataAccessToken, string, string> (DataStorageDataClientImplementation.UploadFile, sessionToken, dataAccessToken, strLocalSrcFile, strServerDestFile);
            }
            catch (Exception e)
            {
                // Errors for permission files are routed to the permissions client's handler by a
                // case-insensitive prefix test on the file name alone. For example,
                // "elementpermissions.dat" matches, but a folder named "ElementPermissions" over a
                // differently named file does not.
                if (Path.GetFileName(strServerDestFile).StartsWith("ElementPermissions", StringComparison.InvariantCultureIgnoreCase))
                {
                    //handle exception from Revit for ElementsPermissions file
                    DataStoragePermissionsClient.handleException(e, sessionToken);
                }
                else
                {
                    handleException(e, sessionToken);
                }
            }

            // Reached only when the chosen handler returns without throwing.
            return false;
        }


        // Return true if the file is downloaded successfully.
        public static bool DownloadFile(ServiceModelSessionToken sessionToken, string strServerSrcFile, string strLocalDestFile, EpisodeGuid creationDate)
        {
            try
            {
                // The creation-date episode is passed through unchanged, and the implementation's
                // boolean is returned as is.
                return Retry.FuncWith4Params(DataStorageDataClientImplementation.DownloadFile, sessionToken, strServerSrcFile, strLocalDestFile, creationDate);
            }
            catch (Exception e)
            {
                // Uses the same file-name prefix routing as UploadFile, here applied to the
                // server-side source path.
                if (Path.GetFileName(strServerSrcFile).StartsWith("ElementPermissions", StringComparison.InvariantCultureIgnoreCase))
                {
                    //handle exception from Revit for ElementsPermissions file
                    DataStoragePermissionsClient.handleException(e, sessionToken);
                }
                else
                {
                    handleException(e, sessionToken);
                }
            }

            return false;
        }


        /// <summary>
        /// Unlike DownloadFile, every error here goes to the general handler, with no special
        /// routing for permission files.
        /// </summary>
        public static bool DownloadFileWithPrivateProxy(ServiceModelSessionToken token, string sourceFile, string destFile, EpisodeGuid creationDate)
        {
            try
            {
                return Retry.FuncWith4Params(DataStorageDataClientImplementation.DownloadFileWithPrivateProxy, token, sourceFile, destFile, creationDate);
            }
            catch (Exception e)
            {
                handleException(e, token);
            }
            return false;
        }


        // Return true if the folder is retrieved successfully.
        public static bool ListSubFoldersAndModels(ServiceSessionToken sessionToken, string targetNode, string relativeFolderPath, out ArrayList subFolderList, out ArrayList modelList)
        {
            // Both out lists are set first, so every path out of the method, including an
            // exception leaving handleException, has assigned them.
            subFolderList = null;
            modelList = null;

            try
            {                
                // The delegate type pins the implementation overload that takes a session token
                // and two strings, and produces the two ArrayList outputs.
                Retry.delBoolSTTUUiiioo<ServiceSessionToken, string, ArrayList> del = DataStorageDataClientImplementation.ListSubFoldersAndModels;
                return Retry.RetBoolThreeDiffParamIIIOO(del, sessionToken, targetNode, relativeFolderPath, out subFolderList, out modelList);
            }
            catch (Exception e)
            {
                // Cleared again so that any lists the failed call had already written are not
                // returned along with the failure.
                subFolderList = null;
                modelList = null;
                handleException(e, sessionToken);
            }

            return false;
        }

        // Return if the model exists.
        public static bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            try
            { 
                // A false result means either that the model does not exist or that the handler
                // returned after an error. Callers cannot tell these apart.
                return Retry.FuncWith1Params(DataStorageDataClientImplementation.ModelExists, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return false;
        }


        /// <summary>
        /// Looks the model up by node and path, so a general session token is enough here, not a
        /// model-bound one.
        /// </summary>
        public static bool ModelExists(ServiceSessionToken sessionToken, string targetNode, string strModelPath)
        {
            try
            {
                return Retry.FuncWith3Params(DataStorageDataClientImplementation.ModelExists, sessionToken, targetNode, strModelPath);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return false;
        }


        public static bool ModelExists(ServiceModelSessionToken sessionToken, string targetNode)
        {
            try
            {
                // Same check as the one-argument overload, but directed at a given target node.
                return Retry.FuncWith2Params(DataStorageDataClientImplementation.ModelExists, sessionToken, targetNode);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return false;
        }


        // Return true if the folder exists.
        public static bool FolderExists(ServiceSessionToken sessionToken, string targetNode, string strFolderPath)
        {
            try
            {
                // As with ModelExists, a handled error and a missing folder both come back as
                // false.
                return Retry.FuncWith3Params(DataStorageDataClientImplementation.FolderExists, sessionToken, targetNode, strFolderPath);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return false;
        }


        // Return true if there are multiple ACR open (on the same machine)
        public static bool MultipleRevitApplicationsAreOpen()
        {
            try
            {
                // The current process's owner is the reference name. Comparisons are done on
                // lower-cased names, so differences in letter case alone do not count.
                Process currentProcess = Process.GetCurrentProcess();
                string userName = ProcessUserName(currentProcess.Id).ToLower();

                // Matches process names exactly "Revit", without extension, across the session.
                // The current process is skipped by its Id so that it never counts itself.
                Process[] revitProcesses = Process.GetProcessesByName("Revit");
                foreach (Process process in revitProcesses)
                {
                    if (process.Id != currentProcess.Id  &&
                        ProcessUserName(process.Id).ToLower() == userName)
                    {
                        // Stops at the first other process with the same owner. Two instances in
                        // total are enough to return true.
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                // Passes no token, so the model-missing helper receives null.
                handleException(e, null);
            }
            return false;
        }


        /// <summary>
        /// Asks WMI for the Win32_Process row whose ProcessID equals the given id. Both the
        /// searcher and the result collection are disposed when the method exits.
        /// </summary>
        private static string ProcessUserName(int processId)
        {
            string query = "Select * From Win32_Process Where ProcessID = " + processId;
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            using ManagementObjectCollection processList = searcher.Get();

            foreach (ManagementObject obj in processList)
            {
                // InvokeMethod fills this array with the method's out values, so the owner name is
                // read back from slot 0 afterwards.
                String[] argList = new string[] { string.Empty };
                // GetOwner returns 0 on success. Any other code skips to the next matching object.
                int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                if (returnVal == 0)
                {
                    return argList[0]; // return DOMAIN\user
                }
            }

            // Empty when no process matched the id or no GetOwner call succeeded.
            return "";
        }
 

        // Return the latest version.
        public static VersionNumber LatestModelVersion(ServiceModelSessionToken sessionToken)
        {
            throw new NotSupportedException();
        }


        // Return the latest version.
        public static VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string strStreamName)
        {
            // The default VersionNumber is what callers get when the call fails and the handler
            // returns.
            VersionNumber versionNumber = new VersionNumber();

            try
            {
                versionNumber = Retry.FuncWith2Params(DataStorageDataClientImplementation.LatestStreamVersion, sessionToken, strStreamName);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);

                // Returns a fresh default here rather than the variable above, so a failed call
                // never yields a partly assigned value.
                return new VersionNumber();
            }

            return versionNumber;
        }


        public static ulong GetSize(ServiceModelSessionToken sessionToken, string strFilePath)
        {
            throw new NotSupportedException();
        }


        // Return if the model name is valid on the server side.
        // The 'modelPath' can be a full model path or a root folder path.
        public static bool IsValidServerModelPath(ServiceSessionToken sessionToken, string targetNode, string strModelPath)
        {
            try
            {
                // The implementation decides validity. Per the comment above, a root folder path
                // alone can also be accepted.
                return Retry.FuncWith3Params(DataStorageDataClientImplementation.IsValidServerModelPath, sessionToken, targetNode, strModelPath);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return false;
        }


        // Return the model identity.
        public static ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string targetNode, string modelPath, bool bUsedForAccess)
        {
            try
            {
                // bUsedForAccess is forwarded unchanged. On a handled failure the method returns
                // null rather than an identity.
                return Retry.FuncWith4Params(DataStorageDataClientImplementation.IdentifyModel, sessionToken, targetNode, modelPath, bUsedForAccess);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return null;
        }


        // Return the model path.
        public static string LocateModel(ServiceModelSessionToken sessionToken)
        {
            try
            {
                // Resolves the path from the model-bound token alone. Null means a handled
                // failure.
                return Retry.FuncWith1Params(DataStorageDataClientImplementation.LocateModel, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return null;
        }


        public static string LocateModel(ServiceModelSessionToken sessionToken, string targetNode)
        {
            try
            {
                // Same lookup as the overload above, sent to a given target node.
                return Retry.FuncWith2Params(DataStorageDataClientImplementation.LocateModel, sessionToken, targetNode);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return null;
        }


        // Return the lock status.
        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            // Starts as CouldNotLock, so a handled failure reports that no lock was taken.
            LockStatus status = LockStatus.CouldNotLock;
            // The out value must be assigned before the try, because the retried call may never
            // complete.
            creationDate = null;

            try
            {
                // Binds the four-argument LockData overload whose last parameter is the
                // EpisodeGuid output.
                Retry.delLockStatusSTUV<ServiceModelSessionToken, uint, ModelVersion, EpisodeGuid> del = DataStorageDataClientImplementation.LockData;
                status = Retry.RetLockStatusFourDiffParamIIIO(del, sessionToken, lockOptions, localModelVersion, out creationDate);
            }
            catch (Exception e)
            {               
                handleException(e, sessionToken);
            }

            return status;
        }

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, ModelVersion localModelVersion, out EpisodeGuid creationDate, string localServer)
        {
            creationDate = null;

            // A null or empty localServer falls back to the overload without a server, so both
            // entry points give the same result in that case.
            if (string.IsNullOrEmpty(localServer))
            {
                return LockData(sessionToken, lockOptions, localModelVersion, out creationDate);
            }

            LockStatus status = LockStatus.CouldNotLock;

            try
            {
                // Binds the five-argument implementation overload, which places localServer
                // between the lock options and the local model version.
                Retry.delLockStatusRSTUV<ServiceModelSessionToken, uint, string, ModelVersion, EpisodeGuid> del = DataStorageDataClientImplementation.LockData;
                status = Retry.RetLockStatusFiveDiffParamIIIIO(del, sessionToken, lockOptions, localServer, localModelVersion, out creationDate);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return status;
        }


        // Return the unlock status.
        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            // Stays CouldNotUnlock when the handler returns after an error.
            LockStatus status = LockStatus.CouldNotUnlock;
            //special retryObj for UnlockData
            Retry unlockRetry = new Retry(new GeneralRetryAlgo(5u), false);
            try
            {
                // Uses its own Retry built per call, so this call does not use the shared instance
                // or any replacement assigned through the Retry setter.
                status = unlockRetry.FuncWith1Params(DataStorageDataClientImplementation.UnlockData, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return status;
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, string localServer)
        {
            // As with LockData, no local server means the plain unlock path.
            if (string.IsNullOrEmpty(localServer))
            {
                return UnlockData(sessionToken);
            }

            LockStatus status = LockStatus.CouldNotUnlock;
            //special retryObj for UnlockData
            Retry unlockRetry = new Retry(new GeneralRetryAlgo(5u), false);
            try
            {
                // A separate Retry is again built for this call, with the same 5u settings as the
                // shared one.
                status = unlockRetry.FuncWith2Params(DataStorageDataClientImplementation.UnlockData, sessionToken, localServer);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return status;
        }


        // Return if the model is locked.
        public static bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            //special retryObj
            Retry lockCheckRetry = new Retry(new GeneralRetryAlgo(5u), false);
            try
            {
                // Gets a Retry of its own per call, just as the unlock methods do. A handled
                // failure reads as not locked.
                return lockCheckRetry.FuncWith1Params(DataStorageDataClientImplementation.IsDataLocked, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return false;
        }

        // Return if the model is locked by admin for read-only mode.
        public static bool IsModelLockedByAdmin(ServiceModelSessionToken sessionToken, out bool isLockedForReadOnly)
        {
            isLockedForReadOnly = false;
            return false;
        }


        // Return if the service is alive.
        public static bool IsServiceAlive(string targetNode)
        {
            bool isAlive = false;

            // Uses the shared Retry. Only failures that escape it reach the catch clauses below.
            try
            {
                isAlive = Retry.FuncWith1Params(DataStorageDataClientImplementation.IsServiceAlive, targetNode);

            }
            catch (TimeoutException)
            {
                // Do nothing.
            }
            catch (EndpointNotFoundException)
            {
                // Do nothing.
            }
            catch (Exception e)
            {
                // Timeouts and missing endpoints are caught above and simply leave isAlive false.
                // Other errors go through the general handler, and a ServerCommunicationException
                // thrown from it is absorbed too. Any other exception from the handler still
                // reaches the caller.
                try
                {
                    handleException(e, null);
                }
                catch (ServerCommunicationException)
                {
                    // Do nothing.
                }

            }

            return isAlive;
        }


        // Return the model identity.
        public static ModelIdentity CreateModel(ServiceModelSessionToken modelSessionToken, string modelPath, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            try
            {
                // The three version values are forwarded unchanged.
                return Retry.FuncWith5Params(DataStorageDataClientImplementation.CreateModel, modelSessionToken, modelPath, productReleaseVersion, dataFormatVersion, permissionsFormatVersion);
            }
            catch (Exception e)
            {
                handleException(e, modelSessionToken);
            }

            // Failure is signalled by the InvalidModelIdentity sentinel, not by null, so callers
            // compare against that value.
            return ModelIdentity.InvalidModelIdentity;
        }


        // Return if the model is upgraded.
        public static bool UpgradeModel(ServiceModelSessionToken sessionToken, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            bool isUpgraded = false;

            try
            {
                // Stays false on a handled failure, which looks the same as the service declining
                // the upgrade.
                isUpgraded = Retry.FuncWith4Params(DataStorageDataClientImplementation.UpgradeModel, sessionToken, productReleaseVersion, dataFormatVersion, permissionsFormatVersion);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return isUpgraded;
        }

        // Return the maximum allowed length of a model path.
        public static int GetMaxModelPathLength(ServiceSessionToken sessionToken, string targetNode)
        {
            int maxModelPathLength = 0;

            try
            {
                // Zero, the starting value, is what callers see when the lookup fails and the
                // handler returns.
                maxModelPathLength = Retry.FuncWith2Params(DataStorageDataClientImplementation.GetMaxModelPathLength, sessionToken, targetNode);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return maxModelPathLength;
        }


        // Return access to the central model for data update.
        public static ModelDataAccessToken BeginSave(ServiceModelSessionToken sessionToken, VersionNumber targetVersion, bool bFirstPassForCreateNewCentral)
        {
            try
            {
                // The ModelDataAccessToken returned here has the type that UploadFile and
                // CommitSave take as input. Null means a handled failure.
                return Retry.FuncWith3Params(DataStorageDataClientImplementation.BeginSave, sessionToken, targetVersion, bFirstPassForCreateNewCentral);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return null;
        }


        // Return the version.
        public static ModelIdentity CommitSave(ServiceModelSessionToken sessionToken, ModelDataAccessToken modelDataAccessToken, VersionNumber targetVersion, string comment, EpisodeGuid latestEpisodeGUID, bool bFirstPassForCreateNewCentral)
        {
            ModelIdentity modelIdentity = null;

            try
            {
                // Gives the access token, target version, comment, latest episode GUID and
                // first-pass flag to the implementation in one retried call. Null comes back on a
                // handled failure.
                modelIdentity = Retry.FuncWith6Params(DataStorageDataClientImplementation.CommitSave, sessionToken, modelDataAccessToken, targetVersion, comment, latestEpisodeGUID, bFirstPassForCreateNewCentral);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return modelIdentity;
        }


        // Return the model's data format version.
        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken)
        {
            // UNKNOWN is both the starting value and what a handled failure returns.
            DataFormatVersion dataFormatVersion = DataFormatVersion.UNKNOWN;

            try
            {
                dataFormatVersion = Retry.FuncWith1Params(DataStorageDataClientImplementation.ModelDataFormatVersion, sessionToken);
            }

            catch (Exception e)
            {
                handleException(e, sessionToken);
            }

            return dataFormatVersion;
        }

        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken, string localServer)
        {
            DataFormatVersion dataFormatVersion = DataFormatVersion.UNKNOWN;

            // A null or empty localServer uses the overload without a server. Otherwise the server
            // is passed along, and the same UNKNOWN fallback applies.
            if (string.IsNullOrEmpty(localServer))
            {
                dataFormatVersion = ModelDataFormatVersion(sessionToken);
            }
            else
            {
                try
                {
                    dataFormatVersion = Retry.FuncWith2Params(DataStorageDataClientImplementation.ModelDataFormatVersion, sessionToken, localServer);
                }
                catch (Exception e)
                {
                    handleException(e, sessionToken);
                }
            }
            
            return dataFormatVersion;
        }

    }
}
