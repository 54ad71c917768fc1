/*
 * Replaces the OAUTH headers on an HTTP action with the account manager's current values for a
 * client type. Any failure is logged and turned into an OAuthConnectionException. Buffer and
 * stream actions are left as they are.
 */
using System;
using System.Collections.Generic;
using DataStorageClient;
using Autodesk.Bcg.Account;
using Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions;
using Autodesk.Bcg.Http.Content;

namespace DataStorageClient
{
    public static partial class DataStorageClientOAuthHeaderUpdater
    {
        public static void updateOAuthHeader(BasicHttpAction action, int clientType = 1)
        {
            // The account lookup runs inside this try as well, so an error from any step reaches
            // the caller as the same exception type.
            try
            {
                // No updates required for the optimized calls
                if (!(action is BasicHttpBufferAction || action is BasicHttpStreamAction))
                {
                    // Remove existing OAuth header 
                    action.Headers.Remove("OAUTH");

                    // Get latest OAuth header
                    HttpHeaderValueCollection<string> values = AccountManager.Instance.OAuthHeaderValues(clientType);

                    // Add the new OAuth header
                    
                    foreach (string h in values)
                    {
                        // Each value is added separately. Several values give several OAUTH
                        // headers, and an empty collection leaves the action with none after the
                        // removal above.
                        action.Headers.Add("OAUTH", h);
                    }
                }
            }
            catch (System.Exception e)
            {
                DataStorageClientUtils.LogMessage("DS_ERROR_CONNECT_OAUTH");
                DataStorageClientUtils.LogException(e);
                // The new exception carries the service API versions and the original message but
                // not the original exception, so the logged exception is the only record of its
                // stack.
                throw new OAuthConnectionException(Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Common.RSServiceCapabilities.ApiVersion, Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Common.RSServiceCapabilities.ApiMinimumSupportedClientVersion, e.Message);
            }
        }
    }
}
