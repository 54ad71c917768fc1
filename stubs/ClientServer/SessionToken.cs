// Stand-in for the session tokens of the cloud model service's data contracts: who calls, from
// which machine, for which project and model.
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken
{
    public class ServiceSessionToken
    {
        public ServiceSessionToken(string purpose, string userName, string accessToken, string machineName, string operationGuid)
            : this(userName, userName, accessToken, machineName, operationGuid, purpose, "", "")
        {
        }

        public ServiceSessionToken(string userName, string ssoUserName, string ssoAccessToken, string machineName, string operationGuid, string purpose, string reserved, string projectGuid)
        {
            UserName = userName;
            SSO_UserName = ssoUserName;
            SSO_AccessToken = ssoAccessToken;
            ClientMachineName = machineName;
            OperationGUID = operationGuid;
            Purpose = purpose;
            ProjectGUID = projectGuid;
        }

        public string UserName { get; private set; }
        public string SSO_UserName { get; private set; }
        public string SSO_AccessToken { get; private set; }
        public string ClientMachineName { get; private set; }
        public string OperationGUID { get; set; }
        public string Purpose { get; private set; }
        public string ProjectGUID { get; private set; }
    }

    public class ServiceModelSessionToken : ServiceSessionToken
    {
        public ServiceModelSessionToken(ModelIdentity modelIdentity, string purpose, string userName, string accessToken, string machineName, string operationGuid)
            : base(purpose, userName, accessToken, machineName, operationGuid)
        {
            ModelIdentity = modelIdentity;
        }

        public ServiceModelSessionToken(ModelIdentity modelIdentity, string userId, string ssoUserName, string ssoAccessToken, string machineName, string operationGuid, string purpose, string reserved, string projectGuid)
            : base(userId, ssoUserName, ssoAccessToken, machineName, operationGuid, purpose, reserved, projectGuid)
        {
            ModelIdentity = modelIdentity;
        }

        public ModelIdentity ModelIdentity { get; private set; }
        public ModelLocation ModelLocation { get; set; }
    }
}
