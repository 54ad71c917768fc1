// The cloud model service stand-in's data calls: reading a model's resources (by signed storage
// URI or through the service) and writing new versions.
using System;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace CloudStandIn
{
    public partial class CloudModelService
    {
        public ModelDataResourceMap BeginReadData(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion, ModelVersion requestedToModelVersion, out ModelDataAccessToken dataAccessToken, out bool possibleConflictsExist, ReadDataOption readDataOption) => throw new NotImplementedException();
        public ReadDataResponseMessage ReadData(ReadDataRequestMessage request) => throw new NotImplementedException();
        public Uri GetDataURI(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, ModelDataResourceInfo resourceInfo) => throw new NotImplementedException();
        public void EndReadData(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken, Guid clientModelGuid) => throw new NotImplementedException();
        public ModelDataAccessToken BeginWriteData(ServiceModelSessionToken sessionToken, ModelVersion localBaseInfo, VersionNumber targetVersion) => throw new NotImplementedException();
        public void WriteData(WriteDataRequestMessage request) => throw new NotImplementedException();
        public bool CheckForPreemptiveCommit(ServiceModelSessionToken sessionToken, ModelDataAccessToken dataAccessToken) => throw new NotImplementedException();
        public CommitWriteDataResponse CommitWrite(CommitWriteDataRequest request) => throw new NotImplementedException();
        public void AbortWriteData(AbortWriteDataRequestMessage request) => throw new NotImplementedException();
        public CommitWriteDataResponseMessage CommitWriteData(CommitWriteDataRequestMessage request) => throw new NotImplementedException();
        public void TimingLog(double time, string logString) => throw new NotImplementedException();
        public bool IsUpToDate(ServiceModelSessionToken sessionToken, ModelVersion localModelVersion) => throw new NotImplementedException();
    }
}
