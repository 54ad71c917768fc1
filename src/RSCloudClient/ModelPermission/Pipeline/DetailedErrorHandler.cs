/*
 * Turns failed model permission responses into typed exceptions after the rest of the pipeline has
 * run. Timeouts and HTTP request failures become ServerCommunicationException, while success and
 * 304 Not Modified pass through. A ModelRestResponse is looked up by its status and error code in
 * a fixed table. Other responses fall back to a special 404 case or to a generic
 * HttpResponseException. Every other failure ends in a throw.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using DataStorageClient.Exceptions;
using System;
using System.Net.Http;

namespace RSCloudClient.ModelPermission.Pipeline
{
    public class DetailedErrorHandler : RestClientPipelineDelegatingHandler
    {
        /// <summary>
        /// Keys pair a status with the response's error code, and the lookup is exact. A null code
        /// therefore matches only a response whose code is null, so a 400 with a code not listed
        /// does not fall back to the null entry.
        /// </summary>
        private static readonly IDictionary<(HttpStatusCode, string), Type> ErrorMap = 
            new Dictionary<(HttpStatusCode, string), Type>
            {
                {(HttpStatusCode.BadRequest, null),                          typeof(CentralModelException)},
                {(HttpStatusCode.BadRequest, "EditingPermissionInvalid"),    typeof(CentralModelException)},
                {(HttpStatusCode.BadRequest, "EditingPermissionForbidden"),  typeof(CentralModelException)},

                {(HttpStatusCode.Unauthorized, null),                        typeof(ServerUnauthenticatedUserException)},

                {(HttpStatusCode.Forbidden, null),                           typeof(ServerUnauthorizedResourceException)},
                {(HttpStatusCode.Forbidden, "ModelDataAccessTokenExpired"),  typeof(CentralModelDataAccessTokenExpiredException)},
                {(HttpStatusCode.Forbidden, "ModelDataAccessTokenInvalid"),  typeof(CentralModelDataAccessTokenInvalidException)},

                {(HttpStatusCode.NotFound,  "ModelMissing"),                 typeof(CentralModelMissingException)},
                {(HttpStatusCode.NotFound,  "EditingPermissionNotFound"),    typeof(EditingPermissionNotFoundException)},

                {(HttpStatusCode.Conflict, "ModelAlreadyExists"),            typeof(CentralModelAlreadyExistsException)},
                {(HttpStatusCode.Conflict, "ModelHasNewVersion"),            typeof(CentralModelHasNewVersionException)},
                {(HttpStatusCode.Conflict, "ModelIncompatibleRollback"),     typeof(CentralModelIncompatibleRollbackException)},
                {(HttpStatusCode.Conflict, "ModelIncompatibleRelinquish"),   typeof(CentralModelIncompatibleRelinquishException)},
                {(HttpStatusCode.Conflict, "ModelIncompatibleSTCWithoutSave"), typeof(CentralModelIncompatibleSTCWithoutSaveException)},
                {(HttpStatusCode.Conflict, "ModelAccessContention"),         typeof(CentralModelAccessContentionException)},
                {(HttpStatusCode.Conflict, "ModelVersionArchived"),          typeof(CentralModelVersionArchivedException)},
                {(HttpStatusCode.Conflict, "ModelNameBreaksConvention"),     typeof(ModelNameBreaksConventionException)},

                {(HttpStatusCode.RequestEntityTooLarge, "CheckoutElementsRequestTooLarge"), typeof(CheckoutElementsRequestTooLargeException)},

                {(HttpStatusCode.TooManyRequests, null),                     typeof(ServiceException)},
                {(HttpStatusCode.InternalServerError, null),                 typeof(ServiceException)}
            };

        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Runs the inner handlers first, so the response is checked only after they
                // finish.
                await base.InvokeAsync(context, cancellationToken).ConfigureAwait(false);
            } catch ( TimeoutException tEx )
            {
                // The original exception is kept as the inner exception.
                throw new ServerCommunicationException("Timeout communicating with model permissions service", tEx);
            } catch ( HttpRequestException rEx )
            {
                throw new ServerCommunicationException("HttpRequestException communicating with model permissions service", rEx);
            }
            var response = context.ResponseContext.Response;
            // This is the same success rule as EnsureSuccess.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotModified)
            {
                return;
            }
            Exception exc = null;
            if (response is ModelRestResponse modelResponse)
            {
                (HttpStatusCode, string) err = (modelResponse.StatusCode, modelResponse.Code);
                if (ErrorMap.TryGetValue(err, out Type excType))
                {
                    // For example, a 409 with code ModelHasNewVersion gives
                    // CentralModelHasNewVersionException with a message starting "(Conflict,
                    // ModelHasNewVersion): " followed by the service message.
                    string message = $"{err}: {modelResponse.Message}";
                    // Reflection calls the one-string constructor of the mapped type.
                    exc = Activator.CreateInstance(excType, message) as Exception;
                }
                else
                {
                    // A pair missing from the table, including a known status with a code not
                    // listed, gives a plain Exception that names the pair.
                    exc = new Exception($"Undefined error codes {err}");
                }
            }
            else if ( response.StatusCode == HttpStatusCode.NotFound )
            {
                // A 404 means a missing model only for GetModelResponse. Other response types are
                // reported with Forbidden status, not NotFound.
                if ( response is GetModelResponse )
                {
                    exc = new CentralModelMissingException();
                }
                else
                {
                    exc = new HttpResponseException(HttpStatusCode.Forbidden, "Unknown response " + response.GetType().Name);
                }
            }
            else
            {
                // Any other failure keeps its own status, with the response type name in the
                // message.
                exc = new HttpResponseException(response.StatusCode, "Unknown response " + response.GetType().Name);
            }

            throw exc;
        }
    }
}
