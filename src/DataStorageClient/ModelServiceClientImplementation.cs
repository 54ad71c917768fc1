/*
 * Wraps the remote model service in static calls for reading and writing model data, asking for
 * and giving up permissions, and checking model status. Each public method builds its request from
 * the session token, gets a service proxy for that token's host node, makes one call and hands
 * back the result or a deserialized payload. A set of private helpers picks the proxy kind, and
 * each one updates the OAuth header for the endpoint before returning its proxy. Reads run from
 * BeginReadData through ReadData or GetDataURI to EndReadData, and writes run from BeginWriteData
 * through WriteData to CommitWriteData or AbortWriteData, with the access token from the begin
 * call passed to every later step. The only shared state is two record sizes that are measured
 * once and then reused to estimate payload size when choosing between a buffered and a streamed
 * proxy.
 */
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using Autodesk.Bcg;
using Autodesk.Bcg.Caching;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DataStorageClient.Result;

namespace DataStorageClient
{
    public static class ModelServiceClientImplementation
    {
        /// <summary>
        /// Largest estimated permission payload, in bytes, that GetPermissionProxy still sends
        /// through a buffered proxy: 655360 bytes is 640 × 1024, so 640 KiB; any estimate above it
        /// gets a streamed proxy.
        /// </summary>
        public const long safeBufferSize = 655360L;
        /// <summary>
        /// Serialized size of one workset permission record, filled in on the first call to
        /// GetWorksetPermissionRecordSize; zero means it has not been measured yet.
        /// </summary>
        private static long worksetPermissionRecordSize = 0L;
        /// <summary>
        /// Serialized size of one element permission record, filled in on the first call to
        /// GetElementPermissionRecordSize; zero means it has not been measured yet.
        /// </summary>
        private static long elementPermissionRecordSize = 0L;

        public static ModelDataResourceMap BeginReadData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion, ModelVersion requestedToModelVersion, out ModelDataAccessToken dataAccessToken, out bool bPossibleConflictsExist, ReadDataOption readDataOption, bool useStreamProxy)
        {
            // The caller's flag picks the transport: a streamed proxy when useStreamProxy is true,
            // a buffered proxy otherwise; both point at the same host node.
            IClientProxy<IModelService> proxy = useStreamProxy ? GetStreamedProxy(serviceModelSessionToken) : GetBufferedProxy(serviceModelSessionToken);
            IModelService readProxy = proxy.Proxy;
            // Returns the resource map together with the data access token and the conflict flag
            // through out parameters, and that token must be passed to ReadData, GetDataURI and
            // EndReadData.
            return readProxy.BeginReadData(serviceModelSessionToken, localModelVersion, requestedToModelVersion, out dataAccessToken, out bPossibleConflictsExist, readDataOption);
        }

        public static void ReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfoToRead, string strLocalDataFile)
        {
            DataStorageClientUtils.LogMessage("Starting download of " + strLocalDataFile);
            // FileMode.Create truncates any existing file at this path, so a failed download
            // leaves a partial or empty file behind, not the old contents.
            using (FileStream fileStream = new FileStream(strLocalDataFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                ReadDataRequestMessage readDataRequestMessage = new ReadDataRequestMessage() { SessionToken = serviceModelSessionToken, DataAccessToken = dataAccessToken, ResourceInfoToRead = resourceInfoToRead };

                IClientProxy<IModelService> proxy = GetRoutedProxy(serviceModelSessionToken);
                IModelService readProxy = proxy.Proxy;
                ReadDataResponseMessage readDataResponseMessage = readProxy.ReadData(readDataRequestMessage);

                // The response message is disposed once its stream has been fully copied into the
                // local file.
                using (readDataResponseMessage)
                {
                    readDataResponseMessage.Stream.CopyTo(fileStream);
                    DataStorageClientUtils.LogMessage("Ended download of " + strLocalDataFile);
                }

                fileStream.Close();
            }
        }

        public static Uri GetDataURI(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfoToRead)
        {
            Uri uri = null;

            DataStorageClientUtils.LogMessage("Starting GetDataURI of " + resourceInfoToRead.ToString());

            // The fast proxy is built with caching off by default, and it is disposed when this
            // block ends, so each call creates and releases its own proxy.
            using (IClientProxy<IModelService> proxy = GetFastProxy(serviceModelSessionToken))
            {
                IModelService readProxy = proxy.Proxy;

                uri = readProxy.GetDataURI(serviceModelSessionToken, dataAccessToken, resourceInfoToRead);
            }

            DataStorageClientUtils.LogMessage("Ended GetDataURI of " + resourceInfoToRead.ToString());

            return uri;
        }

        public static Dictionary<string, Uri> GetDataURIsList(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, List<ModelDataResourceInfo> resourceInfosToRead)
        {
            Dictionary<string, Uri> uris = new Dictionary<string, Uri>();
            foreach (ModelDataResourceInfo resourceInfo in resourceInfosToRead)
            {
                // Builds the key as revision, resource number and resource type joined by pipes,
                // so revision 3, number 12 and type T give "3|12|T"; two infos with the same three
                // values share a key, and the later URI overwrites the earlier one.
                uris[resourceInfo.Revision + "|" + resourceInfo.ResourceId.ResourceNumber + "|" + resourceInfo.ResourceId.ResourceType] = GetDataURI(serviceModelSessionToken, dataAccessToken, resourceInfo);
            }
            return uris;
        }

        public static void EndReadData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, Guid clientModelGuid)
        {
            IClientProxy<IModelService> proxy = GetBufferedProxy(serviceModelSessionToken);
            IModelService endReadProxy = proxy.Proxy;
            endReadProxy.EndReadData(serviceModelSessionToken, dataAccessToken, clientModelGuid);
        }

        public static ModelDataAccessToken BeginWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localBaseInfo, VersionNumber targetVersion)
        {
            IClientProxy<IModelService> proxy = GetRoutedProxy(serviceModelSessionToken);
            IModelService beginWriteProxy = proxy.Proxy;
            // The access token returned here identifies the write session, and it must be passed
            // to WriteData and then to either CommitWriteData or AbortWriteData.
            return beginWriteProxy.BeginWriteData(serviceModelSessionToken, localBaseInfo, targetVersion);
        }

        public static void WriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceId resourceIdToWrite, ModelDataResourceWriteAction modelDataResourceWriteAction, string strLocalDataFile, string modelDataResourceFileName)
        {
            Stream readStream = null;
            // A DELETED action needs no file contents, so strLocalDataFile is opened only for
            // other actions, and it must exist and be readable for them.
            if (modelDataResourceWriteAction != ModelDataResourceWriteAction.DELETED)
            {
                readStream = File.Open(strLocalDataFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            }
            else
            {
                // An empty memory stream stands in for deleted resources, so the request carries a
                // ContentLength of 0.
                readStream = new MemoryStream();
            }

            using (readStream)
            {
                WriteDataRequestMessage writeDataRequestMessage = new WriteDataRequestMessage()
                {
                    SessionToken = serviceModelSessionToken,
                    DataAccessToken = dataAccessToken,
                    ResourceIdToWrite = resourceIdToWrite,
                    ResourceWriteAction = modelDataResourceWriteAction,
                    ModelDataResourceFileName = modelDataResourceFileName,
                    Stream = readStream,
                    ContentLength = readStream.Length
                };

                IClientProxy<IModelService> proxy = GetRoutedProxy(serviceModelSessionToken);
                IModelService writeProxy = proxy.Proxy;
                writeProxy.WriteData(writeDataRequestMessage);

                readStream.Close();
            }
        }

        /// <summary>
        /// Despite its name, this overload uploads nothing; it sends the resource's identity, file
        /// name and size and returns the credentials the caller needs to write the data itself.
        /// </summary>
        public static DataWritingCredentials WriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceId resourceId, ModelDataResourceWriteAction resourceWriteAction, string resourceFileName, long resourceSize)
        {
            DataWritingCredentials credentials = null;
            IClientProxy<IModelService> proxy = GetBufferedProxy(serviceModelSessionToken);
            IModelService writeProxy = proxy.Proxy;

            credentials = writeProxy.GetDataWritingCredentials(serviceModelSessionToken, dataAccessToken, resourceId, resourceFileName, resourceSize, resourceWriteAction);
            return credentials;
        }

        public static DataWritingCredentials GetWriteDataCredentials(ServiceModelSessionToken serviceModelSessionToken)
        {
            // The cache key is the model identity GUID in string form, so every session token for
            // the same model identity shares one cached credentials entry.
            string identityId = serviceModelSessionToken.ModelIdentity.IdentityGUID.GUID.ToString();
            IObjectCache cache = Autodesk.Bcg.ApplicationServices.Instance.Container.Resolve<IObjectCache>();
            // A missing cache and a cache miss are handled the same way: both fall through to a
            // server request.
            DataWritingCredentials result = cache == null ? null : cache.Get(identityId) as DataWritingCredentials;
            if (result == null)
            {
                IClientProxy<IModelService> proxy = GetBufferedProxy(serviceModelSessionToken);
                IModelService writeProxy = proxy.Proxy;
                result = writeProxy.GetWriteDataCredentials(serviceModelSessionToken);
                if (cache != null)
                {
                    // The entry expires at the credentials' own Expiration time, and this method
                    // returns the freshly fetched credentials even when another entry was already
                    // in the cache for this key.
                    cache.AddOrGetExisting(identityId, result, result.Expiration);
                }
            }
            return result;
        }

        public static bool CheckForPreemptiveCommit(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken)
        {
            IClientProxy<IModelService> proxy = GetBufferedProxy(serviceModelSessionToken);
            IModelService checkProxy = proxy.Proxy;
            return checkProxy.CheckForPreemptiveCommit(serviceModelSessionToken, dataAccessToken);
        }

        /// <summary>
        /// This overload commits with an explicit list of written resources through a buffered
        /// proxy, unlike the four-argument overload below, which sends a
        /// CommitWriteDataRequestMessage through a streamed proxy.
        /// </summary>
        public static ModelIdentity CommitWriteData(ServiceModelSessionToken smsToken, ModelDataAccessToken mdaToken, ModelVersion newVersion, string comment, IList<ModelDataResource> resources)
        {
            IClientProxy<IModelService> proxy = GetBufferedProxy(smsToken);
            IModelService commitWriteProxy = proxy.Proxy;
            CommitWriteDataRequest req = new CommitWriteDataRequest()
            {
                SessionToken = smsToken,
                DataAccessToken = mdaToken,
                LocalNewModelVersion = newVersion,
                Comment = comment,
                Resources = resources
            };
            CommitWriteDataResponse response = commitWriteProxy.CommitWrite(req);
            return response.ModelIdentity;
        }

        public static void AbortWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken)
        {
            IClientProxy<IModelService> proxy = GetRoutedProxy(serviceModelSessionToken);
            // Ends a write session without committing, and it needs the same access token that
            // BeginWriteData returned.
            AbortWriteDataRequestMessage abortWriteDataRequestMessage = new AbortWriteDataRequestMessage() { SessionToken = serviceModelSessionToken, DataAccessToken = dataAccessToken };

            IModelService writeProxy = proxy.Proxy;
            writeProxy.AbortWriteData(abortWriteDataRequestMessage);
        }

        /// <summary>
        /// Commits the write session on the streamed (routed) proxy and returns the model identity
        /// reported by the server.
        /// </summary>
        public static ModelIdentity CommitWriteData(ServiceModelSessionToken serviceModelSessionToken, ModelDataAccessToken dataAccessToken, ModelVersion newModelVersion, string strComment)
        {
            IClientProxy<IModelService> proxy = GetRoutedProxy(serviceModelSessionToken);
            CommitWriteDataRequestMessage commitWriteDataRequestMessage = new CommitWriteDataRequestMessage() { SessionToken = serviceModelSessionToken, DataAccessToken = dataAccessToken, LocalNewModelVersion = newModelVersion, Comment = strComment };

            IModelService writeProxy = proxy.Proxy;
            return writeProxy.CommitWriteData(commitWriteDataRequestMessage).ModelIdentity;
        }

        public static void TimingLog(ServiceModelSessionToken serviceModelSessionToken, double time, string logString)
        {
            IClientProxy<IModelService> clientProxy = GetRoutedProxy(serviceModelSessionToken);
            // Fire-and-forget: the log call runs on a thread-pool task, so this method returns
            // before the server has received the timing entry.
            Task.Factory.StartNew(() => clientProxy.Proxy.TimingLog(time, logString))
                .ContinueWith(
                    (task) =>
                    {
                        // The flags make this continuation run only when the task faulted, and
                        // reading Exception marks the fault as observed, so a failed log call goes
                        // no further.
                        AggregateException ae = task.Exception;
                    },
                    TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion
                );
        }

        public static PermissionsRelinquishUpdateData RelinquishPermissions(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion, PermissionsTransactionId basePermTransactionId, RelinquishPermissionsOperationData relinquishPermissionsData)
        {
            // The proxy kind depends on the base transaction's validity and on the estimated
            // payload size; see GetPermissionProxy.
            IClientProxy<IModelService> proxy = GetPermissionProxy(serviceModelSessionToken, basePermTransactionId, EstimateRelinquishPermissionDataSize(relinquishPermissionsData));
            IModelService relinquishPermissionsProxy = proxy.Proxy;

            RelinquishPermissionsRequestMessage relinquishPermissionsDataRequestMessage = new RelinquishPermissionsRequestMessage() { SessionToken = serviceModelSessionToken, LocalModelVersion = localModelVersion, BasePermTransactionId = basePermTransactionId, RelinquishPermissionsData = relinquishPermissionsData };

            PermissionsRelinquishUpdateData result = new PermissionsRelinquishUpdateData();
            using (PermissionsUpdatesResponseMessage response = relinquishPermissionsProxy.RelinquishPermissions(relinquishPermissionsDataRequestMessage))
            {
                // Decodes the response with UTF-16 (Encoding.Unicode), which governs how any
                // strings are read, so it must match the encoding the server wrote with.
                using (var targetStream = new BinaryReader(response.PermissionsUpdatesData, System.Text.Encoding.Unicode))
                {
                    // Fills the pre-created result object from the response stream; the reader and
                    // the response stream are then closed before the response itself is disposed.
                    result.deserialize(targetStream);
                    targetStream.Close();
                    response.PermissionsUpdatesData.Close();
                }
            }
            return result;
        }

        public static PermissionsWorksetsUpdateData CheckoutAndRelinquishWorksets(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion, PermissionsTransactionId basePermTransactionId, CheckoutAndRelinquishWorksetsData worksetsData)
        {
            // The estimate counts workset records for both checkouts and relinquishes, plus
            // element records for elements that keep their permissions.
            IClientProxy<IModelService> proxy = GetPermissionProxy(serviceModelSessionToken, basePermTransactionId, EstimateCheckoutAndRelinquishWorksetsDataSize(worksetsData));
            IModelService relinquishCheckoutWorksetsProxy = proxy.Proxy;

            CheckoutAndRelinquishWorksetsRequestMessage checkoutAndRelinquishWorksetsRequestMessage = new CheckoutAndRelinquishWorksetsRequestMessage() { SessionToken = serviceModelSessionToken, LocalModelVersion = localModelVersion, BasePermTransactionId = basePermTransactionId, WorksetsData = worksetsData };

            PermissionsWorksetsUpdateData result = new PermissionsWorksetsUpdateData();
            using (CheckoutAndRelinquishWorksetsResponseMessage response = relinquishCheckoutWorksetsProxy.CheckoutAndRelinquishWorksets(checkoutAndRelinquishWorksetsRequestMessage))
            {
                using (var targetStream = new BinaryReader(response.PermissionsWorksetsUpdateData, System.Text.Encoding.Unicode))
                {
                    // Reads the worksets update payload into the result with the same UTF-16
                    // decoding used by the other permission calls.
                    result.deserialize(targetStream);
                    targetStream.Close();
                    response.PermissionsWorksetsUpdateData.Close();
                }
            }
            return result;
        }

        public static PermissionsRequestsUpdateData GrantDenyRetractEditingRequests(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion, PermissionsTransactionId basePermTransactionId, EditingRequestsData requestsData)
        {
            // Only the number of elements to grant feeds the size estimate, so deny and retract
            // entries never push this call onto a streamed proxy.
            IClientProxy<IModelService> proxy = GetPermissionProxy(serviceModelSessionToken, basePermTransactionId, EstimateGrantDenyRetractEditingRequestsDataSize(requestsData));
            IModelService editingRequestsProxy = proxy.Proxy;

            GrantDenyRetractEditingRequestsRequestMessage grantDenyRetractEditingRequestsRequestMessage = new GrantDenyRetractEditingRequestsRequestMessage() { SessionToken = serviceModelSessionToken, LocalModelVersion = localModelVersion, BasePermTransactionId = basePermTransactionId, RequestsData = requestsData };

            PermissionsRequestsUpdateData result = new PermissionsRequestsUpdateData();
            using (GrantDenyRetractEditingRequestsResponseMessage response = editingRequestsProxy.GrantDenyRetractEditingRequests(grantDenyRetractEditingRequestsRequestMessage))
            {
                using (var targetStream = new BinaryReader(response.PermissionsRequestsUpdateData, System.Text.Encoding.Unicode))
                {
                    // Reads the requests update payload into the result; the stream is closed once
                    // deserialization finishes.
                    result.deserialize(targetStream);
                    targetStream.Close();
                    response.PermissionsRequestsUpdateData.Close();
                }
            }
            return result;
        }

        public static ReadAllPermissionsUpdatesResult readAllPermissionsUpdates(ServiceModelSessionToken serviceModelSessionToken, PermissionsTransactionId localTransId, ModelVersion localModelVersion, bool useStreamProxy, bool useCacheProxy, bool noWaitOnContention)
        {
            ReadAllPermissionsUpdatesRequestMessage readAllPermissionsUpdatesRequestMessage = new ReadAllPermissionsUpdatesRequestMessage()
            {
                SessionToken = serviceModelSessionToken,
                LocalTransId = localTransId,
                LocalModelVersion = localModelVersion,
                NoWaitOnContention = noWaitOnContention
            };

            // Unlike the permission-changing calls, this read picks its transport from the
            // caller's flag and not from a size estimate.
            IClientProxy<IModelService> proxy = null;
            if (useStreamProxy)
            {
                proxy = GetStreamedProxy(serviceModelSessionToken, useCacheProxy);
            }
            else
            {
                proxy = GetBufferedProxy(serviceModelSessionToken, useCacheProxy);
            }

            // A proxy taken with caching on is left undisposed after the call, while a non-cached
            // proxy is disposed by the using block once the result is built.
            if (useCacheProxy)
            {
                return ReadAllPermissionUpdatesFromServer(proxy.Proxy, readAllPermissionsUpdatesRequestMessage);
            }
            else
            {
                using (proxy)
                {
                    return ReadAllPermissionUpdatesFromServer(proxy.Proxy, readAllPermissionsUpdatesRequestMessage);
                }
            }
        }

        public static Boolean checkoutElements(ServiceModelSessionToken serviceModelSessionToken, PermissionsTransactionId basePermTransactionId, List<KingElementSnapshot> toCheckoutElements, Boolean bPreCheckout, Boolean bPlaceRequest, ModelVersion localModelVersion, out PermissionsElementCheckoutUpdateData permissionsUpdateData)
        {
            permissionsUpdateData = null;
            int numberOfElements = toCheckoutElements.Count;
            // The payload estimate is the element count times one element record size; for
            // example, if a record measured 400 bytes, 2000 elements give 800000 bytes, which is
            // over 655360, so a streamed proxy is used, while 1000 elements give 400000 bytes and
            // a buffered proxy.
            IClientProxy<IModelService> proxy = GetPermissionProxy(serviceModelSessionToken, basePermTransactionId, numberOfElements * GetElementPermissionRecordSize());
            IModelService checkoutProxy = proxy.Proxy;

            using (MemoryStream stream = new MemoryStream())
            {
                // The final true leaves the memory stream open after the writer closes, because
                // the stream is still sent as the request body.
                using (var targetStream = new BinaryWriter(stream, System.Text.Encoding.Unicode, true))
                {
                    foreach (KingElementSnapshot elementSnapshot in toCheckoutElements)
                    {
                        // Writes the snapshots one after another in list order, with no count
                        // prefix written here.
                        elementSnapshot.serialize(targetStream);
                    }
                    targetStream.Close();
                }
                // Rewinds to the start, because after writing the position sits at the end and the
                // request would otherwise read no element data.
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                CheckoutElementsRequestMessage checkoutElementsRequestMessage = new CheckoutElementsRequestMessage() { SessionToken = serviceModelSessionToken, BasePermTransactionId = basePermTransactionId, ToCheckoutElementsData = stream, PreCheckout = bPreCheckout, PlaceRequest = bPlaceRequest, LocalModelVersion = localModelVersion };

                Boolean checkedOut = false;
                using (CheckoutElementsResponseMessage response = checkoutProxy.CheckoutElements(checkoutElementsRequestMessage))
                {
                    // The out parameter stays null if the service call throws, and it is set only
                    // once a response has arrived.
                    permissionsUpdateData = new PermissionsElementCheckoutUpdateData();

                    using (var targetStream = new BinaryReader(response.PermissionsUpdatesData, System.Text.Encoding.Unicode))
                    {
                        permissionsUpdateData.deserialize(targetStream);
                        targetStream.Close();
                        response.PermissionsUpdatesData.Close();
                    }

                    // The checkout outcome is read before the response is disposed, and the
                    // permission updates are returned through the out parameter whether or not the
                    // checkout succeeded.
                    checkedOut = response.Checkedout;
                }

                return checkedOut;
            }
        }

        public static Boolean IsUpToDate(ServiceModelSessionToken serviceModelSessionToken, ModelVersion localModelVersion)
        {
            IClientProxy<IModelService> proxy = GetBufferedProxy(serviceModelSessionToken);
            IModelService uptodateProxy = proxy.Proxy;
            return uptodateProxy.IsUpToDate(serviceModelSessionToken, localModelVersion);
        }

        public static RevitServerStorageConfiguration GetRevitServerStorageConfiguration(ServiceModelSessionToken sessionToken)
        {
            IClientProxy<IModelService> proxy = GetBufferedProxy(sessionToken);
            IModelService storageConfigProxy = proxy.Proxy;
            return storageConfigProxy.GetRevitServerStorageConfiguration(sessionToken);
        }

        /// <summary>
        /// Routed calls (ReadData, BeginWriteData, WriteData with a file, AbortWriteData, the
        /// streamed commit and TimingLog) currently go through the streamed proxy with the same
        /// caching default.
        /// </summary>
        private static IClientProxy<IModelService> GetRoutedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache = true)
        {
            return GetStreamedProxy(serviceModelSessionToken, useCache);
        }

        private static IClientProxy<IModelService> GetStreamedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache = true)
        {
            // Resolves the endpoint from the session token's host node, and the OAuth header on
            // that endpoint's streamed action is refreshed before the proxy is obtained, so the
            // next request carries the current header.
            string endpoint = ServerInfo.RevitServerHostNode(serviceModelSessionToken);
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(BasicHttpStreamAction.GetAction(endpoint, false));
            return ProxyProvider.Instance.GetStreamedProxy<IModelService>(endpoint, useCache);
        }

        private static IClientProxy<IModelService> GetBufferedProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache = true)
        {
            // Follows the same steps as the streamed helper, but it updates the header on the
            // buffered action for the endpoint and asks the provider for a buffered proxy.
            string endpoint = ServerInfo.RevitServerHostNode(serviceModelSessionToken);
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(BasicHttpBufferAction.GetAction(endpoint));
            return ProxyProvider.Instance.GetBufferedProxy<IModelService>(endpoint, useCache);
        }

        private static IClientProxy<IModelService> GetFastProxy(ServiceModelSessionToken serviceModelSessionToken, bool useCache = false)
        {
            // Caching defaults to off here, unlike the other helpers, and GetDataURI relies on
            // that by disposing the proxy after each call.
            string endpoint = ServerInfo.RevitServerHostNode(serviceModelSessionToken);
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(BasicHttpFastAction.GetAction(endpoint, false));
            return ProxyProvider.Instance.GetFastProxy<IModelService>(endpoint, useCache);
        }

        private static ReadAllPermissionsUpdatesResult ReadAllPermissionUpdatesFromServer(IModelService proxy, ReadAllPermissionsUpdatesRequestMessage requestMessage)
        {
            using (ReadAllPermissionsUpdatesResponseMessage response = proxy.ReadAllPermissionsUpdates_Stream(requestMessage))
            {
                PermissionsUpdates result = null;
                // When the server sends no permission data, PermissionsUpdates stays null, but
                // LatestTransId is still returned so the caller learns the server's latest
                // transaction.
                if (response.PermissionsUpdatesData != null)
                {
                    result = new PermissionsUpdates();
                    // Uses the same UTF-16 decoding as the other permission responses.
                    using (var targetStream = new BinaryReader(response.PermissionsUpdatesData, System.Text.Encoding.Unicode))
                    {
                        result.deserialize(targetStream);
                        targetStream.Close();
                    }
                }

                return new ReadAllPermissionsUpdatesResult() { PermissionsUpdates = result, LatestTransId = response.LatestTransId };
            }
        }

        /// <summary>
        /// The null checks throw before any proxy is made, and a missing permissions identity or an
        /// invalid transaction id then forces a streamed proxy whatever the size estimate says.
        /// </summary>
        private static IClientProxy<IModelService> GetPermissionProxy(ServiceModelSessionToken serviceModelSessionToken, PermissionsTransactionId permTransactionId, long estimateDataSize, bool useCache = true)
        {
            if (serviceModelSessionToken == null)
            {
                throw new ArgumentNullException("serviceModelSessionToken");
            }
            if (permTransactionId == null)
            {
                throw new ArgumentNullException("permTransactionId");
            }
            if (permTransactionId.PermssionsIdentity == null || permTransactionId.TransactionId == null || !permTransactionId.TransactionId.isValid())
            {
                DataStorageClientUtils.LogMessage("Using streamed proxy instead of buffered because of invalid local permissions cache.");
                return GetStreamedProxy(serviceModelSessionToken, useCache);
            }
            // Uses a strict comparison, so an estimate exactly equal to safeBufferSize still gets
            // a buffered proxy.
            if (estimateDataSize > safeBufferSize)
            {
                DataStorageClientUtils.LogMessage(string.Format("Using streamed proxy instead of buffered because of large amount of permissions: {0}", estimateDataSize));
                return GetStreamedProxy(serviceModelSessionToken, useCache);
            }
            return GetBufferedProxy(serviceModelSessionToken, useCache);
        }

        // Ordinarily, optimizing code by estimating sizes incurs too much overhead. However,
        // since this method is being called upstream for every permission operation, it makes
        // sense to optimize it this way, since the worst case scenario is that we might pick
        // the wrong proxy size.
        private static long EstimateRelinquishPermissionDataSize(RelinquishPermissionsOperationData relinquishPermissionsData)
        {
            // Counts each workset to relinquish at the workset record size, and both the elements
            // to relinquish and the elements keeping permissions at the element record size; for
            // example, with workset records of 300 bytes and element records of 400 bytes, 2
            // worksets and 10 + 5 elements give 600 + 6000 = 6600 bytes.
            return ((GetWorksetPermissionRecordSize() * relinquishPermissionsData.WorksetsToRelinquishCount)
                + (GetElementPermissionRecordSize() * (relinquishPermissionsData.ElementsToRelinquishCount
                + relinquishPermissionsData.ElementsToKeepPermissions.Count)));
        }

        // Ordinarily, optimizing code by estimating sizes incurs too much overhead. However,
        // since this method is being called upstream for every permission operation, it makes
        // sense to optimize it this way, since the worst case scenario is that we might pick
        // the wrong proxy size.
        private static long EstimateCheckoutAndRelinquishWorksetsDataSize(CheckoutAndRelinquishWorksetsData checkoutAndRelinquishWorksetsData)
        {
            // Counts the worksets being checked out and those being relinquished at the workset
            // record size, plus the elements keeping permissions at the element record size.
            return (GetWorksetPermissionRecordSize() * (checkoutAndRelinquishWorksetsData.WorksetsToCheckout.Count + checkoutAndRelinquishWorksetsData.WorksetsToRelinquish.Count)
            + (GetElementPermissionRecordSize() * checkoutAndRelinquishWorksetsData.ElementsToKeepPermissions.Count));
        }

        // Ordinarily, optimizing code by estimating sizes incurs too much overhead. However,
        // since this method is being called upstream for every permission operation, it makes
        // sense to optimize it this way, since the worst case scenario is that we might pick
        // the wrong proxy size.
        private static long EstimateGrantDenyRetractEditingRequestsDataSize(EditingRequestsData editingRequestsData)
        {
            // An empty grant list gives zero, which never exceeds the buffer limit.
            return GetElementPermissionRecordSize() * editingRequestsData.ElemCountToGrant;
        }

        private static long GetWorksetPermissionRecordSize()
        {
            // Zero doubles as the "not yet measured" marker; the size is measured once from a
            // record holding an invalid workset id and default info, then reused by every later
            // estimate.
            if (worksetPermissionRecordSize == 0L)
            {
                PermissionRecord permissionRecord = new PermissionRecord(WorksetPermissionId.Invalid, new WorksetPermissionInfo());
                worksetPermissionRecordSize = GetSerializedSize(permissionRecord);
            }
            return worksetPermissionRecordSize;
        }

        private static long GetElementPermissionRecordSize()
        {
            if (elementPermissionRecordSize == 0L)
            {
                // Measures a record with a default element id and default extended info; the real
                // records may differ in size, so estimates built on it are approximate.
                PermissionRecord permissionRecord = new PermissionRecord(new ElementPermissionId(), new ElementPermissionInfoExt());
                elementPermissionRecordSize = GetSerializedSize(permissionRecord);
            }
            return elementPermissionRecordSize;
        }

        private static long GetSerializedSize(PermissionRecord permissionRecord)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The size is the length of the record's DataContractSerializer XML in a memory
                // stream, read while the stream is still open.
                DataContractSerializer dcs = new DataContractSerializer(typeof(PermissionRecord));
                dcs.WriteObject(stream, permissionRecord);
                return stream.Length;
            }
        }
    }
}
