using System.Runtime.Serialization;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Authorization;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.ModelAccess;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using System;

namespace DataStorageClient.Exceptions
{
    #region RevitServerModelManagementServices exception mapping

    /// <summary>
    /// Indicates PermissionsKeepOwnershipCall failed.
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<PermissionsKeepOwnershipFailedFault>))]
    public class PermissionsKeepOwnershipFailedException : CentralModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public PermissionsKeepOwnershipFailedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public PermissionsKeepOwnershipFailedException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public PermissionsKeepOwnershipFailedException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected PermissionsKeepOwnershipFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Indicates that the central model already exists.
    /// </summary>
    [Serializable]
    public class CentralModelAlreadyExistsException : System.Exception
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public CentralModelAlreadyExistsException() : base() { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        public CentralModelAlreadyExistsException(string errMsg) : base(errMsg) { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CentralModelAlreadyExistsException(string message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected CentralModelAlreadyExistsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Indicates that the destination model for copying or moving already exists.
    /// </summary>
    [Serializable]
    public class DestinationPathExistsException : System.Exception
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public DestinationPathExistsException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException) { }
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public DestinationPathExistsException() : base() { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public DestinationPathExistsException(string message) : base(message) { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected DestinationPathExistsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// to be used when Revit Server return corresponding fault (which is thrown in CAS server)
    /// The actual reason could be the model was under maintenance.
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<ModelAccessDeniedFault>))]
    public class CentralModelAccessDeniedException : CentralModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CentralModelAccessDeniedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public CentralModelAccessDeniedException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public CentralModelAccessDeniedException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected CentralModelAccessDeniedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// User-facing text for this fault; callers show it in place of the raw server message.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "Access to the central model was denied. A possible reason is because the model was under maintenance.";
        }
    }

    /// <summary>
    /// Indicates that the local model is incompatible with the central model.
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<ModelIncompatibleRelinquishFault>))]
    public class CentralModelIncompatibleRelinquishException : CentralModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CentralModelIncompatibleRelinquishException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public CentralModelIncompatibleRelinquishException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public CentralModelIncompatibleRelinquishException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected CentralModelIncompatibleRelinquishException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// The text speaks of relinquished elements, while the class summary speaks of
        /// incompatibility; the two describe the same fault.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "The local model's elements have been relinquished.";
        }
    }

    /// <summary>
    /// Indicates that the local model is incompatible with the central model.
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<ModelIncompatibleRollbackFault>))]
    public class CentralModelIncompatibleRollbackException : CentralModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CentralModelIncompatibleRollbackException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public CentralModelIncompatibleRollbackException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public CentralModelIncompatibleRollbackException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected CentralModelIncompatibleRollbackException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// This shares its text with the save-to-central-without-save case, so the user sees the
        /// same message for both faults.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "The local model is incompatible with the central model.";
        }
    }

    /// <summary>
    /// Indicates that the local model is incompatible with the central model because incompatible local save to central sync without save was made.
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<ModelIncompatibleSTCWithoutSaveFault>))]
    public class CentralModelIncompatibleSTCWithoutSaveException : CentralModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CentralModelIncompatibleSTCWithoutSaveException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public CentralModelIncompatibleSTCWithoutSaveException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public CentralModelIncompatibleSTCWithoutSaveException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected CentralModelIncompatibleSTCWithoutSaveException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// This shares its text with the rollback case; only the exception type tells the two
        /// faults apart.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "The local model is incompatible with the central model.";
        }
    }

    /// <summary>
    /// Indicates the central model is missing. May call recover
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<ModelMissingFault>))]
    public class CentralModelMissingException : CentralModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CentralModelMissingException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public CentralModelMissingException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public CentralModelMissingException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected CentralModelMissingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// User-facing text only. Any recovery is up to the caller.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "The central model is missing.";
        }
    }
}

namespace System.ServiceModel
{
    /// <summary>
    /// Indicates NotHostNode exception, which is caused by network routing error.
    /// </summary>
    [Serializable]
    public class NodeIsNotHostException : CommunicationException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public NodeIsNotHostException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public NodeIsNotHostException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public NodeIsNotHostException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected NodeIsNotHostException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
    #endregion
}

namespace DataStorageClient.Exceptions
{
    #region RevitServer Core

    /// <summary>
    /// This derives straight from Exception and has no fault mapping and no error description, so
    /// generic service-exception handling does not catch it.
    /// </summary>
    [Serializable]
    public class ServerCommandSkippedException : System.Exception
    {
        public ServerCommandSkippedException() { }
        public ServerCommandSkippedException(string message) : base(message) { }
        public ServerCommandSkippedException(string message, System.Exception innerException)
            : base(message, innerException) { }
        protected ServerCommandSkippedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// to be used when network communication occured between client and server.
    /// </summary>
    [Serializable]
    public class ServerCommunicationException : ServiceException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerCommunicationException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerCommunicationException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerCommunicationException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerCommunicationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public override string GetErrorDesciption()
        {
            return "The server-based central model could not be accessed because of a network communication error.";
        }
    }


    /// <summary>
    /// to be used when Revit Server return corresponding fault (which is thrown in CAS server)
    /// </summary>
    /// <remarks>
    /// ServerDataCorrupted
    ///     1 Server installation is corrupted. You must reinstall Revit Server.
    ///     2 The server-based central model is corrupted. You need to obtain a new central model.
    ///     3 The local model being synchronized is corrupted. You must discard the current changes and synchronize another copy of the model.
    ///     4 The local model is corrupted. You need to obtain a new working copy of the server-based central model.
    /// </remarks>
    [Serializable]
    public class ServerDataException : System.Exception
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerDataException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerDataException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerDataException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerDataException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// to be used when Revit Server return corresponding fault, including 3006 (which is thrown in CAS server), and exceptions after connecting to the model
    /// The actual reason could be:
    ///     1 the model was deleted due to permissions change and expiry (4054)
    ///     2 the model was removed from the server.(3006)
    ///     3 I/O failures related to the model.
    /// </summary>
    [Serializable]
    public class ServerModelException : System.Exception
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerModelException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerModelException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerModelException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerModelException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerModelCorruptedException indicates the model is marked corrupted.
    /// </summary>
    [Serializable]
    public class ServerModelCorruptedException : ServerModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerModelCorruptedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerModelCorruptedException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerModelCorruptedException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerModelCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerModelMissingException indicates the model is missing.
    /// </summary>
    [Serializable]
    public class ServerModelMissingException : ServerModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerModelMissingException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerModelMissingException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerModelMissingException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerModelMissingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// to be used when Revit Server return corresponding fault, including 3006 (which is thrown in CAS server), and exceptions after connecting to the model
    /// ServerPermissionException indicates that there can be changes in the server permissions. It is not thrown directly but instead one of the exceptions derived from it is thrown to distinguish the failure.
    /// </summary>
    /// <remarks>
    /// When receive this fault, application should try to reobtain the central model from UCSS server.
    /// </remarks>
    [Serializable]
    public class ServerPermissionException : System.Exception
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerPermissionException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerPermissionException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerPermissionException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerPermissionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ModelLockBusyException indicates that the software lock for the central model is busy.
    /// </summary>
    /// <remarks>
    /// This may caused by RS 4054. According to the back-end architecture, it is possible that 4054 (model refreshed) is returned when any client obtains model to local. Before the connection is established, the central model will be refreshed if the permission has changed. The application should simply display a dialog box to the user and have them retry, which will result in recovery.
    /// </remarks>
    [Serializable]
    public class ServerModelLockBusyException : ServerModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerModelLockBusyException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerModelLockBusyException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerModelLockBusyException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerModelLockBusyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerPermissionsIsInFutureFormatException indicates the Permissions file is in a future format.
    /// </summary>
    /// <remarks>
    /// When receive this fault, application should try to reconstruct the model.
    /// </remarks>
    [Serializable]
    public class ServerPermissionsIsInFutureFormatException : ServerPermissionException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerPermissionsIsInFutureFormatException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerPermissionsIsInFutureFormatException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerPermissionsIsInFutureFormatException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerPermissionsIsInFutureFormatException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerPermissionsIsInOlderFormatException indicates the Permissions file is in an older format than is supported by the server.
    /// </summary>
    /// <remarks>
    /// When receive this fault, application should try to upgrade the model.
    /// </remarks>
    [Serializable]
    public class ServerPermissionsIsInOlderFormatException : ServerPermissionException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerPermissionsIsInOlderFormatException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerPermissionsIsInOlderFormatException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerPermissionsIsInOlderFormatException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerPermissionsIsInOlderFormatException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerPermissionsIsObsoletedException indicates service accepted the call with changes applied.
    /// </summary>
    /// <remarks>
    /// If the return value is false, it means the method accepted the same permissions that the class has currently. Otherwise, the method accepted changes and the class is being restarted with new data.
    /// </remarks>
    [Serializable]
    public class ServerPermissionsIsObsoletedException : ServerPermissionException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerPermissionsIsObsoletedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerPermissionsIsObsoletedException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerPermissionsIsObsoletedException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerPermissionsIsObsoletedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerPermissionsIsReconstructedException indicates the central model is be re-written.
    /// </summary>
    /// <remarks>
    /// When receive this fault, application should reobtain the central model from UCSS server.
    /// </remarks>
    [Serializable]
    public class ServerPermissionsIsReconstructedException : ServerPermissionException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerPermissionsIsReconstructedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerPermissionsIsReconstructedException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerPermissionsIsReconstructedException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerPermissionsIsReconstructedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerPermissionsIsRenewedException indicates the model is reloaded.
    /// </summary>
    /// <remarks>
    /// When receive this fault, application should reobtain the central model from UCSS server.
    /// </remarks>
    [Serializable]
    public class ServerPermissionsIsRenewedException : ServerPermissionException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerPermissionsIsRenewedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerPermissionsIsRenewedException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerPermissionsIsRenewedException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerPermissionsIsRenewedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ServerPermissionsIsUpgradedException indicates the model is upgraded.
    /// </summary>
    /// <remarks>
    /// When receive this fault, application should reobtain the central model from UCSS server.
    /// </remarks>
    [Serializable]
    public class ServerPermissionsIsUpgradedException : ServerPermissionException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerPermissionsIsUpgradedException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerPermissionsIsUpgradedException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerPermissionsIsUpgradedException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerPermissionsIsUpgradedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// to be used when Revit Server return corresponding fault (which is thrown in CAS server)
    /// The actual reason could be:
    ///     1 There is an unidentified server failure.
    ///     2 The server application pool may have recycled.
    ///     3 Unable to load one or more of the requested DLLs in CAS server.(14300)
    /// </summary>
    [Serializable]
    public class ServerServiceInsideException : System.Exception
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerServiceInsideException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerServiceInsideException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerServiceInsideException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected ServerServiceInsideException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// This is raised in place of a WCF UnauthenticatedUserFault. Its base, ServiceException,
    /// supplies the error description contract.
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<UnauthenticatedUserFault>))]
    public class ServerUnauthenticatedUserException : DataStorageClient.Exceptions.ServiceException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerUnauthenticatedUserException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerUnauthenticatedUserException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerUnauthenticatedUserException(string message)
            : base(message)
        { }

        protected ServerUnauthenticatedUserException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// The text tells the user to sign in, because the fault means the session carried no valid
        /// identity.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "User is not sign in to Autodesk 360.";
        }
    }

    /// <summary>
    /// This is raised in place of a WCF UnauthorizedResourceFault: the user is known but may not
    /// reach the project.
    /// </summary>
    [Serializable]
    [FaultToExceptionMap(typeof(System.ServiceModel.FaultException<UnauthorizedResourceFault>))]
    public class ServerUnauthorizedResourceException : ServiceException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ServerUnauthorizedResourceException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public ServerUnauthorizedResourceException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public ServerUnauthorizedResourceException(string message)
            : base(message)
        { }

        protected ServerUnauthorizedResourceException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// User-facing text for a denied project.
        /// </summary>
        public override string GetErrorDesciption()
        {
            return "User is not authorized to access the specified A360 project.";
        }
    }
    #endregion


    /// <summary>
    /// AllowMultiple lets one exception class stand for several fault types, one attribute per
    /// fault.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FaultToExceptionMapAttribute : Attribute
    {
        /// <summary>
        /// This holds the closed generic FaultException&lt;T&gt; type that maps to the decorated
        /// exception class.
        /// </summary>
        public Type FaultType { get; private set; }

        public FaultToExceptionMapAttribute(Type faultType)
        {
            FaultType = faultType;
        }
    }

    /// <summary>
    /// to be used when Revit Server return corresponding fault (which is thrown in CAS server)
    /// </summary>
    [Serializable]
    public class UnauthenticatedClientUserException : CentralModelException
    {
        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="errMsg">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public UnauthenticatedClientUserException(string errMsg, System.Exception innerException)
            : base(errMsg, innerException)
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        public UnauthenticatedClientUserException()
            : base()
        { }

        /// <summary>
        /// A constructor that accepts an error message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public UnauthenticatedClientUserException(string message)
            : base(message)
        { }

        /// <summary>
        /// Constructor for serialization.
        /// </summary>
        /// <param name="info">Serialization data.</param>
        /// <param name="context">Description of the source and destination of the specified serialized stream.</param>
        protected UnauthenticatedClientUserException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
