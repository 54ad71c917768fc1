/*
 * Bundles what one download needs: the resource to fetch, the local file path to write, and the
 * session and access tokens used to request its signed URI.
 */
using System.Diagnostics.CodeAnalysis;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace RSCloudClient.SignedUriHelper
{
    public class ResourceToDownload
    {
        public ModelDataResourceInfo ResourceInfo { get; set; }
        public string LocalDataFile { get; set; }
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelDataAccessToken ModelDataAccessToken { get; set; }
    }
}
