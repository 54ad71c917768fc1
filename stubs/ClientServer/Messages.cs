// Stand-in for the request and response messages of the cloud model service contract.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.Message
{
    public class SynchronousFileUploadRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelDataAccessToken DataAccessToken { get; set; }
        public string ApplicationId { get; set; }
        public string ScopingId { get; set; }
        public Dictionary<string, object> Attributes { get; set; }
        public long ContentLength { get; set; }
        public Stream Stream { get; set; }
    }

    public class SynchronousFileUploadResponseMessage
    {
        public string FileId { get; set; }
    }

    public class SaveRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public VersionNumber TargetVersion { get; set; }
        public bool FirstPassForCreateNewCentral { get; set; }
    }

    public class SaveResponseMessage
    {
        public ModelDataAccessToken DataAccessToken { get; set; }
    }

    public class CommitSaveRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public VersionNumber TargetVersion { get; set; }
        public string Comment { get; set; }
        public EpisodeGuid LatestEpisodeGuid { get; set; }
        public ModelDataAccessToken DataAccessToken { get; set; }
        public bool FirstPassForCreateNewCentral { get; set; }
    }

    public class CommitSaveResponseMessage
    {
        public ModelIdentity ModelIdentity { get; set; }
    }

    public class ReadDataRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelDataAccessToken DataAccessToken { get; set; }
        public ModelDataResourceInfo ResourceInfoToRead { get; set; }
    }

    /// <summary>
    /// Base of the responses that carry a stream; disposing the response disposes its stream.
    /// </summary>
    public abstract class StreamResponseMessage : IDisposable
    {
        protected abstract Stream Data { get; }

        public void Dispose()
        {
            Data?.Dispose();
        }
    }

    public class ReadDataResponseMessage : StreamResponseMessage
    {
        public Stream Stream { get; set; }
        protected override Stream Data => Stream;
    }

    public class WriteDataRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelDataAccessToken DataAccessToken { get; set; }
        public ModelDataResourceId ResourceIdToWrite { get; set; }
        public ModelDataResourceWriteAction ResourceWriteAction { get; set; }
        public string ModelDataResourceFileName { get; set; }
        public Stream Stream { get; set; }
        public long ContentLength { get; set; }
    }

    public class CommitWriteDataRequest
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelDataAccessToken DataAccessToken { get; set; }
        public ModelVersion LocalNewModelVersion { get; set; }
        public string Comment { get; set; }
        public IList<ModelDataResource> Resources { get; set; }
    }

    public class CommitWriteDataResponse
    {
        public ModelIdentity ModelIdentity { get; set; }
    }

    public class AbortWriteDataRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelDataAccessToken DataAccessToken { get; set; }
    }

    public class CommitWriteDataRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelDataAccessToken DataAccessToken { get; set; }
        public ModelVersion LocalNewModelVersion { get; set; }
        public string Comment { get; set; }
    }

    public class CommitWriteDataResponseMessage
    {
        public ModelIdentity ModelIdentity { get; set; }
    }

    public class RelinquishPermissionsRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelVersion LocalModelVersion { get; set; }
        public PermissionsTransactionId BasePermTransactionId { get; set; }
        public RelinquishPermissionsOperationData RelinquishPermissionsData { get; set; }
    }

    public class PermissionsUpdatesResponseMessage : StreamResponseMessage
    {
        public Stream PermissionsUpdatesData { get; set; }
        protected override Stream Data => PermissionsUpdatesData;
    }

    public class CheckoutAndRelinquishWorksetsRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelVersion LocalModelVersion { get; set; }
        public PermissionsTransactionId BasePermTransactionId { get; set; }
        public CheckoutAndRelinquishWorksetsData WorksetsData { get; set; }
    }

    public class CheckoutAndRelinquishWorksetsResponseMessage : StreamResponseMessage
    {
        public Stream PermissionsWorksetsUpdateData { get; set; }
        protected override Stream Data => PermissionsWorksetsUpdateData;
    }

    public class GrantDenyRetractEditingRequestsRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public ModelVersion LocalModelVersion { get; set; }
        public PermissionsTransactionId BasePermTransactionId { get; set; }
        public EditingRequestsData RequestsData { get; set; }
    }

    public class GrantDenyRetractEditingRequestsResponseMessage : StreamResponseMessage
    {
        public Stream PermissionsRequestsUpdateData { get; set; }
        protected override Stream Data => PermissionsRequestsUpdateData;
    }

    public class ReadAllPermissionsUpdatesRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public PermissionsTransactionId LocalTransId { get; set; }
        public ModelVersion LocalModelVersion { get; set; }
        public bool NoWaitOnContention { get; set; }
    }

    public class ReadAllPermissionsUpdatesResponseMessage : StreamResponseMessage
    {
        public Stream PermissionsUpdatesData { get; set; }
        public PermissionsTransactionId LatestTransId { get; set; }
        protected override Stream Data => PermissionsUpdatesData;
    }

    public class CheckoutElementsRequestMessage
    {
        public ServiceModelSessionToken SessionToken { get; set; }
        public PermissionsTransactionId BasePermTransactionId { get; set; }
        public Stream ToCheckoutElementsData { get; set; }
        public bool PreCheckout { get; set; }
        public bool PlaceRequest { get; set; }
        public ModelVersion LocalModelVersion { get; set; }
    }

    public class CheckoutElementsResponseMessage : StreamResponseMessage
    {
        public Stream PermissionsUpdatesData { get; set; }
        public bool Checkedout { get; set; }
        protected override Stream Data => PermissionsUpdatesData;
    }
}
