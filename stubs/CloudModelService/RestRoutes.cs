// The cloud model service stand-in's REST routes, served over HTTP on 127.0.0.1 from the same
// state as its service contract, under any leading path. Every request must carry the bearer
// access token of a user the service knows; errors are answered as JSON { "Code": ..., "Message": ... }
// with the status the model clients map. The path of the settings' ServiceConfig endpoint serves
// the configuration file the settings name.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.C4R.Model.Client.DataContracts.ModelData;
using Autodesk.Http;
using Newtonsoft.Json;

namespace CloudStandIn
{
    public partial class CloudModelService
    {
        private HttpListener _restListener;

        private void StartRest(int port)
        {
            _restListener = new HttpListener();
            _restListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _restListener.Start();
            Task.Run(RestAcceptLoop);
        }

        private void StopRest()
        {
            _restListener?.Close();
            _restListener = null;
        }

        private async Task RestAcceptLoop()
        {
            HttpListener listener = _restListener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => ServeRest(context));
            }
        }

        private void ServeRest(HttpListenerContext context)
        {
            if (Settings.Endpoints.TryGetValue("ServiceConfig", out string configUrl) && context.Request.Url.AbsolutePath == new Uri(configUrl).AbsolutePath)
            {
                ServeConfiguration(context.Response);
                return;
            }
            RestResponse result;
            try
            {
                CloudUser user = RestUser(context.Request.Headers["Authorization"])
                    ?? throw new RestError(HttpStatusCode.Unauthorized, null, "The request does not carry the access token of a signed-in user.");
                string[] segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                segments = segments.Skip(Math.Max(0, segments.Length - 5)).ToArray();
                if (segments.Length != 5 || segments[0] != "projects" || segments[2] != "models")
                {
                    throw new RestError(HttpStatusCode.NotFound, "RouteNotFound", "No route " + context.Request.Url.AbsolutePath);
                }
                CloudModel model = RestModel(segments[1], segments[3]);
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                switch (context.Request.HttpMethod + " " + segments[4])
                {
                    case "GET users":
                        result = RestUsersWithPermissions(model);
                        break;
                    case "POST users:relinquish":
                        result = RestRelinquishUsers(model, JsonConvert.DeserializeObject<RelinquishUsersRequest>(body));
                        break;
                    case "POST permissions:query":
                        result = RestQueryPermissions(model, JsonConvert.DeserializeObject<GetAllPermissionsRequest>(body), context.Request.Headers["If-None-Match"]);
                        break;
                    case "GET data":
                        result = RestReadData(model, user, context.Request.QueryString["timelineVersion"]);
                        break;
                    case "POST versions:restore":
                        result = RestRestoreModel(model, user, JsonConvert.DeserializeObject<RestoreModelRequest>(body));
                        break;
                    default:
                        throw new RestError(HttpStatusCode.NotFound, "RouteNotFound", "No route " + context.Request.HttpMethod + " " + segments[4]);
                }
            }
            catch (RestError error)
            {
                result = new ModelRestResponse { StatusCode = error.Status, Code = error.Code, Message = error.Message };
            }
            catch (Exception e)
            {
                result = new ModelRestResponse { StatusCode = HttpStatusCode.InternalServerError, Message = e.Message };
            }
            WriteRest(context.Response, result);
        }

        private static void WriteRest(HttpListenerResponse response, RestResponse result)
        {
            response.StatusCode = result.StatusCode == 0 ? (int)HttpStatusCode.OK : (int)result.StatusCode;
            foreach (var header in result.Headers)
            {
                response.Headers[header.Key] = header.Value;
            }
            if (result.StatusCode != HttpStatusCode.NotModified)
            {
                WriteJson(response, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result)));
            }
            response.Close();
        }

        private static void WriteJson(HttpListenerResponse response, byte[] bytes)
        {
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The configuration file the settings name; 404 while it is missing.
        /// </summary>
        private void ServeConfiguration(HttpListenerResponse response)
        {
            string file = Settings.FullPath(Settings.ConfigurationFile);
            if (File.Exists(file))
            {
                WriteJson(response, File.ReadAllBytes(file));
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            response.Close();
        }

        private CloudUser RestUser(string authorization)
        {
            const string scheme = "Bearer ";
            return authorization != null && authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
                ? UserByToken(authorization.Substring(scheme.Length).Trim())
                : null;
        }

        /// <summary>
        /// The model of the route; one that is not there, or not in the project of the route, is
        /// missing.
        /// </summary>
        private CloudModel RestModel(string projectGuid, string modelGuid)
        {
            Guid.TryParse(modelGuid, out Guid modelId);
            CloudModel model = FindModel(modelId);
            if (model == null || !Guid.TryParse(projectGuid, out Guid projectId) || !Guid.TryParse(model.ProjectGuid, out Guid modelProject) || projectId != modelProject)
            {
                throw new RestError(HttpStatusCode.NotFound, "ModelMissing", MissingModel(modelId).Message);
            }
            return model;
        }

        private class RestError : Exception
        {
            public RestError(HttpStatusCode status, string code, string message)
                : base(message)
            {
                Status = status;
                Code = code;
            }

            public HttpStatusCode Status { get; private set; }
            public string Code { get; private set; }
        }
    }
}
