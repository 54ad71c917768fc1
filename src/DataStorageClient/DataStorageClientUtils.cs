using System;
using System.IO;
using System.Diagnostics;
using Autodesk.Revit.RS.Common;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using DataStorageServices;
using System.Threading;


namespace DataStorageClient
{
    public static class DataStorageClientUtils
    {
        public const string gstrCentralFolderRvtExt = ".rvt";

        private static string m_strCurrentProcessName = string.Empty;

        #region Logging

        /// <summary>
        /// Log client event message into the user journal log file
        /// </summary>
        /// <param name="strMessage"></param>
        public static void LogMessage(String strMessage)
        {
            if (String.IsNullOrEmpty(m_strCurrentProcessName))
            {
                // The process name is cached once and only when it is still empty. Neither
                // overload passes it to the journal.
                m_strCurrentProcessName = Process.GetCurrentProcess().ProcessName;
            }

            JournalService.outputComment(strMessage);
        }
        
        /// <summary>
        /// Log client event message into the user journal log file
        /// </summary>
        public static void LogMessage(Exception e)
        {
            if (String.IsNullOrEmpty(m_strCurrentProcessName))
            {
                m_strCurrentProcessName = Process.GetCurrentProcess().ProcessName;
            }
            
            // Only the message goes to the journal, not the stack trace or any inner exception.
            JournalService.outputComment(e.Message);
        }

        public static void LogException(Exception e)
        {
            LogMessage(e);
        }

        /// <summary>
        /// Log the current service session token
        /// </summary>
        public static void LogServiceSessionToken(String operation, ServiceSessionToken token)
        {
            // Reads token fields straight away, so a null token throws before anything is logged.
            string msg = String.Format("Operation - {0}: SessionToken: User's Name {1}, User's Machine Name {2}, Operation GUID {3}", 
                operation,
                token.UserName, token.ClientMachineName, token.OperationGUID);
            LogMessage(msg);
        }
        /// <summary>
        /// Log the current service model session token
        /// </summary>
        private static void logServiceModelSessionToken(String operation, ServiceModelSessionToken token)
        {
            // Reads ModelLocation fields, so the location must be set before this is called.
            string msg = String.Format("Operation - {0}: ModelSessionToken: User's Name {1}, User's Machine Name {2}, Operation GUID {3}, Central server = \"{4}\", Path = \"{5}\", ",
            operation,
            token.UserName, token.ClientMachineName, token.OperationGUID,
            token.ModelLocation.CentralServer, token.ModelLocation.RelativePath);
            LogMessage(msg);
        }

        #endregion

        #region Directory

        /// <summary>
        /// Dump the given directory and all its contents if it exsists, and optionally recreate it
        /// Retry until either it has dumped AND/OR dumped and recreated
        /// the directory (and its contents if it had any) AND/OR has 
        /// exceeded the maximum number of retries
        /// </summary>
        /// <param name="bRecreate">recreate the directory if true</param>
        public static bool DumpFolder(String strFolderPath, bool bRecreate = false)
        {
            const int MAX_TRIES = 10;
            int iRetryCount = 0;
            bool bRecreated = false;

            // The count resets to zero once when recreation first starts. A failed delete and then
            // a failed recreate can therefore run for up to twenty passes in all.
            while (iRetryCount < MAX_TRIES)
            {
                try
                {
                    if (Directory.Exists(strFolderPath))
                    {
                        // A recursive delete fails if any file inside is locked or read-only. The
                        // catch below waits a second and runs the whole pass again.
                        Directory.Delete(strFolderPath, true);
                        LogMessage("Dumped directory: " + strFolderPath + " and its contents.");
                    }

                    if (bRecreate)
                    {
                        if (!bRecreated)
                        {
                            // Reinitialize the iRetryCount i.e. count for the recreate directory attempt
                            iRetryCount = 0;
                            bRecreated = true;
                        }

                        // Loops until the folder is visible. If CreateDirectory keeps succeeding
                        // while Exists stays false, this never ends.
                        do
                        {
                            // Immediately recreate the directory if it 'was' dumped
                            Directory.CreateDirectory(strFolderPath);
                        } while ( !Directory.Exists(strFolderPath) );
                        LogMessage("Recreated directory: " + strFolderPath);
                    }
                    // Also returns true when the folder was never there and no recreation was
                    // asked for.
                    return true;
                }
                catch (Exception ex)
                {
                    if (bRecreated)
                    {
                        LogMessage("Was unable to recreate directory: " + strFolderPath + " . Retry count: " + (++iRetryCount).ToString());
                    }
                    else
                    {
                        LogMessage("Was unable to dump directory: " + strFolderPath + " and its contents. Retry count: " + (++iRetryCount).ToString());
                    }

                    LogMessage(ex.Message);
                    // The one-second pause gives other processes time to release handles before
                    // the next pass.
                    System.Threading.Thread.Sleep(1000);
                }
            }

            return false;
        }

        #endregion

        #region ModelSessionToken

        public static string GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName(
            ModelIdentity modelIdentity, string fileName)
        {
            // With creation and then return, you don't have to worry about the direction of the back slash of string!
            return Path.Combine(modelIdentity.IdentityGUID.GUID.ToString(), fileName);
        }

        /// <summary>
        /// Create serviceModelSessionToken
        /// </summary>
        public static ServiceModelSessionToken createServiceModelSessionToken(
            string operation,
            string projectGuid,
            ModelIdentity modelIdentity,
            ModelLocation modelLoc,
            string userId,
            string ssoUserName,
            string ssoAccessToken,
            string machineName)
        {
            // Each token gets a fresh operation GUID, so log lines from one call can be matched by
            // that GUID.
            ServiceModelSessionToken serviceModelSessionToken = new ServiceModelSessionToken(modelIdentity, userId, ssoUserName, ssoAccessToken, machineName, System.Guid.NewGuid().ToString(), "", "", projectGuid);
            // Must come before the logging call, which reads ModelLocation.
            serviceModelSessionToken.ModelLocation = modelLoc;
            logServiceModelSessionToken(operation, serviceModelSessionToken);
            return serviceModelSessionToken;
        }

        #endregion
    }
}
