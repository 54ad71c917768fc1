/*
 * Sorts exceptions raised by model service calls and rethrows them as the client's own exception
 * types. Each Handle method either throws a wrapping exception when its input matches the fault
 * types it covers, or returns false, so a caller can try several in turn.
 * HandleServiceInsideException throws for any input. Some fault types match more than one handler,
 * so the order in which a caller tries them decides which wrapper is thrown.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using Amazon.S3;

using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.System;
using DataStorageClient.Exceptions;

namespace DataStorageClient
{
    public static class DataStorageExceptionHandlerUtility
    {
        #region Error Handlers for exceptions

        /// <summary>
        /// Matches the communication classes recognised below and also an already wrapped
        /// ServerCommunicationException, which is wrapped again with the original kept as inner
        /// exception. Anything else returns false.
        /// </summary>
        public static bool HandleServiceCommunicationException(Exception e)
        {
            if (IsServiceCommunicationException(e) || e is ServerCommunicationException)
            {
                throw new ServerCommunicationException(e.Message, e);
            }

            return false;
        }

        /// <summary>
        /// Only a fault whose detail type is ServiceFault counts. Faults with any other detail type
        /// return false.
        /// </summary>
        public static bool IsGeneralServiceFault(Exception ex)
        {
            return ex is FaultException<ServiceFault>;
        }

        /// <summary>
        /// Returns true for failures to reach or talk to the service, including proxy generation,
        /// disposed channels, timeouts, activation failures, malformed URIs, quota overruns and
        /// Amazon S3 errors.
        /// </summary>
        public static bool IsServiceCommunicationException(Exception e)
        {
            if (e is Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions.ProxyGenerationException)
            {
                return true;
            }

            // FaultException derives from CommunicationException, so service faults must be
            // rejected here; otherwise the next test would classify them as communication errors.
            if (e is FaultException)
            {
                return false;
            }

            if (e is CommunicationException || e is ObjectDisposedException ||
                e is System.TimeoutException || e is System.ServiceModel.ServiceActivationException ||
                e is System.UriFormatException || e is System.ServiceModel.QuotaExceededException)
            {
                return true;
            }

            // S3 errors are grouped with transport errors, so HandleServiceCommunicationException
            // also wraps them as ServerCommunicationException.
            if (e is AmazonS3Exception)
                return true;

            return false;
        }

        /// <summary>
        /// Has no type check: any exception becomes a ServerServiceInsideException, so a handler
        /// tried after this one is never reached.
        /// </summary>
        public static bool HandleServiceInsideException(Exception e)
        {
            throw new ServerServiceInsideException(e.Message, e);
        }

        /// <summary>
        /// Covers contention, access denial, corruption, expired or invalid tokens, general model
        /// faults, version conflicts and missing models. Missing, corrupted and contention faults
        /// also match narrower handlers below that throw other types, so whichever handler is tried
        /// first decides.
        /// </summary>
        public static bool HandleServiceDataException(Exception e)
        {
            if (e is FaultException<ModelAccessContentionFault> ||
                e is FaultException<ModelAccessDeniedFault> ||
                e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelCorruptedFault> ||
                e is FaultException<ModelDataAccessTokenExpiredFault> ||
                e is FaultException<ModelDataAccessTokenInvalidFault> ||
                e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelFault> ||
                e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelHasNewVersionFault> ||
                e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelIncompatibleRollbackFault> ||
                e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelIncompatibleRelinquishFault> ||
                e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelIncompatibleSTCWithoutSaveFault> ||
                e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelMissingFault>)
            {
                throw new ServerDataException(e.Message, e);
            }

            return false;
        }

        public static bool HandleServicePermissionException(Exception e)
        {
            // Check whether this is FaultException
            if (!(e is FaultException)) return false;

            // Only the PermissionSourceCorruptionFault detail type counts as a permission error.
            if (e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.PermissionSourceCorruptionFault>)
            {
                throw new ServerPermissionException(e.Message, e);
            }

            // Otherwise, this is not a permission-error fault
            return false;
        }

        public static bool HandleModelAlreadyExists(Exception e)
        {
            // Check whether this is FaultException
            if (!(e is FaultException)) return false;

            // Only a ModelAlreadyExistsFault is converted. It keeps the fault's message and the
            // fault as inner exception.
            if (e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelAlreadyExistsFault>)
            {
                throw new CentralModelAlreadyExistsException(e.Message, e);
            }

            // Otherwise, this is not a model-already-exists fault
            return false;
        }

        // Expressed internal, because it needs to refer to internal classes
        internal static bool HandleModelMissingException(Exception e, ServiceModelSessionToken modelSessionToken)
        {
            // Check whether this is ModelMissingFault
            if (e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelMissingFault> || e is ServerModelMissingException)
            {
                // With a null token the cleanup is skipped but the exception is still thrown. With
                // a token, the node info stored for that model identity is deleted before
                // throwing.
                if (modelSessionToken != null)
                {
                    NodeInfoManager.Instance.DeleteNodeInfo(modelSessionToken.ModelIdentity);
                }

                // The new exception has no message or inner exception. An input that is already a
                // ServerModelMissingException is replaced by a fresh one after the cleanup.
                throw new ServerModelMissingException();
            }

            // Otherwise, it is not kind of fault exceptions
            return false;
        }

        // Expressed internal, because it needs to refer to internal classes
        internal static bool HandleModelCorruptedException(Exception e)
        {
            // Check whether this is ModelCorruptedFault
            if (e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Model.ModelCorruptedFault>)
            {
                throw new ServerModelCorruptedException();
            }

            // Otherwise, it is not kind of fault exceptions
            return false;
        }

        /// <summary>
        /// Authentication and authorization faults map to separate exception types, both created
        /// without the fault's message.
        /// </summary>
        internal static bool HandleAuthenticationException(Exception e)
        {
            // Check whether this is UnauthenticatedUserFault
            if (e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization.UnauthenticatedUserFault>)
            {
                throw new ServerUnauthenticatedUserException();
            }

            // Otherwise, it is not kind of fault exceptions
            return false;
        }

        internal static bool HandleAuthorizationException(Exception e)
        {
            // Check whether this is UnauthorizedResourceFault
            if (e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization.UnauthorizedResourceFault>)
            {
                throw new ServerUnauthorizedResourceException();
            }

            // Otherwise, it is not kind of fault exceptions
            return false;
        }

        // Expressed internal, because it needs to refer to internal classes
        internal static bool HandleModelAccessContentionException(Exception e)
        {
            // Unlike the other internal handlers, this one keeps the fault's message and the fault
            // as inner exception.
            if (e is FaultException<Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess.ModelAccessContentionFault>)
            {
                throw new ServerModelLockBusyException(e.Message, e);
            }

            return false;
        }

        #endregion Error Handlers for exceptions
    }
}
