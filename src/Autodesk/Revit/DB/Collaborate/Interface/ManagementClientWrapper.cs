using Autodesk.RevitServer.Management.Client;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataStorageClient.Exceptions;

namespace Autodesk.Revit.DB.Collaborate.Interface
{
    
    /// <summary>
    /// Static facade over ManagementClientInterface. Every public call builds a request, signs it
    /// with the single sign-on session and returns the library's task unchanged.
    /// </summary>
    public class ManagementClientWrapper
    {
        /// <summary>
        /// This process-wide flag makes ManagementClientInterface.Initialize run once per process.
        /// </summary>
        static bool _bInitialized = false;
        static void initialize()
        {
            if (!_bInitialized)
            {
                // The flag is set only after Initialize returns, so an Initialize that throws is
                // retried on the next call.
                ManagementClientInterface.Initialize();
                _bInitialized = true;
            }
        }

        /// <summary>
        /// This helper function throws random exception for debugging purpose.
        /// </summary>
        static Random rnd = new Random();
        /// <summary>
        /// This only throws when the debug switch is on; otherwise it does nothing. All public
        /// calls invoke it first, so a thrown exception stops the call before any request is built
        /// or signed.
        /// </summary>
        public static void throwRandomException()
        {
            if (DebugModeInterface.getManagementClientRandomExceptions())
            {
                // rnd.Next(1, 100) yields 1 to 99, so 15 of the 99 values throw, about 15% of
                // calls.
                if (rnd.Next(1, 100) <= 15)
                {
                    DataStorageServices.JournalService.outputComment("ManagementClientWrapper::throwRandomException");
                    // rnd.Next(1, 5) yields 1 to 4, picking among the authentication, HTTP and
                    // communication failures below.
                    switch (rnd.Next(1,5))
                    {
                        case 1:
                        throw new UnauthenticatedClientUserException();
                        case 2:
                        throw new Bcg.Http.HttpRequestStatusException(HttpStatusCode.Unauthorized);                        
                        case 3:
                        throw new Bcg.Http.HttpRequestStatusException(HttpStatusCode.Forbidden);
                        case 4:
                        throw new ServerCommunicationException();
                        default:
                        throw new Bcg.Http.HttpRequestStatusException(HttpStatusCode.ServiceUnavailable);
                    }
                }
            }
        }

        /// <summary>
        /// For now we are using per-session AT, as opposed to a per-request AT that ManageSSO supports.
        /// </summary>
        /// <param name="request">The API request object to populate.</param>
        static void getAuthenticationInformation(Autodesk.RevitServer.Management.Client.IRequest request)
        {
            // The helper maps a native failure named RevitServerUnauthenticatedUserNativeException
            // to an UnauthenticatedClientUserException. The login must run inside this using block
            // for that mapping to apply.
            using (Autodesk.Revit.DB.ExceptionHelper.NativeExceptionHelper ohelper = new Autodesk.Revit.DB.ExceptionHelper.NativeExceptionHelper(
                new KeyValuePair<string, Exception>("RevitServerUnauthenticatedUserNativeException", new UnauthenticatedClientUserException())
                ))
            {
            string SSOUserId = string.Empty;
            string accessToken = string.Empty;
            // This logs in first, so the session exists before the URL is signed. The returned id
            // and token are not used here; the signature carries the session.
            ManageSSO.logIntoA360(ref SSOUserId, ref accessToken, ohelper);

            string unsignedRequest = request.UnsignedUri.ToString();

            // The signature is taken from the request's UnsignedUri and Action as they stand now.
            // Callers must set the Action and ids before calling this.
            string signedRequest = ManageSSO.getSignedUrl(unsignedRequest, request.Action);

            string signatureScheme = "OAuth ";
            string signature = string.Empty;

            int index = signedRequest.IndexOf(signatureScheme);
            // Only a value that starts with the "OAuth " scheme and has text after it yields a
            // signature. For "OAuth abc", the signature is "abc". Any other shape leaves the
            // signature empty.
            if (0 == index && signedRequest.Length > signatureScheme.Length)
            {
                signature = signedRequest.Substring(signatureScheme.Length);
            }

            // An empty string is sent when the scheme prefix was missing.
            request.SignedRequest = signature;
            }
        }

        /// <summary>
        /// This returns the session's user id and access token through the ref parameters. It
        /// initializes first because it can be called before any request is built.
        /// </summary>
        static void getSessionAccessTokenAndUserId(ref string ssoUserId, ref string ssoAccessToken)
        {
            initialize();

            using (Autodesk.Revit.DB.ExceptionHelper.NativeExceptionHelper ohelper = new Autodesk.Revit.DB.ExceptionHelper.NativeExceptionHelper(
                new KeyValuePair<string, Exception>("RevitServerUnauthenticatedUserNativeException", new UnauthenticatedClientUserException())
                ))
            {
            ManageSSO.logIntoA360(ref ssoUserId, ref ssoAccessToken, ohelper);
            }
        }

        #region IManagementClient

        /// <summary>
        /// Create the Project Request to obtain all the projects constrained in the Project Request that is passed
        /// </summary>
        /// <returns>All the projects which fall under this request</returns>
        static Autodesk.RevitServer.Management.Client.IRequest CreateProjectRequest()
        {
            initialize();
            // Action defaults to Get. Add and Remove callers overwrite it after creation.
            Autodesk.RevitServer.Management.Client.IRequest request = new Autodesk.RevitServer.Management.Client.ProjectRequest();
            request.Action = DataAction.Get;
            return request;
        }

        /// <summary>
        /// Create the Model Request to obtain all the models constrained in the Project Request that is passed
        /// </summary>
        /// <returns>All the models which fall under this request</returns>
        static Autodesk.RevitServer.Management.Client.IModelRequest CreateModelRequest()
        {
            initialize();
            Autodesk.RevitServer.Management.Client.IModelRequest request = new Autodesk.RevitServer.Management.Client.ModelRequest();
            request.Action = DataAction.Get;
            return request;
        }

        /// <summary>
        /// Create the User Request to obtain all the users constrained in the Project Request that is passed
        /// </summary>
        /// <returns>All the projects which fall under this request</returns>
        static Autodesk.RevitServer.Management.Client.IUserRequest CreateUserRequest()
        {
            initialize();
            Autodesk.RevitServer.Management.Client.IUserRequest request = new Autodesk.RevitServer.Management.Client.UserRequest();
            request.Action = DataAction.Get;
            return request;
        }

        #region GetProjects

        /// <summary>
        /// Obtain all projects which are constrained in the Object Request that is passed
        /// </summary>
        /// <returns>All projects which are constrained by the Projects Request that is passed</returns>
        public static Task<IEnumerable<IProject>> GetProjectsAsync()
        {
            throwRandomException();
            Autodesk.RevitServer.Management.Client.IRequest request = CreateProjectRequest();
            // Signing comes last, after the request is fully built.
            getAuthenticationInformation(request);
            return ManagementClientInterface.GetProjectsAsync(request);
        }
#endregion

        #region GetModels

        /// <summary>
        /// Obtain all models contained within the project with the specified Guid.
        /// </summary>
        /// <param name="projectGuid">guid of the project containing models.</param>
        /// <returns>All models contained within the project with the specified Guid that is passed</returns>
        public static Task<IEnumerable<IModel>> GetModelsAsync(Guid projectGuid)
        {
            throwRandomException();
            Autodesk.RevitServer.Management.Client.IModelRequest request = CreateModelRequest();
            // The project id must be set before signing, so the signed URI names the project.
            request.Project.Id = projectGuid;
            getAuthenticationInformation(request);
            return ManagementClientInterface.GetModelsAsync(request);
        }
        #endregion

        #region GetProject

        /// <summary>
        /// Obtain the project with the specified Guid that is passed
        /// </summary>
        /// <param name="projectGuid">Guid of the project to get</param>
        /// <returns>The project with the specified Guid that is passed</returns>
        public static Task<IProject> GetProjectAsync(Guid projectGuid)
        {
            throwRandomException();
            Autodesk.RevitServer.Management.Client.IRequest request = CreateProjectRequest();
            // This reuses the project request with an id to fetch one project instead of all.
            request.Project.Id = projectGuid;
            getAuthenticationInformation(request);
            return ManagementClientInterface.GetProjectAsync(request);
        }

#endregion

        #region AddProject
        /// <summary>
        /// Add a project on the text server with the Project object that is passed.
        /// </summary>
        /// <param name="project">The project to add on the text server</param>
        /// <returns>The project that was added</returns>
        public static Task<IProject> AddProjectAsync(IProject project)
        {
            throwRandomException();

            Autodesk.RevitServer.Management.Client.IRequest request = CreateProjectRequest();
            // Action is switched to Add before the project is mapped in and before signing.
            request.Action = DataAction.Add;

            // AutoMapper converts the wrapper's IProject into the library's Project object. It
            // replaces the Project instance the request was created with.
            request.Project = AutoMapper.Mapper.Map<Autodesk.RevitServer.Management.Client.ObjectModel.Project>(project);
            getAuthenticationInformation(request);
            return ManagementClientInterface.AddProjectAsync(request);
        }

#endregion

        #region AddUser

        /// <summary>
        /// Add a user to the project with the specified Id..
        /// </summary>
        /// <param name="projectId">Guid of project to add user.</param>
        /// <param name="user">The user to add on the the text server</param>
        /// <returns>The user that was added</returns>
        public static Task<IUser> AddUserAsync(Guid projectId, IUser user)
        {
            throwRandomException();
            Autodesk.RevitServer.Management.Client.IUserRequest request = CreateUserRequest();
            // Action is set to Add before signing. The project id and the user are placed on the
            // request.
            request.Action = DataAction.Add;

            request.Project.Id = projectId;
            request.User = AutoMapper.Mapper.Map<Autodesk.RevitServer.Management.Client.ObjectModel.User>(user);
            getAuthenticationInformation(request);
            return ManagementClientInterface.AddUserAsync(request);
        }
        #endregion

        #region GetUsers
        /// <summary>
        /// Obtain all users which are contained in the project with the specified Guid that is passed
        /// </summary>
        /// <param name="projectId">Guid of the project.</param>
        /// <returns>All users which are contained in the project with the specified Guid that is passed</returns>
        public static Task<IEnumerable<IUser>> GetUsersAsync(Guid projectId)
        {
            throwRandomException();
            Autodesk.RevitServer.Management.Client.IUserRequest request = CreateUserRequest();
            request.Project.Id = projectId;
            getAuthenticationInformation(request);
            return ManagementClientInterface.GetUsersAsync(request);
        }
        #endregion

        #region RemoveUser
        /// <summary>
        /// Remove a user from the project with the specified Guid and the user id that is passed.
        /// </summary>
        /// <param name="projectId">Guid of project to remove user from.</param>
        /// <param name="userSsoId">Id of user to remove from project.</param>
        /// <returns>The task added to the asynchronous work queue.</returns>
        public static Task RemoveUserAsync(Guid projectId, string userSsoId)
        {
            throwRandomException();
            Autodesk.RevitServer.Management.Client.IUserRequest request = CreateUserRequest();
            // Both the project id and the user's single sign-on id must be set before signing, to
            // identify the membership to remove.
            request.Action = DataAction.Remove;

            request.Project.Id = projectId;
            request.User.Id = userSsoId;
            getAuthenticationInformation(request);
            return ManagementClientInterface.RemoveUserAsync(request);
        }
        #endregion

        /// <summary>
        /// Uses local session to retrieve the user's A360 access token and then uses it to getUsers to check project access.
        /// </summary>
        /// <returns>A task that holds a Boolean value indicating the project's access result.</returns>
        public static Task<bool> HasProjectAccess()
        {

            throwRandomException();
            string ssoUserId = string.Empty;
            string ssoAccessToken = string.Empty;
            // This fetches the signed-in user's id from the session, so the access check is for
            // the current user.
            getSessionAccessTokenAndUserId(ref ssoUserId, ref ssoAccessToken);

            Autodesk.RevitServer.Management.Client.IUserRequest request = CreateUserRequest();
            // This re-states Get, which CreateUserRequest already set. The check is a read.
            request.Action = DataAction.Get;

            // The user id comes from the session login above, not from a caller argument.
            request.User.Id = ssoUserId;
            getAuthenticationInformation(request);
            return ManagementClientInterface.HasProjectAccess(request);
        }

        #endregion
    }
}
