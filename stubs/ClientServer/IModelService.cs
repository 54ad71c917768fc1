// Stand-in for the cloud model service contract and its capability constants.
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model
{
    public interface IModelService
    {
        bool IsServiceAlive();
        SynchronousFileUploadResponseMessage SynchronousUpload(SynchronousFileUploadRequestMessage request);
        bool ModelExists(ServiceModelSessionToken sessionToken);
        bool ModelExists(ServiceSessionToken sessionToken, string modelPath);
        ModelIdentity IdentifyModel(ServiceSessionToken sessionToken, string modelPath, bool usedForAccess);
        string LocateModel(ServiceModelSessionToken sessionToken);
        ModelIdentity CreateModel(ServiceModelSessionToken sessionToken, string modelPath, ProductReleaseVersion productReleaseVersion, DataFormatVersion dataFormatVersion, PermissionsFormatVersion permissionsFormatVersion);
        SaveResponseMessage BeginSave(SaveRequestMessage request);
        CommitSaveResponseMessage CommitSave(CommitSaveRequestMessage request);
        DataFormatVersion ModelDataFormatVersion(ServiceModelSessionToken sessionToken);
        ModelDataResourceMap BeginReadData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion, ModelVersion requestedToModelVersion, out ModelDataAccessToken dataAccessToken, out bool possibleConflictsExist, ReadDataOption readDataOption);
        ReadDataResponseMessage ReadData(ReadDataRequestMessage request);
        Uri GetDataURI(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfo);
        void EndReadData(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, Guid clientModelGuid);
        ModelDataAccessToken BeginWriteData(ServiceModelSessionToken sessionToken, ModelVersion localBaseInfo, VersionNumber targetVersion);
        void WriteData(WriteDataRequestMessage request);
        DataWritingCredentials GetDataWritingCredentials(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceId resourceId, string resourceFileName, long resourceSize, ModelDataResourceWriteAction writeAction);
        DataWritingCredentials GetWriteDataCredentials(ServiceModelSessionToken sessionToken);
        bool CheckForPreemptiveCommit(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken);
        CommitWriteDataResponse CommitWrite(CommitWriteDataRequest request);
        void AbortWriteData(AbortWriteDataRequestMessage request);
        CommitWriteDataResponseMessage CommitWriteData(CommitWriteDataRequestMessage request);
        void TimingLog(double time, string logString);
        PermissionsUpdatesResponseMessage RelinquishPermissions(RelinquishPermissionsRequestMessage request);
        CheckoutAndRelinquishWorksetsResponseMessage CheckoutAndRelinquishWorksets(CheckoutAndRelinquishWorksetsRequestMessage request);
        GrantDenyRetractEditingRequestsResponseMessage GrantDenyRetractEditingRequests(GrantDenyRetractEditingRequestsRequestMessage request);
        ReadAllPermissionsUpdatesResponseMessage ReadAllPermissionsUpdates_Stream(ReadAllPermissionsUpdatesRequestMessage request);
        CheckoutElementsResponseMessage CheckoutElements(CheckoutElementsRequestMessage request);
        bool IsUpToDate(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion);
        RevitServerStorageConfiguration GetRevitServerStorageConfiguration(ServiceModelSessionToken sessionToken);
    }
}

namespace Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Common
{
    public static class RSServiceCapabilities
    {
        public static string ApiVersion => "1.0";
        public static string ApiMinimumSupportedClientVersion => "1.0";
    }
}
