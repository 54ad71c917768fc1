/*
 * Logs an exception chain to the journal and sends an exception through a fixed chain of handler
 * checks. handleException rethrows a skipped-command exception unchanged. Otherwise it asks each
 * utility handler in turn and stops at the first one that reports the error as handled. Anything
 * no handler claims goes to the service-inside handler.
 */
using System;
using DataStorageClient.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace DataStorageClient
{
    public static class DataStorageExceptionHanlder
    {
        public static void outputExceptionMessageToJournal(Exception e)
        {
            var tabStr = string.Empty;
            for (var ex = e; ex != null; ex = ex.InnerException)
            {
                // The indent grows by two spaces per level, so an exception with one inner
                // exception logs the outer one at two spaces and the inner one at four.
                tabStr += "  ";
                DataStorageClientUtils.LogMessage(tabStr + ex.GetType() + ": " + ex.Message);
            }
        }

        public static void handleException(Exception e, ServiceSessionToken sessionToken)
        {
            ServiceModelSessionToken sessionTokenModel = null;
            if (sessionToken != null && sessionToken is ServiceModelSessionToken)
            {
                sessionTokenModel = sessionToken as ServiceModelSessionToken;
            }

            if (e is DataStorageClient.Exceptions.ServerCommandSkippedException)
            {
                // Capture(e).Throw() rethrows with the original stack trace kept, so none of the
                // handler checks below ever sees this exception.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            }

            if (DataStorageExceptionHandlerUtility.HandleServiceCommunicationException(e)) return;

            if (DataStorageExceptionHandlerUtility.HandleModelMissingException(e, sessionTokenModel)) return;

            if (DataStorageExceptionHandlerUtility.HandleModelCorruptedException(e)) return;

            if (DataStorageExceptionHandlerUtility.HandleServicePermissionException(e)) return;

            if (DataStorageExceptionHandlerUtility.HandleAuthenticationException(e)) return;

            if (DataStorageExceptionHandlerUtility.HandleAuthorizationException(e)) return;

            DataStorageExceptionHandlerUtility.HandleServiceInsideException(e);
        }
    }
}
