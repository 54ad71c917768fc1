/*
 * Signs outgoing REST requests with an OAuth2 authorization header taken from the Revit single
 * sign-on state. If the current header is missing or empty, it makes the user log in and reads the
 * header again. Payload and custom signing return empty values, and invalidation does nothing.
 */
using Autodesk.Extensions;
using Autodesk.Http;
using Autodesk.Revit.DB.Collaborate;
using DataStorageClient.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB.ExceptionHelper;

namespace RSCloudClient.ModelPermission
{
    public class AutodeskNetOAuth2Signer : IRestRequestSigner
    {
        public Task<Maybe<AuthenticationHeaderValue>> SignAsHeader(IRestClientContext context, CancellationToken cancellationToken)
        {
            var header = ManageSSO.getOAuth2Header();

            // A header is treated as unusable when it does not parse or its parameter, the token
            // part, is blank.
            if (!AuthenticationHeaderValue.TryParse(header, out AuthenticationHeaderValue? authHeader) || string.IsNullOrWhiteSpace(authHeader?.Parameter))
            {
                // The helper pairs a native unauthenticated-user error with
                // UnauthenticatedClientUserException. The using declaration disposes it when the
                // if block ends, after the login attempt.
                using var exceptionHelper =
new NativeExceptionHelper(new KeyValuePair<string, System.Exception>(NativeExceptionHelper.RevitServerUnauthenticatedUserNativeException, new UnauthenticatedClientUserException()));
                var statusMessage = string.Empty;
                ManageSSO.logIntoA360(ref statusMessage, exceptionHelper);


                header = ManageSSO.getOAuth2Header();
                // Parse, unlike TryParse, throws if the header is still unparsable after login, so
                // a failed login surfaces as an exception rather than an empty header.
                authHeader = AuthenticationHeaderValue.Parse(header);
            }

            return Task.FromResult(Maybe.Create<AuthenticationHeaderValue>(authHeader));
        }

        public Task<Maybe<string>> SignAsPayload(IRestClientContext context, CancellationToken cancellationToken)
        {
            return Task.FromResult(Maybe.Empty<string>());
        }

        public Task<Maybe<T>> SignAsCustom<T>(IRestClientContext context, CancellationToken cancellationToken) where T : class
        {
            return Task.FromResult(Maybe.Empty<T>());
        }

        /// <summary>
        /// No cached signature is kept, so there is nothing to clear; each SignAsHeader call reads
        /// the header again.
        /// </summary>
        public void InvalidateSigning(IRestClientContext context)
        {
        }
    }
}
