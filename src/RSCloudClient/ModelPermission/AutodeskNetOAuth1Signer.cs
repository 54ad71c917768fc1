/*
 * Signs outgoing REST requests by putting an OAuth header from ManageSSO into the request's
 * Authorization header. SignAsHeader turns the request's HTTP method into an integer action code
 * through _actionMap, then asks ManageSSO for a header for the full URL and that code. If no
 * header comes back, it logs in once and asks again. The payload and custom signing methods return
 * empty results, and invalidation does nothing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Http;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Extensions;
using Autodesk.Revit.DB.ExceptionHelper;
using DataStorageClient.Exceptions;

namespace RSCloudClient.ModelPermission
{
    public class AutodeskNetOAuth1Signer : IRestRequestSigner
    {
        public System.Threading.Tasks.Task<Maybe<System.Net.Http.Headers.AuthenticationHeaderValue>> SignAsHeader(
          IRestClientContext context,
          CancellationToken cancellationToken)
        {
            HttpRequestMessage httpRequest = context.RequestContext.HttpRequest;
            int actionCode;
            // Methods outside the map, such as PATCH, throw here before any ManageSSO call is
            // made.
            if (!this._actionMap.TryGetValue(httpRequest.Method, out actionCode))
                throw new ArgumentException(
                  "Unsupported HttpMethod, ManageSSO can only handle GET POST HEAD PUT or DELETE");
            string requestUrl = httpRequest.RequestUri.ToString();
            // For example, a PUT request is looked up as code 3.
            string oauthHeader = ManageSSO.getOAuthHeader(requestUrl, actionCode);
            // An empty header is taken as not logged in, which leads to one login and one retry,
            // with no further check.
            if (oauthHeader.Length <= 0)
            {
                // The helper pairs the native exception name with
                // UnauthenticatedClientUserException, and it is disposed once the login and retry
                // have run.
                using (NativeExceptionHelper exceptionHelper =
                  new NativeExceptionHelper(new KeyValuePair<string, Exception>(
                    "RevitServerUnauthenticatedUserNativeException",
                    new UnauthenticatedClientUserException())))
                {
                    // These credentials go in by ref, but they are not read after the login.
                    string Username = string.Empty;
                    string Password = string.Empty;
                    ManageSSO.logIntoA360(ref Username, ref Password, exceptionHelper);
                    oauthHeader = ManageSSO.getOAuthHeader(requestUrl, actionCode);
                }
            }
            // Parse throws a FormatException if the header text is malformed.
            System.Net.Http.Headers.AuthenticationHeaderValue result =
              System.Net.Http.Headers.AuthenticationHeaderValue.Parse(oauthHeader);
            // The work runs synchronously and the cancellation token is never checked.
            return Task.FromResult((Maybe<System.Net.Http.Headers.AuthenticationHeaderValue>)result);
        }

        public System.Threading.Tasks.Task<Maybe<string>> SignAsPayload(
          IRestClientContext context,
          CancellationToken cancellationToken)
        {
            return Task.FromResult(Maybe.Empty<string>());
        }

        public System.Threading.Tasks.Task<Maybe<T>> SignAsCustom<T>(
          IRestClientContext context,
          CancellationToken cancellationToken)
          where T : class
        {
            return Task.FromResult(Maybe.Empty<T>());
        }

        /// <summary>
        /// Headers are not cached here, so there is nothing to invalidate.
        /// </summary>
        public void InvalidateSigning(IRestClientContext context)
        {
        }
        private readonly Dictionary<HttpMethod, int> _actionMap = new Dictionary<HttpMethod, int>()
    {
      {
        HttpMethod.Get,
        0
      },
      {
        HttpMethod.Post,
        1
      },
      {
        HttpMethod.Head,
        2
      },
      {
        HttpMethod.Put,
        3
      },
      {
        HttpMethod.Delete,
        4
      }
    };
    }
}
