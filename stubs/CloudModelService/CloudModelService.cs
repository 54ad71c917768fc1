// Stand-in for the cloud model service: one in-memory service that answers the service contract
// in process (registered with the proxy layer under the host's cloud server name) and the REST
// routes of the model clients (HTTP on 127.0.0.1, port from the host settings). It raises the
// faults a real service sends, as FaultException<...Fault>. This file holds its state and the
// checks every call makes; each concern's calls are in a file of their own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.Proxy;
using Autodesk.Revit.RS.Common.ClientServer.ServiceContract.Model;
using HostStandIn;

namespace CloudStandIn
{
    public partial class CloudModelService : IModelService, IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Guid, CloudModel> _models = new Dictionary<Guid, CloudModel>();
        private readonly List<CloudUser> _users = new List<CloudUser>();

        private CloudModelService(HostSettings settings)
        {
            Settings = settings;
            Bucket = "models";
            _users.Add(new CloudUser(int.TryParse(settings.UserId, out int id) ? id : 1, settings.UserName, settings.AccessToken));
        }

        public HostSettings Settings { get; private set; }

        /// <summary>
        /// The storage bucket the service keeps model data in.
        /// </summary>
        public string Bucket { get; private set; }

        /// <summary>
        /// Starts the service for the host settings: reachable through the proxy layer under the
        /// settings' server name and, when a REST port is set, over HTTP on 127.0.0.1.
        /// </summary>
        public static CloudModelService Start(HostSettings settings)
        {
            var service = new CloudModelService(settings);
            ProxyProvider.Instance.RegisterService<IModelService>(settings.ServerName, service);
            if (settings.RestPort > 0)
            {
                service.StartRest(settings.RestPort);
            }
            return service;
        }

        public void Dispose()
        {
            ProxyProvider.Instance.RegisterService<IModelService>(Settings.ServerName, null);
            StopRest();
        }

        /// <summary>
        /// Makes another user known to the service, signed in with the access token.
        /// </summary>
        public CloudUser AddUser(string name, string accessToken)
        {
            lock (_lock)
            {
                var user = new CloudUser(_users.Max(known => known.Id) + 1, name, accessToken);
                _users.Add(user);
                return user;
            }
        }

        public CloudModel FindModel(Guid modelGuid)
        {
            lock (_lock)
            {
                return _models.TryGetValue(modelGuid, out CloudModel model) ? model : null;
            }
        }

        public bool IsServiceAlive()
        {
            CheckOAuthHeader();
            return true;
        }

        /// <summary>
        /// The user whose access token the session carries; an unknown token is refused.
        /// </summary>
        private CloudUser Authenticate(ServiceSessionToken sessionToken)
        {
            CheckOAuthHeader();
            return UserByToken(sessionToken?.SSO_AccessToken)
                ?? throw new FaultException<UnauthenticatedUserFault>(new UnauthenticatedUserFault(), "The user is not signed in.");
        }

        /// <summary>
        /// Refuses a call that carries OAUTH header values naming no user's access token.
        /// </summary>
        private void CheckOAuthHeader()
        {
            string[] values = ServiceChannel<IModelService>.CurrentOAuthHeader;
            if (values != null && values.Length > 0 && !values.Any(value => RestUser(value) != null))
            {
                throw Fault<UnauthenticatedUserFault>("The OAUTH header names no signed-in user.");
            }
        }

        private CloudUser UserByToken(string accessToken)
        {
            lock (_lock)
            {
                return string.IsNullOrEmpty(accessToken) ? null : _users.FirstOrDefault(user => user.AccessToken == accessToken);
            }
        }

        private CloudUser UserById(int id)
        {
            lock (_lock)
            {
                return _users.FirstOrDefault(user => user.Id == id);
            }
        }

        /// <summary>
        /// The model of the session, for its signed-in user; a model that is not there is a
        /// missing-model fault naming its id.
        /// </summary>
        private CloudModel Model(ServiceModelSessionToken sessionToken, out CloudUser user)
        {
            user = Authenticate(sessionToken);
            Guid modelGuid = sessionToken.ModelIdentity?.IdentityGUID.GUID ?? Guid.Empty;
            return FindModel(modelGuid) ?? throw MissingModel(modelGuid);
        }

        private static FaultException<ModelMissingFault> MissingModel(Guid modelGuid)
        {
            return new FaultException<ModelMissingFault>(new ModelMissingFault(), "The central model is missing (GUID" + modelGuid + ")");
        }

        private static FaultException<T> Fault<T>(string message) where T : new()
        {
            return new FaultException<T>(new T(), message);
        }
    }
}
