namespace DataStorageClient
{
    /// <summary>
    /// The data storage permissions client implementation.
    /// </summary>
    public static class DataStoragePermissionsClientImplementation
    {
        /// <summary>
        /// Grant exclusive ownership.
        /// </summary>
        /// <param name="sessionToken"> The session token.</param>
        /// <param name="bReadOnly">if set to <c>true</c> [b read only].</param>
        /// <param name="localModelVersion">The local model version.</param>
        /// <param name="lockTally">The lock tally.</param>
        /// <returns></returns>
        public static Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks.LockStatus lockPermissions(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, bool bReadOnly, 
            Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelVersion localModelVersion, out uint lockTally)
        {
            // The tally is always reported as zero and the call always succeeds, whatever the
            // token, read-only flag or local version; callers never see contention from this
            // method.
            lockTally = 0;
            return Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks.LockStatus.Outcome_Success;
        }
        /// <summary>
        /// Always reports the lock as released without contacting the service, so unlocking can be
        /// called any number of times, even with no prior lock.
        /// </summary>
        public static Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks.LockStatus unlockPermissions(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken)
        {
            return Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks.LockStatus.Outcome_LockReleased;
        }
        /// <summary>
        /// Commits the permissions.
        /// </summary>
        /// <param name="sessionToken"></param>
        public static void commitPermissions(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken)
        {
            // Every operation below that throws NotSupportedException fails before any out
            // parameter is assigned, so callers must catch it rather than read the outputs.
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Reads all usernames.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="userTable">The user table.</param>
        /// <returns></returns>
        public static bool readAllUsernames(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.UserTable userTable)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Reads all element permission records.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="elementPermRecords"></param>
        /// <param name="latestTransId"></param>
        /// <returns></returns>
        public static bool readAllElementPermissionRecords(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, 
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> elementPermRecords,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId latestTransId)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// read all element permissions and store them into a temp file on the server side
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="strFileName"></param>
        /// <param name="latestTransId"></param>
        /// <returns></returns>
        public static bool readAllElementPermissionRecordsIntoTempFileOnServer(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            string strFileName, out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId latestTransId)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Reads all workset checkout records.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="worksetCheckoutRecords"></param>
        /// <returns></returns>
        public static bool readAllWorksetCheckoutRecords(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, 
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> worksetCheckoutRecords)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Reads all editing request records.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="requestsPack"></param>
        /// <returns></returns>
        public static bool readAllEditingRequestRecords(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.RequestsPack requestsPack)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// write element permissions records from a temp file on the server side
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="strFileName"></param>
        /// <param name="newTransId"></param>
        public static void writeElementPermissionRecordsFromTempFileOnServer(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, string strFileName,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId newTransId)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Writes the element permission records.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="elementPermRecords"></param>
        /// <param name="newTransId"></param>
        public static void writeElementPermissionRecords(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> elementPermRecords,
                                out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId newTransId)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Writes the workset checkout records.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="worksetCheckoutRecords"></param>
        public static void writeWorksetCheckoutRecords(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, 
            System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> worksetCheckoutRecords)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Writes the user table.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="userTable"></param>
        public static void writeUserTable(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.UserTable userTable)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Writes the editing request records.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="requestsPack"></param>
        public static void writeEditingRequestRecords(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.RequestsPack requestsPack)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Reads all latest element ownership updates.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="localTransId"></param>
        /// <param name="updatedElements"></param>
        /// <param name="deletedElements"></param>
        /// <param name="latestTransId"></param>
        /// <returns></returns>
        public static bool readLatestElementPermissionsUpdatesBuffered(
            Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId localTransId,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> updatedElements,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> deletedElements,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId latestTransId)
        {
            // Buffered and streamed variants differ only in the flag passed on; both end in the
            // same shared method and so behave identically.
            return readLatestElementPermissionsUpdates(sessionToken, true, localTransId, out updatedElements, out deletedElements, out latestTransId);
        }
        /// <summary>
        /// Reads all latest element ownership updates.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="localTransId"></param>
        /// <param name="updatedElements"></param>
        /// <param name="deletedElements"></param>
        /// <param name="latestTransId"></param>
        /// <returns></returns>
        public static bool readLatestElementPermissionsUpdatesStreamed(
            Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId localTransId,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> updatedElements,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> deletedElements,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId latestTransId)
        {
            return readLatestElementPermissionsUpdates(sessionToken, false, localTransId, out updatedElements, out deletedElements, out latestTransId);
        }

        /// <summary>
        /// Reads all latest element ownership updates.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="useBufferedProxy"></param>
        /// <param name="localTransId"></param>
        /// <param name="updatedElements"></param>
        /// <param name="deletedElements"></param>
        /// <param name="latestTransId"></param>
        /// <returns></returns>
        private static bool readLatestElementPermissionsUpdates(
            Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            bool useBufferedProxy,
            Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId localTransId,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> updatedElements,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> deletedElements,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId latestTransId)
        {
            // The proxy choice carried by useBufferedProxy has no effect here, since the method
            // throws before using it.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Provides the first permissions transaction identifier of the model without writing any records.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="addedPermRecList">Element Permission records for the entries to be added</param>
        /// <param name="updatedPermRecList">Element Permission records for the entries to be updated</param>
        /// <param name="erasedPermRecList">Element Permission records for the entries to be erased</param>
        /// <param name="newTransId">The new identifier of the permissions transaction.</param>
        public static void writeUpdatedElementPermissionsRecords(
            Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> addedPermRecList,
            System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> updatedPermRecList,
            System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> erasedPermRecList,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId newTransId)
        {
            // No records are sent; the three lists are ignored and may be null or empty. The id is
            // built only from the model identity GUID in the token plus TransactionId.First, so
            // repeated calls for one model yield equal ids.
            newTransId = new Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsTransactionId(
              new Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionsIdentity(sessionToken.ModelIdentity.IdentityGUID),
              Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.TransactionId.First);
        }

        /// <summary>
        /// This is the only method in this class that contacts the service. The session token is
        /// not read; only targetNode selects the endpoint.
        /// </summary>
        public static bool IsServiceAlive(
            Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceSessionToken sessionToken,
            string targetNode)
        {
            bool bIsAlive = false;
            // The fast proxy is requested with useCache false, so each check gets a new proxy
            // rather than a cached one, and the using block disposes it even if the call throws.
            using (Autodesk.Revit.RS.Common.ClientServer.Proxy.IClientProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService> fastProxy = GetFastProxy(targetNode, false))
            {
                Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService proxy = fastProxy.Proxy;
                // Faults and transport errors from the service propagate to the caller instead of
                // being turned into a false result.
                bIsAlive = proxy.IsServiceAlive();
            }
            return bIsAlive;
        }

        /// <summary>
        /// Reads all non-element permissions.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="userTable"></param>
        /// <param name="worksetCheckoutRecords"></param>
        /// <param name="requestsPack"></param>
        /// <returns></returns>
        public static bool readAllNonElementPermissionsBuffered(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken, 
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.UserTable userTable, 
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> worksetCheckoutRecords, 
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.RequestsPack requestsPack)
        {
            // Like the element variants, both non-element readers forward to a method that always
            // throws NotSupportedException.
            return readAllNonElementPermissions(sessionToken, true, out userTable, out worksetCheckoutRecords, out requestsPack);
        }

        /// <summary>
        /// Reads all non-element permissions.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="userTable"></param>
        /// <param name="worksetCheckoutRecords"></param>
        /// <param name="requestsPack"></param>
        /// <returns></returns>
        public static bool readAllNonElementPermissionsStreamed(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.UserTable userTable,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> worksetCheckoutRecords,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.RequestsPack requestsPack)
        {
            return readAllNonElementPermissions(sessionToken, false, out userTable, out worksetCheckoutRecords, out requestsPack);
        }

        /// <summary>
        /// Reads all non-element permissions.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="useBufferedProxy"></param>
        /// <param name="userTable"></param>
        /// <param name="worksetCheckoutRecords"></param>
        /// <param name="requestsPack"></param>
        /// <returns></returns>
        private static bool readAllNonElementPermissions(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            bool useBufferedProxy,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.UserTable userTable,
            out System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> worksetCheckoutRecords,
            out Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.RequestsPack requestsPack)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Accepts all non-element permissions without writing them.
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="userTable"></param>
        /// <param name="worksetCheckoutRecords"></param>
        /// <param name="requestsPack"></param>
        public static void writeAllNonElementPermissions(Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken.ServiceModelSessionToken sessionToken,
            Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.UserTable userTable,
            System.Collections.Generic.List<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionRecord> worksetCheckoutRecords,
            Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.RequestsPack requestsPack)
        {
        }

        /// <summary>
        /// Each proxy getter refreshes the OAuth header on the action for its own binding before
        /// fetching the proxy, so the proxy goes out with the current header. Keep this order when
        /// adding another binding.
        /// </summary>
        private static Autodesk.Revit.RS.Common.ClientServer.Proxy.IClientProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService> GetBufferedProxy(string targetNode, bool useCache = true)
        {
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions.BasicHttpBufferAction.GetAction(targetNode), 1);
            return Autodesk.Revit.RS.Common.ClientServer.Proxy.ProxyProvider.Instance.GetBufferedProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService>(targetNode, useCache);
        }

        /// <summary>
        /// The streamed, long-running and fast actions are fetched with false as a second argument,
        /// unlike the buffered action, which takes only the node.
        /// </summary>
        private static Autodesk.Revit.RS.Common.ClientServer.Proxy.IClientProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService> GetStreamedProxy(string targetNode, bool useCache = true)
        {
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions.BasicHttpStreamAction.GetAction(targetNode, false), 1);
            return Autodesk.Revit.RS.Common.ClientServer.Proxy.ProxyProvider.Instance.GetStreamedProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService>(targetNode, useCache);
        }

        private static Autodesk.Revit.RS.Common.ClientServer.Proxy.IClientProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService> GetLongRunningBufferedProxy(string targetNode, bool useCache = true)
        {
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions.BasicHttpLongRunningBufferAction.GetAction(targetNode, false), 1);
            return Autodesk.Revit.RS.Common.ClientServer.Proxy.ProxyProvider.Instance.GetLongRunningBufferedProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService>(targetNode, useCache);
        }

        /// <summary>
        /// useCache defaults to true; IsServiceAlive overrides it with false.
        /// </summary>
        private static Autodesk.Revit.RS.Common.ClientServer.Proxy.IClientProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService> GetFastProxy(string targetNode, bool useCache = true)
        {
            DataStorageClientOAuthHeaderUpdater.updateOAuthHeader(Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions.BasicHttpFastAction.GetAction(targetNode, false), 1);
            return Autodesk.Revit.RS.Common.ClientServer.Proxy.ProxyProvider.Instance.GetFastProxy<Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model.IModelService>(targetNode, useCache);
        }
    }
}
