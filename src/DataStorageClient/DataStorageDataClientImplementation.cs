/*
 * Client operations for models held in cloud data storage, each of which obtains an IModelService
 * proxy for a target node and forwards one request. Calls that take a model session token and move
 * data go through GetRoutedProxy, which resolves the node from the token and returns a streamed
 * proxy. The other calls use a buffered proxy for a node they are given or resolve themselves.
 * Every proxy request first passes the node's HTTP action to the OAuth header updater. BeginSave
 * returns the ModelDataAccessToken that UploadFile and CommitSave take as input. Locking and some
 * path checks return fixed values without calling the service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.IO;

using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using RSCloudClient;

namespace DataStorageClient
{
    public static class DataStorageDataClientImplementation
    {
        /// <summary>
        /// Sends a local file in one synchronous request on a routed streamed proxy. Returns true
        /// only when the response holds a non-empty FileId and false otherwise. Service errors
        /// propagate as exceptions.
        /// </summary>
        public static bool UploadFile(ServiceModelSessionToken sessionToken,
                                      ModelDataAccessToken dataAccessToken,
                                      string strLocalSrcFile,
                                      string strServerDestFile)
        {

            // The stream stays open until the using block ends, which is after SynchronousUpload
            // has returned, so it must not be disposed before that call finishes.
            using (FileStream stream = File.Open(strLocalSrcFile, FileMode.Open, FileAccess.Read))
            {
                // Only the last path segment is sent. For example, a destination of
                // folder/sub/data.bin gives the application id data.bin.
                string strAppId = Path.GetFileName(strServerDestFile);

                // For some streams like memory streams, we cannot query the length
                // Which is not good, because revit client needs a content length
                // So, currently, just put a value to it 
                long nLength = (stream.CanSeek) ? stream.Length : 1;

                // The scoping id is the model identity GUID taken from the session token, and the
                // attributes are sent as an empty dictionary.
                SynchronousFileUploadRequestMessage synchronousFileUploadMessage = new SynchronousFileUploadRequestMessage
                                                                                       {
                                                                                           SessionToken = sessionToken,
                                                                                           DataAccessToken = dataAccessToken,
                                                                                           ApplicationId = strAppId,
                                                                                           ScopingId = sessionToken.ModelIdentity.IdentityGUID.GUID.ToString(),
                                                                                           Attributes = new Dictionary<string, object>(),
                                                                                           ContentLength = nLength,
                                                                                           Stream = stream
                                                                                       };

                IClientProxy<IModelService> proxy = GetRoutedProxy(sessionToken);
                IModelService serviceProxy = proxy.Proxy;

                DataStorageClientUtils.LogMessage("About to upload file: " + strAppId);
                var syncResponse = serviceProxy.SynchronousUpload(synchronousFileUploadMessage);

                // A response with a null or empty FileId falls through to return false after the
                // stream has been disposed.
                if (!string.IsNullOrEmpty(syncResponse.FileId))
                {
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Uses the cached routed proxy and returns whatever performDownload gives. As written
        /// here, performDownload throws NotSupportedException, which reaches the caller unchanged.
        /// </summary>
        public static bool DownloadFile(ServiceModelSessionToken sessionToken,
                                        string strServerSrcFile,
                                        string strLocalDestFile,
                                        EpisodeGuid creationDate)
        {
            bool success = false; 

            IClientProxy<IModelService> proxy = GetRoutedProxy(sessionToken);
            IModelService serviceProxy = proxy.Proxy;
            success = performDownload(ref serviceProxy, sessionToken, strServerSrcFile, strLocalDestFile, creationDate);

            return success;
        }

        /// <summary>
        /// Similar to DownloadFile, except that a private proxy is created then disposed.
        /// This is useful in cases, like when downloading streams, when the existing cached proxies cause problems.
        /// </summary>
        public static bool DownloadFileWithPrivateProxy(ServiceModelSessionToken token,
                                        string sourceFile,
                                        string targetFile,
                                        EpisodeGuid creationDate)
        {
            bool success;

            try
            {
                // Passes useCache false. The using block disposes the returned proxy when the
                // download ends, whether it returns or throws.
                using (IClientProxy<IModelService> proxy = GetRoutedProxy(token, false))
                {
                    IModelService serviceProxy = proxy.Proxy;
                    success = performDownload(ref serviceProxy, token, sourceFile, targetFile, creationDate);
                }
                return success;
            }
            catch (Exception e)
            {
                // Only the message is logged. The bare throw keeps the original exception and its
                // stack, and the proxy has already been disposed by the time this runs.
                DataStorageClientUtils.LogMessage(e.Message);
                throw;
            }
        }

        public static bool ListSubFoldersAndModels(ServiceSessionToken sessionToken, string targetNode, string relativeFolderPath, out ArrayList subFolderList, out ArrayList modelList)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resolves the node with the same RevitServerHostNode(token, false) call the routed
        /// proxies use, then returns the service's answer without a retry.
        /// </summary>
        public static bool ModelExists(ServiceModelSessionToken sessionToken)
        {
            bool ret = false;

            string targetNode = ServerInfo.RevitServerHostNode(sessionToken, false);
            IClientProxy<IModelService> proxy = GetBufferedProxy(targetNode);
            IModelService serviceProxy = proxy.Proxy;
            ret = serviceProxy.ModelExists(sessionToken);

            return ret;
        }

        /// <summary>
        /// Checks a model path, not a token-bound model, on the node the caller names.
        /// </summary>
        public static bool ModelExists(ServiceSessionToken sessionToken, string targetNode, string strModelPath)
        {
            bool ret = false;

            IClientProxy<IModelService> proxy = GetBufferedProxy(targetNode);
            IModelService serviceProxy = proxy.Proxy;
            ret = serviceProxy.ModelExists(sessionToken, strModelPath);

            return ret;
        }

        /// <summary>
        /// Treats the model as existing when LocateModel returns a non-empty location. A
        /// ModelMissingFault returns false at once, and a ProxyGenerationException is retried once
        /// after a pause.
        /// </summary>
        public static bool ModelExists(ServiceModelSessionToken sessionToken, string targetNode)
        {
            // If the model location can not be found, then it does not exist
            var strModelLocation = string.Empty;

            var count = 0;
            var maxRetries = 1;  // Number of retries
            // Trace: the first pass tests 0 <= 1 and sets count to 1. A ProxyGenerationException
            // then sleeps and continues. The second pass tests 1 <= 1 and sets count to 2, and a
            // second failure breaks out. That makes at most two attempts about one second apart.
            while (count++ <= maxRetries)
            {
                try
                {
                    strModelLocation = LocateModel(sessionToken, targetNode);
                }
                catch (System.ServiceModel.FaultException<ModelMissingFault>) { return false; }
                catch (Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions.ProxyGenerationException)
                {
                    // See if retry handling is specifically needed
                    if (count <= maxRetries)
                    {
                        // The pause only happens between the first and second attempt. The last
                        // failure exits without sleeping.
                        System.Threading.Thread.Sleep(1000); // Wait 1 second to retry
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                // A successful lookup leaves the loop at once, even when the returned location is
                // empty.
                break;
            }

            // Reached after a success or after the second ProxyGenerationException, which leaves
            // the location empty and so returns false. Any other exception from LocateModel
            // propagates out of the loop.
            if (string.IsNullOrEmpty(strModelLocation))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Answers true for any folder without contacting the service.
        /// </summary>
        public static bool FolderExists(ServiceSessionToken sessionToken, string targetNode, string strFolderPath)
        {
            return true;
        }

        public static VersionNumber LatestStreamVersion(ServiceModelSessionToken sessionToken, string strStreamName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Answers true for any path without contacting the service, so invalid paths are only
        /// caught by later service calls.
        /// </summary>
        public static bool IsValidServerModelPath(ServiceSessionToken sessionToken, string targetNode, string strModelPath)
        {
            return true;
        }

        /// <summary>
        /// Passes bUsedForAccess straight to the service on a buffered proxy for the given node and
        /// returns its ModelIdentity unchanged.
        /// </summary>
        public static ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string targetNode, string modelPath, bool bUsedForAccess)
        {
            ModelIdentity modelIdentity;

            IClientProxy<IModelService> proxy = GetBufferedProxy(targetNode);
            IModelService serviceProxy = proxy.Proxy;
            modelIdentity = serviceProxy.IdentifyModel(sessionToken, modelPath, bUsedForAccess);

            return modelIdentity;
        }

        public static string LocateModel(ServiceModelSessionToken sessionToken)
        {
            // If the model location is already known, use it
            // otherwise locate the model by querying the head server
            string targetNode = ServerInfo.RevitServerHostNode(sessionToken, true);

            return LocateModel(sessionToken, targetNode);
        }

        /// <summary>
        /// ModelExists(token, node) calls this and reads a ModelMissingFault from it as proof that
        /// the model is absent.
        /// </summary>
        public static string LocateModel(ServiceModelSessionToken sessionToken, string targetNode)
        {
            string modelLocation = string.Empty;

            IClientProxy<IModelService> proxy = GetBufferedProxy(targetNode);
            IModelService serviceProxy = proxy.Proxy;
            modelLocation = serviceProxy.LocateModel(sessionToken);

            return modelLocation;
        }

        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            // The creation date is always EpisodeGuid.Invalid, so callers get no episode to
            // compare against.
            creationDate = EpisodeGuid.Invalid;

            // No explicit lock is required for cloud model, return OK directly
            return LockStatus.OK;
        }

        /// <summary>
        /// Behaves exactly like the overload without localServer; that argument is not consulted.
        /// </summary>
        public static LockStatus LockData(ServiceModelSessionToken sessionToken, uint lockOptions, string localServer, ModelVersion localModelVersion, out EpisodeGuid creationDate)
        {
            creationDate = EpisodeGuid.Invalid;

            // No explicit lock is required for cloud model, return OK directly
            return LockStatus.OK;
        }

        /// <summary>
        /// Both UnlockData overloads return DoubleUnlock without contacting the service, consistent
        /// with LockData never taking a lock.
        /// </summary>
        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken)
        {
            return LockStatus.DoubleUnlock;
        }

        public static LockStatus UnlockData(ServiceModelSessionToken sessionToken, string localServer)
        {
            return LockStatus.DoubleUnlock;
        }

        /// <summary>
        /// Reports the model as locked for every token, which pairs with LockData always answering
        /// OK.
        /// </summary>
        public static bool IsDataLocked(ServiceModelSessionToken sessionToken)
        {
            // No explicit lock is required for cloud model, return true directly.
            return true;
        }

        /// <summary>
        /// Sends the liveness check over a buffered proxy, so it also passes through the OAuth
        /// header update first.
        /// </summary>
        public static bool IsServiceAlive(string targetNode)
        {
            IClientProxy<IModelService> proxy = GetBufferedProxy(targetNode);
            IModelService serviceProxy = proxy.Proxy;

            return serviceProxy.IsServiceAlive();
        }

        /// <summary>
        /// The node is ModelLocation.CentralServer from the token, not the resolved host node, so
        /// the token must already carry a model location.
        /// </summary>
        public static ModelIdentity CreateModel(ServiceModelSessionToken sessionToken,
                                                string modelPath,
                                                ProductReleaseVersion productReleaseVersion,
                                                DataFormatVersion dataFormatVersion,
                                                PermissionsFormatVersion permissionsFormatVersion)
        {
            ModelIdentity modelIdentity;

            IClientProxy<IModelService> proxy = GetBufferedProxy(sessionToken.ModelLocation.CentralServer);
            IModelService serviceProxy = proxy.Proxy;
            modelIdentity = serviceProxy.CreateModel(sessionToken, modelPath, productReleaseVersion, dataFormatVersion, permissionsFormatVersion);

            return modelIdentity;
        }

        public static bool UpgradeModel(ServiceModelSessionToken sessionToken, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion)
        {
            return false;
        }

        /// <summary>
        /// A fixed limit that depends on neither the token nor the node.
        /// </summary>
        public static int GetMaxModelPathLength(ServiceSessionToken sessionToken, string targetNode)
        {
            return 163;
        }

        /// <summary>
        /// Wraps the target version and the first-pass flag in a SaveRequestMessage on a routed
        /// proxy. Only the data access token from the response is returned.
        /// </summary>
        public static ModelDataAccessToken BeginSave(ServiceModelSessionToken sessionToken,
                                                     VersionNumber targetVersion,
                                                     bool bFirstPassForCreateNewCentral)
        {
            ModelDataAccessToken dataAccessToken;

            SaveRequestMessage request = new SaveRequestMessage();
            request.SessionToken = sessionToken;
            request.TargetVersion = targetVersion;
            request.FirstPassForCreateNewCentral = bFirstPassForCreateNewCentral;

            IClientProxy<IModelService> proxy = GetRoutedProxy(sessionToken);
            IModelService serviceProxy = proxy.Proxy;
            var response = serviceProxy.BeginSave(request);
            dataAccessToken = response.DataAccessToken;

            return dataAccessToken;
        }

        /// <summary>
        /// Sends the data access token from BeginSave together with the version, comment and latest
        /// episode GUID. It returns the model identity from the response.
        /// </summary>
        public static ModelIdentity CommitSave(ServiceModelSessionToken sessionToken,
                                               ModelDataAccessToken dataAccessToken,
                                               VersionNumber targetVersion,
                                               string comment,
                                               EpisodeGuid latestEpisodeGUID,
                                               bool bFirstPassForCreateNewCentral)
        {
            ModelIdentity modelIdentity;


            CommitSaveRequestMessage request;
            request = new CommitSaveRequestMessage();

            request.SessionToken = sessionToken;
            request.TargetVersion = targetVersion;
            request.Comment = comment;
            request.LatestEpisodeGuid = latestEpisodeGUID;
            request.DataAccessToken = dataAccessToken;
            request.FirstPassForCreateNewCentral = bFirstPassForCreateNewCentral;


            IClientProxy<IModelService> proxy = GetRoutedProxy(sessionToken);
            IModelService serviceProxy = proxy.Proxy;
            // If CommitSave throws, the tracking activity below is never sent. Its context is
            // TOUCH_CONTEXT filled with the project GUID and the model identity GUID.
            CommitSaveResponseMessage response = serviceProxy.CommitSave(request);

            // add PAC client tracking
            PacClient.Instance.SendActivity(PacClient.TOUCH_EVENT,
                                            string.Format(PacClient.TOUCH_CONTEXT, sessionToken.ProjectGUID, sessionToken.ModelIdentity.IdentityGUID.GUID.ToString()));

            modelIdentity = response.ModelIdentity;

            return modelIdentity;
        }

        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken)
        {
            DataFormatVersion modelDataFormatVersion;

            string targetNode = ServerInfo.RevitServerHostNode(sessionToken, false);
            IClientProxy<IModelService> proxy = GetBufferedProxy(targetNode);
            IModelService serviceProxy = proxy.Proxy;
            modelDataFormatVersion = serviceProxy.ModelDataFormatVersion(sessionToken);

            return modelDataFormatVersion;
        }

        public static DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken, string localServer)
        {
            DataFormatVersion modelDataFormatVersion = DataFormatVersion.Invalid;

            string targetNode = ServerInfo.RevitServerHostNode(sessionToken, false);
            IClientProxy<IModelService> proxy = GetBufferedProxy(targetNode);
            IModelService serviceProxy = proxy.Proxy;
            modelDataFormatVersion = serviceProxy.ModelDataFormatVersion(sessionToken);

            return modelDataFormatVersion;
        }

        #region Private Methods

        private static bool performDownload(ref IModelService proxy, ServiceSessionToken sessionToken, string sourceFile, string targetFile, EpisodeGuid creationDate)
        {
            // Cloud models currently do not use this method.  The file is stored in S3 and can be
            // directly downloaded with an http download request. 
            throw new NotSupportedException();
        }

        /// <summary>
        /// Routed proxies use the proxy cache by default. Only DownloadFileWithPrivateProxy asks
        /// for useCache false.
        /// </summary>
        private static IClientProxy<IModelService> GetRoutedProxy(ServiceModelSessionToken serviceModelSessionToken)
        {
            return GetRoutedProxy(serviceModelSessionToken, true);
        }

        private static IClientProxy<IModelService> GetRoutedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache)
        {
            // The node is resolved on every call, so a change in the token's host node is picked
            // up by the next proxy request.
            string targetNode = ServerInfo.RevitServerHostNode(serviceModelSessionToken, false);
            return GetStreamedProxy(targetNode, useCache);
        }

        private static IClientProxy<IModelService> GetStreamedProxy(string targetNode)
        {
            return GetStreamedProxy(targetNode, true);
        }

        /// <summary>
        /// The updater gets the node's stream action and client type 1 before the provider hands
        /// out the proxy. If the update fails, an OAuthConnectionException is thrown and no proxy
        /// is obtained.
        /// </summary>
        private static IClientProxy<IModelService> GetStreamedProxy(string targetNode, bool useCache)
        {
            // Obtain the latest OAuth header
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(BasicHttpStreamAction.GetAction(targetNode, false), 1);

            return ProxyProvider.Instance.GetStreamedProxy<IModelService>(targetNode, useCache);
        }

        private static IClientProxy<IModelService> GetBufferedProxy(string targetNode)
        {
            return GetBufferedProxy(targetNode, true);
        }

        /// <summary>
        /// Same order as the streamed path, but with the node's buffer action. Every buffered call
        /// in this class therefore depends on a successful OAuth update.
        /// </summary>
        private static IClientProxy<IModelService> GetBufferedProxy(string targetNode, bool useCache)
        {
            // Obtain the latest OAuth header
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(BasicHttpBufferAction.GetAction(targetNode), 1);

            return ProxyProvider.Instance.GetBufferedProxy<IModelService>(targetNode, useCache);
        }

        #endregion Private Methods
    }
}
