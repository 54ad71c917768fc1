/*
 * Wraps each permissions-service operation (locking, and reading or writing element, workset, user
 * and editing-request records) in a call through one shared Retry object, and sends any exception
 * that escapes the retries to a single handler. Each operation method first sets its out
 * parameters to null or a default, then calls the matching
 * DataStoragePermissionsClientImplementation method through a Retry overload. On failure it resets
 * those outs and passes the exception to handleException. handleException tries a fixed chain of
 * DataStorageExceptionHandlerUtility handlers and returns as soon as one reports the exception
 * handled, so a caller that gets control back sees the default result: false, null or
 * LockStatus.Error. Two reads first try a buffered call and switch to a streamed call when a
 * QuotaExceededException is raised.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using DataStorageClient.Exceptions;

namespace DataStorageClient
{

    /// <summary>
    /// The only state is the Retry instance. The operation methods are thin wrappers over the
    /// implementation class and differ only in the Retry overload and delegate type that their
    /// parameter list needs.
    /// </summary>
    public static class DataStoragePermissionsClient
    {
        /// <summary>
        /// Backing field for Retry, null until the property is first read.
        /// </summary>
        private static Retry   m_retryObj = null;
        /// <summary>
        /// Builds the default Retry on first read, so every call in the class shares one instance.
        /// Assigning null makes the next read build a fresh default.
        /// </summary>
        private static Retry   Retry
        {
            get
            { 
                if (m_retryObj == null)
                    m_retryObj = new Retry(new GeneralRetryAlgo(5u), false);

                return m_retryObj;
            }
            set
            {
                m_retryObj = value;    
            }
        }

        /// <summary>
        /// Logs the exception and each nested InnerException, one line per level, adding two spaces
        /// of indent per level. An exception with one inner logs "  Outer: msg" and then "
        /// Inner: msg".
        /// </summary>
        public static void outputExceptionMessageToJournal(Exception e)
        {
            string strIndent = System.String.Empty;
            // Walks the InnerException chain until it ends, so a null e logs nothing.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                strIndent = strIndent + "  ";
                DataStorageClientUtils.LogMessage(strIndent + x.GetType().ToString() + ": " + x.Message);
            }
        }

        /// <summary>
        /// Common failure path for every operation method. It takes the base token type so
        /// IsServiceAlive can use it too.
        /// </summary>
        public static void handleException(Exception e, ServiceSessionToken sessionToken)
        {
            ServiceModelSessionToken permissionSessionToken = null;

            // The "is" test already rejects null. Any token that is not a ServiceModelSessionToken
            // reaches the model-missing handler as null.
            if (sessionToken != null && sessionToken is ServiceModelSessionToken)
                permissionSessionToken = (ServiceModelSessionToken)sessionToken;

            // Skipped-command exceptions are never absorbed. ExceptionDispatchInfo rethrows them
            // with their original stack trace, so callers see the exception instead of a default
            // result.
            if (e is ServerCommandSkippedException)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();

            // Handlers run in this fixed order, and the first one that returns true ends handling.
            // An exception matching several categories is therefore treated as the earliest one,
            // and reordering changes which handler runs.
            if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e))
                return;

            if(DataStorageExceptionHandlerUtility.HandleModelMissingException(e, permissionSessionToken))
                return;

            if(DataStorageExceptionHandlerUtility.HandleModelCorruptedException(e))
            {
                return;
            }

            if (DataStorageExceptionHandlerUtility.HandleServicePermissionException(e))
                return;

            if (DataStorageExceptionHandlerUtility.HandleAuthenticationException(e))
                return;

            if (DataStorageExceptionHandlerUtility.HandleAuthorizationException(e))
                return;

            // Catch-all for anything no earlier handler claimed; it is called with no test of a
            // result.
            DataStorageExceptionHandlerUtility.HandleServiceInsideException(e);
        }

        /// <summary>
        /// Requests a lock on the model against localModelVersion, read-only when bReadOnly is set.
        /// Returns LockStatus.Error if the call fails and handleException returns.
        /// </summary>
        public static LockStatus lockPermissions(ServiceModelSessionToken sessionToken, bool bReadOnly, ModelVersion localModelVersion, out uint lockTally)
        {
            LockStatus status = LockStatus.Error;

            // lockTally represents how many people have already locked the model.
            // If the returned status is Error, it would no longer be valid / meaningful.  
            // Be sure to check for correct returned status before using it. 
            lockTally = 0;
            try
            {
                // The delegate wraps the implementation method so the Retry overload can invoke it
                // with the same four arguments and pass the tally back through the out parameter.
                Retry.delLockStatusSTUV<ServiceModelSessionToken, bool, ModelVersion, uint> del = new Retry.delLockStatusSTUV<ServiceModelSessionToken, bool, ModelVersion, uint>(DataStoragePermissionsClientImplementation.lockPermissions);
                status = Retry.RetLockStatusFourDiffParamIIIO<ServiceModelSessionToken, bool, ModelVersion, uint>(del, sessionToken, bReadOnly, localModelVersion, out lockTally);

            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            // Still Error when the exception path was taken, because only a successful Retry call
            // overwrites status.
            return status;
        }

        /// <summary>
        /// Commits permission changes for the session. There is no result, so a failure that
        /// handleException absorbs leaves the caller no sign of it.
        /// </summary>
        public static void commitPermissions(ServiceModelSessionToken sessionToken)
        {
            try
            {
                Retry.ActWith1Params<ServiceModelSessionToken>(DataStoragePermissionsClientImplementation.commitPermissions, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
        }

        /// <summary>
        /// Releases the lock. Returns LockStatus.Error when the call failed and was handled.
        /// </summary>
        public static LockStatus unlockPermissions(ServiceModelSessionToken sessionToken)
        {
            LockStatus status = LockStatus.Error;
            try
            {
                status = Retry.FuncWith1Params<LockStatus, ServiceModelSessionToken>(DataStoragePermissionsClientImplementation.unlockPermissions, sessionToken);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return status;
        }

        /// <summary>
        /// Reads the user table. On failure it returns false with userTable null.
        /// </summary>
        public static bool readAllUsernames(ServiceModelSessionToken sessionToken, out UserTable userTable)
        {
            userTable = null;
            bool bSucceed = false;
            try
            {
                Retry.delBoolSTio<ServiceModelSessionToken, UserTable> del = new Retry.delBoolSTio<ServiceModelSessionToken, UserTable>(DataStoragePermissionsClientImplementation.readAllUsernames);
                bSucceed = Retry.RetBoolTwoDiffParamIO<ServiceModelSessionToken, UserTable>(del, sessionToken, out userTable);
            }

            catch (Exception e)
            {
                // Cleared again so a failed read never hands back a value assigned during the
                // failed call.
                userTable = null;
                handleException(e, sessionToken);
            }
            return bSucceed;
        }

        /// <summary>
        /// Reads all element permission records together with the transaction id they belong to.
        /// Both outs are null on failure.
        /// </summary>
        public static bool readAllElementPermissionRecords(ServiceModelSessionToken sessionToken, out List<PermissionRecord> elementCheckoutRecords, out PermissionsTransactionId latestTransId)
        {
            elementCheckoutRecords = null;
            latestTransId = null;
            bool bSucceed = false;
            try
            {
                Retry.delBoolSTUioo<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId> del = new Retry.delBoolSTUioo<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId>(DataStoragePermissionsClientImplementation.readAllElementPermissionRecords);
                bSucceed = Retry.RetBoolThreeDiffParamIOO<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId>(del, sessionToken, out elementCheckoutRecords, out latestTransId);
            }

            catch (Exception e)
            {
                elementCheckoutRecords = null;
                latestTransId = null;
                handleException(e, sessionToken);
            }
            return bSucceed;
        }

        /// <summary>
        /// Has the server write all element permission records into the named file on the server
        /// instead of returning them. Only the latest transaction id comes back.
        /// </summary>
        public static bool readAllElementPermissionRecordsIntoTempFileOnServer(ServiceModelSessionToken sessionToken,
            string strFileName, out PermissionsTransactionId latestTransId)
        {
            latestTransId = null;
            bool bSucceed = false;
            try
            {
                Retry.delBoolSTUiio<ServiceModelSessionToken, string, PermissionsTransactionId> del = new Retry.delBoolSTUiio<ServiceModelSessionToken, string, PermissionsTransactionId>(DataStoragePermissionsClientImplementation.readAllElementPermissionRecordsIntoTempFileOnServer);
                bSucceed = Retry.RetBoolThreeDiffParamIIO<ServiceModelSessionToken, string, PermissionsTransactionId>(del, sessionToken, strFileName, out latestTransId);
            }

            catch (Exception e)
            {
                latestTransId = null;
                handleException(e, sessionToken);
            }
            return bSucceed;
        }
       
        /// <summary>
        /// Reads workset checkout records. On failure it returns false with a null list.
        /// </summary>
        public static bool readAllWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, out List<PermissionRecord> worksetCheckoutRecords)
        {
            worksetCheckoutRecords = null;
            bool bSucceed = false;
            try
            {
                Retry.delBoolSTio<ServiceModelSessionToken, List<PermissionRecord>> del = new Retry.delBoolSTio<ServiceModelSessionToken, List<PermissionRecord>>(DataStoragePermissionsClientImplementation.readAllWorksetCheckoutRecords);
                bSucceed = Retry.RetBoolTwoDiffParamIO<ServiceModelSessionToken, List<PermissionRecord>>(del, sessionToken, out worksetCheckoutRecords);
            }

            catch (Exception e)
            {
                worksetCheckoutRecords = null;
                handleException(e, sessionToken);
            }
            return bSucceed;
        }

        /// <summary>
        /// Reads pending editing requests as one RequestsPack. On failure it returns false with a
        /// null pack.
        /// </summary>
        public static bool readAllEditingRequestRecords(ServiceModelSessionToken sessionToken, out RequestsPack requestsPack)
        {
            requestsPack = null;
            bool bSucceed = false;
            try
            {
                Retry.delBoolSTio<ServiceModelSessionToken, RequestsPack> del = new Retry.delBoolSTio<ServiceModelSessionToken, RequestsPack>(DataStoragePermissionsClientImplementation.readAllEditingRequestRecords);
                bSucceed = Retry.RetBoolTwoDiffParamIO<ServiceModelSessionToken, RequestsPack>(del, sessionToken, out requestsPack);
            }

            catch (Exception e)
            {
                requestsPack = null;
                handleException(e, sessionToken);
            }
            return bSucceed;
        }

        /// <summary>
        /// Counterpart of the file-based read: the server loads element permission records from
        /// strFileName and reports the transaction id of the write. The id is null on failure.
        /// </summary>
        public static void writeElementPermissionRecordsFromTempFileOnServer(ServiceModelSessionToken sessionToken,
            string strFileName, out PermissionsTransactionId newTransId)
        {
            newTransId = null;
            try
            {
                Retry.delVoidSTUiio<ServiceModelSessionToken, string, PermissionsTransactionId> del = new Retry.delVoidSTUiio<ServiceModelSessionToken, string, PermissionsTransactionId>(DataStoragePermissionsClientImplementation.writeElementPermissionRecordsFromTempFileOnServer);
                Retry.RetVoidThreeDiffParamIIO<ServiceModelSessionToken, string, PermissionsTransactionId>(del,
                    sessionToken, strFileName, out newTransId);
            }
            catch (Exception e)
            {
                newTransId = null;
                handleException(e, sessionToken);
            }
        }

        /// <summary>
        /// Writes the given element permission records and returns the new transaction id.
        /// newTransId stays null when the write failed and was handled.
        /// </summary>
        public static void writeElementPermissionRecords(ServiceModelSessionToken sessionToken,
            List<PermissionRecord> elementPermRecords, out PermissionsTransactionId newTransId)
        {
            newTransId = null;            
            try
            {
                Retry.delVoidSTUiio<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId> del = new Retry.delVoidSTUiio<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId>(DataStoragePermissionsClientImplementation.writeElementPermissionRecords);
                Retry.RetVoidThreeDiffParamIIO<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId>(del, 
                    sessionToken, elementPermRecords, out newTransId);
            }
            catch (Exception e)
            {
                newTransId = null;
                handleException(e, sessionToken);
            }
        }

        /// <summary>
        /// Replaces workset checkout records on the server. There is no result; failures go to
        /// handleException.
        /// </summary>
        public static void writeWorksetCheckoutRecords(ServiceModelSessionToken sessionToken, List<PermissionRecord> worksetCheckoutRecords)
        {
            try
            {
                Retry.ActWith2Params<ServiceModelSessionToken, List<PermissionRecord>>(DataStoragePermissionsClientImplementation.writeWorksetCheckoutRecords, sessionToken, worksetCheckoutRecords);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
        }

        /// <summary>
        /// Writes the user table. There is no result; failures go to handleException.
        /// </summary>
        public static void writeUserTable(ServiceModelSessionToken sessionToken, UserTable userTable)
        {
            try
            {
                Retry.ActWith2Params<ServiceModelSessionToken, UserTable>(DataStoragePermissionsClientImplementation.writeUserTable, sessionToken, userTable);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
        }
        
        /// <summary>
        /// Writes the editing-request pack. There is no result; failures go to handleException.
        /// </summary>
        public static void writeEditingRequestRecords(ServiceModelSessionToken sessionToken, RequestsPack requestsPack)
        {
            try
            {
                Retry.ActWith2Params<ServiceModelSessionToken, RequestsPack>(DataStoragePermissionsClientImplementation.writeEditingRequestRecords, sessionToken, requestsPack);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
        }

        /// <summary>
        /// Fetches the records updated and deleted since localTransId, plus the latest transaction
        /// id. It tries the buffered proxy first. It reruns the same request on the streamed proxy
        /// when a QuotaExceededException comes from either the buffered call or the local-cache
        /// check before it.
        /// </summary>
        public static bool readLatestElementPermissionsUpdates(ServiceModelSessionToken sessionToken, PermissionsTransactionId localTransId,
        out List<PermissionRecord> updatedElements, out List<PermissionRecord> deletedElements, out PermissionsTransactionId latestTransId)
        {
            updatedElements = null;
            deletedElements = null;
            latestTransId = null;
            bool bSucceed = false;
            try
            {
                try
                {
                    // If we try to synch a model which does not exist any more, we gonna have a huge server exception, 
                    //too big to be accepted by the ServiceHost, what gonna close the channel on which we count in the code below.
                    // Asking about unbuffered call for that situation ensures we are not trying to get failure because of buffered one.               
                    if (localTransId == null || localTransId.PermssionsIdentity == null || localTransId.TransactionId == null || !localTransId.TransactionId.isValid())
                        throw new QuotaExceededException("Invalid local permissions cache.");
                    // Buffered attempt. It is reached only when localTransId, its identity and its
                    // transaction id are all present and the id is valid.
                    Retry.delBoolSTUUViiooo<ServiceModelSessionToken, PermissionsTransactionId, List<PermissionRecord>, PermissionsTransactionId> del = new Retry.delBoolSTUUViiooo<ServiceModelSessionToken, PermissionsTransactionId, List<PermissionRecord>, PermissionsTransactionId>(DataStoragePermissionsClientImplementation.readLatestElementPermissionsUpdatesBuffered);
                    bSucceed = Retry.RetBoolFiveDiffParamIIOOO<ServiceModelSessionToken, PermissionsTransactionId, List<PermissionRecord>, PermissionsTransactionId>(del, sessionToken, localTransId, out updatedElements, out deletedElements, out latestTransId);
                }
                catch (QuotaExceededException qeEx)
                {
                    // Logs the switch with its reason: either the invalid-cache message or the
                    // quota message from the buffered call.
                    DataStorageClientUtils.LogMessage(string.Format("Using streamed proxy instead of buffered: {0}", qeEx.Message));
                    // The streamed attempt gets the same arguments. Any exception from it,
                    // including another QuotaExceededException, is not caught here and goes to the
                    // outer catch.
                    Retry.delBoolSTUUViiooo<ServiceModelSessionToken, PermissionsTransactionId, List<PermissionRecord>, PermissionsTransactionId> del = new Retry.delBoolSTUUViiooo<ServiceModelSessionToken, PermissionsTransactionId, List<PermissionRecord>, PermissionsTransactionId>(DataStoragePermissionsClientImplementation.readLatestElementPermissionsUpdatesStreamed);
                    bSucceed = Retry.RetBoolFiveDiffParamIIOOO<ServiceModelSessionToken, PermissionsTransactionId, List<PermissionRecord>, PermissionsTransactionId>(del, sessionToken, localTransId, out updatedElements, out deletedElements, out latestTransId);
                }
            }
            catch (Exception e)
            {
                // All three outs are cleared together, so a caller never gets changed records
                // without a matching latest id.
                updatedElements = null;
                deletedElements = null;
                latestTransId = null;
                handleException(e, sessionToken);
            }
            return bSucceed;
        }

        /// <summary>
        /// Sends added, updated and erased element records in one call and returns the resulting
        /// transaction id, which is null on failure.
        /// </summary>
        public static void writeUpdatedElementPermissionsRecords(ServiceModelSessionToken sessionToken,
            List<PermissionRecord> addedPermissionRecList, List<PermissionRecord> updatedPermissionRecList,
            List<PermissionRecord> erasedPermissionRecList,
            out PermissionsTransactionId newTransId)
        {
            newTransId = null;
            try
            {
                Retry.delVoidSTTTUiiiio<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId> del = new Retry.delVoidSTTTUiiiio<ServiceModelSessionToken, List<PermissionRecord>, PermissionsTransactionId>(DataStoragePermissionsClientImplementation.writeUpdatedElementPermissionsRecords);
                Retry.RetVoidFiveDiffParamIIIIO<ServiceModelSessionToken, List<PermissionRecord>, 
                    PermissionsTransactionId>(
                        del, sessionToken, addedPermissionRecList, updatedPermissionRecList, erasedPermissionRecList, out newTransId);
            }
            catch (Exception e)
            {
                newTransId = null;
                handleException(e, sessionToken);
            }
        }



        /// <summary>
        /// Checks whether targetNode answers for this session. A TimeoutException or
        /// EndpointNotFoundException is swallowed without logging or handling, and the result is
        /// false. Other exceptions go to handleException.
        /// </summary>
        public static bool IsServiceAlive(ServiceSessionToken sessionToken, string targetNode)
        {
            bool bResult = false;
            try
            {
                bResult = Retry.FuncWith2Params<bool, ServiceSessionToken, string>(DataStoragePermissionsClientImplementation.IsServiceAlive, sessionToken, targetNode);
            }
            catch (TimeoutException)
            { }
            catch (EndpointNotFoundException)
            {
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
            return bResult;
        }

        /// <summary>
        /// Reads the user table, workset checkout records and editing requests in one call. It uses
        /// the same buffered-then-streamed fallback as readLatestElementPermissionsUpdates, but
        /// with no local precondition check.
        /// </summary>
        public static bool readAllNonElementPermissions(ServiceModelSessionToken sessionToken,
            out UserTable userTable, out List<PermissionRecord> worksetCheckoutRecords, out RequestsPack requestsPack)
        {
            userTable = null;
            worksetCheckoutRecords = null;
            requestsPack = null;
            bool bSucceed = false;
            try
            {
                try
                {
                    Retry.delBoolSTUViooo<ServiceModelSessionToken, UserTable, List<PermissionRecord>, RequestsPack> del = new Retry.delBoolSTUViooo<ServiceModelSessionToken, UserTable, List<PermissionRecord>, RequestsPack>(DataStoragePermissionsClientImplementation.readAllNonElementPermissionsBuffered);
                    bSucceed = Retry.RetBoolFourDiffParamIOOO<ServiceModelSessionToken, UserTable, List<PermissionRecord>, RequestsPack>(del, sessionToken, out userTable, out worksetCheckoutRecords, out requestsPack);
                }
                catch (QuotaExceededException)
                {
                    // Unlike the element-updates path, this one does not log the exception
                    // message, only the switch.
                    DataStorageClientUtils.LogMessage("Using streamed proxy instead of buffered");
                    Retry.delBoolSTUViooo<ServiceModelSessionToken, UserTable, List<PermissionRecord>, RequestsPack> del = new Retry.delBoolSTUViooo<ServiceModelSessionToken, UserTable, List<PermissionRecord>, RequestsPack>(DataStoragePermissionsClientImplementation.readAllNonElementPermissionsStreamed);
                    bSucceed = Retry.RetBoolFourDiffParamIOOO<ServiceModelSessionToken, UserTable, List<PermissionRecord>, RequestsPack>(del, sessionToken, out userTable, out worksetCheckoutRecords, out requestsPack);
                }
            }
            catch (Exception e)
            {
                // Clears all three outs, so a failed read never returns some parts filled and
                // others missing.
                userTable = null;
                worksetCheckoutRecords = null;
                requestsPack = null;
                handleException(e, sessionToken);
            }
            return bSucceed;
        }

        /// <summary>
        /// Write counterpart of readAllNonElementPermissions: sends all three collections in one
        /// call. There is no result; failures go to handleException.
        /// </summary>
        public static void writeAllNonElementPermissions(ServiceModelSessionToken sessionToken,
            UserTable userTable, List<PermissionRecord> worksetCheckoutRecords, RequestsPack requestsPack)
        {
            try
            {
                Retry.ActWith4Params<ServiceModelSessionToken, UserTable, List<PermissionRecord>, RequestsPack>(DataStoragePermissionsClientImplementation.writeAllNonElementPermissions, sessionToken,
                    userTable, worksetCheckoutRecords, requestsPack);
            }
            catch (Exception e)
            {
                handleException(e, sessionToken);
            }
        }
    }
}
