using Autodesk.Revit.DB;
using System;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.RS.Common.ClientServer.Proxy.Actions;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;

namespace DataStorageClient
{
    // OAuth - Interfaces update on header
    public static partial class DataStorageClientOAuthHeaderUpdater
    {
        /// <summary>
        /// Call before each request: the header is a single static value shared by all outgoing
        /// calls, so it carries whichever address and request type were signed last.
        /// </summary>
        public static void updateOAuthHeader(IClientAction action, int requestType)
        {
            // Get the model service endpoint for the action
            Uri dataStorageUri = ProxyProvider.Instance.GetProxyUri<IModelService>(action);
            // Acquire the signed OAuth header string
            string signedUrl = ManageSSO.getSignedUrl(dataStorageUri.AbsoluteUri, requestType);
            // No null or empty check here; whatever the signer returns replaces the previous
            // header.
            AuthHeaderInserter.OAuthHeader = signedUrl;
        }
    }
}
