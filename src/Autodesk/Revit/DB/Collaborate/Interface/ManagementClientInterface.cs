/*
 * Adapts the Revit Server management clients to the local IProject, IModel and IUser types.
 * Initialize must run before any other method: it creates the three static clients, installs
 * SignRequest as the factory's request signer and registers two-way AutoMapper maps for each type
 * pair. Each async method passes its request to a client and, in a ContinueWith continuation, maps
 * the client objects to the local interfaces. AddProductInformation sets the shared _version,
 * which AddProjectAsync later stamps onto every new project.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Bcg.Http;
using Autodesk.Revit.DB.ExceptionHelper;
using Autodesk.RevitServer.Management.Client;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using AUTH = Autodesk.RevitServer.Management.Client.ObjectModel;
using IEXTERNALSERVICE = Autodesk.RevitServer.Management.Client.ObjectModel.ExternalService;
using IMODEL = Autodesk.RevitServer.Management.Client.ObjectModel.Model;
using IPROJECT = Autodesk.RevitServer.Management.Client.ObjectModel.Project;
using IUSER = Autodesk.RevitServer.Management.Client.ObjectModel.User;
using System.Net;
using DataStorageClient.Exceptions;

namespace Autodesk.Revit.DB.Collaborate.Interface
{
    public class ManagementClientInterface
    {
        /// <summary>
        /// Null until Initialize runs, so calling any async method before then throws a
        /// NullReferenceException.
        /// </summary>
        private static IProjectClient _projectClient = null;
        private static IModelClient _modelClient = null;
        private static IUserClient _userClient = null;
        /// <summary>
        /// Stays V2015 unless AddProductInformation finds a known year in the product string.
        /// </summary>
        private static ProjectVersion _version = ProjectVersion.V2015;
        private static Dictionary<string, ProjectVersion> _versionMap = new Dictionary<string, ProjectVersion>
        {
            {"2015", ProjectVersion.V2015},
            {"2016", ProjectVersion.V2016},
            {"2017", ProjectVersion.V2017}
        };

        public static void Initialize()
        {
            var factory = new ManagementClientFactory();
            // Puts 404 into the default retry options' StatusCodeExceptions; GetModelsAsync is the
            // one method here that turns a 404 into an empty list.
            ManagementClientFactory.DefaultRetryOptions.StatusCodeExceptions.Add(HttpStatusCode.NotFound);
            ManagementClientFactory.SignRequest = SignRequest;
            _projectClient = factory.CreateProjectClient();
            _modelClient = factory.CreateModelClient();
            _userClient = factory.CreateUserClient();
            AutoMapper.Mapper.CreateMap<IEXTERNALSERVICE, IExternalService>();
            AutoMapper.Mapper.CreateMap<IExternalService, IEXTERNALSERVICE>();
            AutoMapper.Mapper.CreateMap<IPROJECT, IProject>();
            AutoMapper.Mapper.CreateMap<IProject, IPROJECT>();
            AutoMapper.Mapper.CreateMap<IMODEL, IModel>();
            AutoMapper.Mapper.CreateMap<IModel, IMODEL>();
            AutoMapper.Mapper.CreateMap<IUSER, IUser>();
            AutoMapper.Mapper.CreateMap<IUser, IUSER>();
        }

        public static void AddProductInformation(string name, string version)
        {
            // Each run of whitespace becomes a single dot: "Revit Architecture" and "2016 R2"
            // become "Revit.Architecture" and "2016.R2". GetProjectVersion then searches
            // "Revit.Architecture2016.R2", finds "2016" and sets V2016.
            name = Regex.Replace(name, @"\s+", ".");
            version = Regex.Replace(version, @"\s+", ".");
            ManagementClientFactory.AddProductInformation(name, version);
            _version = GetProjectVersion(name + version);
        }

        public static AuthenticationHeaderValue SignRequest(IRequest request)
        {
            // The helper is handed to the login call and disposed once the header has been built,
            // whether signing succeeds or throws.
            using (var exceptionHelper = new NativeExceptionHelper(new KeyValuePair<string, Exception>("RevitServerUnauthenticatedUserNativeException", new UnauthenticatedClientUserException())))
            {
                var username = string.Empty;
                var token = string.Empty;
                // Fills username and token by ref; the signed value below comes from the request's
                // unsigned URI and action alone.
                ManageSSO.logIntoA360(ref username, ref token, exceptionHelper);
                var signedUrl = ManageSSO.getSignedUrl(request.UnsignedUri.ToString(), request.Action);
                // AuthenticationHeaderValue.Parse throws FormatException if the signed string is
                // not a valid header value.
                var result = AuthenticationHeaderValue.Parse(signedUrl);
                return result;
            }
        }

        public static Task<IEnumerable<IProject>> GetProjectsAsync(IRequest request)
        {
            // ContinueWith runs even when the client task faults; reading t.Result then rethrows,
            // so the returned task carries the fault.
            return _projectClient.GetAll(request).ContinueWith<IEnumerable<IProject>>(t =>
            {
                var projects = t.Result;
                var result = new List<IProject>();
                foreach (var project in projects)
                {
                    result.Add(AutoMapper.Mapper.Map<IPROJECT, IProject>(project));
                }
                return result;
            });
        }

        public static Task<IProject> GetProjectAsync(IRequest request)
        {
            return _projectClient.Get(request).ContinueWith(t =>
            {
                return AutoMapper.Mapper.Map<IPROJECT, IProject>(t.Result);
            });
        }

        public static Task<IProject> AddProjectAsync(IRequest request)
        {
            // Writes into the caller's request object, so the product-derived version goes out
            // with every project added.
            request.Project.Version = _version;
            return _projectClient.Add(request).ContinueWith(t =>
            {
                return AutoMapper.Mapper.Map<IPROJECT, IProject>(t.Result);
            });
        }

        public static Task<IEnumerable<IModel>> GetModelsAsync(IModelRequest request)
        {
            return _modelClient.GetAll(request).ContinueWith<IEnumerable<IModel>>(t =>
            {
                var result = new List<IModel>();
                // Only a 404 wrapped as the inner exception becomes an empty list. Any other fault
                // rethrows when t.Result is read below.
                if (t.IsFaulted && t.Exception != null && t.Exception.InnerException != null)
                {
                    var ex = t.Exception.InnerException as HttpRequestStatusException;
                    if (ex != null && ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        return result;
                    }
                }
                var models = t.Result;
                foreach (var model in models)
                {
                    result.Add(AutoMapper.Mapper.Map<IMODEL, IModel>(model));
                }
                return result;
            });
        }

        public static Task<IUser> AddUserAsync(IUserRequest request)
        {
            return _userClient.Add(request).ContinueWith(t =>
            {
                return AutoMapper.Mapper.Map<IUSER, IUser>(t.Result);
            });
        }

        public static Task<IEnumerable<IUser>> GetUsersAsync(IUserRequest request)
        {
            return _userClient.GetAll(request).ContinueWith<IEnumerable<IUser>>(t =>
            {
                var users = t.Result;
                var result = new List<IUser>();
                foreach (var user in users)
                {
                    result.Add(AutoMapper.Mapper.Map<IUSER, IUser>(user));
                }
                return result;
            });
        }

        public static Task RemoveUserAsync(IUserRequest request)
        {
            return _userClient.Remove(request);
        }

        public static Task<bool> HasProjectAccess(IUserRequest request)
        {
            // Any fault or cancellation of the lookup, or a failure reading IsAuthorized, is
            // caught and reported as no access (false) rather than surfacing as an error.
            return _userClient.GetUserInformationAsync(request).ContinueWith(t =>
            {
                try
                {
                    return t.Result.IsAuthorized;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Returns the value of the first map key found anywhere in the string, or V2015 if none is
        /// found. For example, "Revit2017" matches "2017" and gives V2017, while "Revit2018" gives
        /// V2015.
        /// </summary>
        private static ProjectVersion GetProjectVersion(string version)
        {
            var projectVersion = ProjectVersion.V2015;
            foreach (var versionPair in _versionMap)
            {
                if (version.IndexOf(versionPair.Key, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    projectVersion = versionPair.Value;
                    break;
                }
            }
            return projectVersion;
        }
    }
}
