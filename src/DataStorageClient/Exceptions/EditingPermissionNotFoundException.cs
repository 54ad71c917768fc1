/*
 * Represents a missing editing permission as a central model error. DetailedErrorHandler builds it
 * by reflection, through the one-string constructor, for a 404 with the EditingPermissionNotFound
 * code.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class EditingPermissionNotFoundException : CentralModelException
    {
        public EditingPermissionNotFoundException(string errMsg, Exception innerException)
            : base(errMsg, innerException) { }

        public EditingPermissionNotFoundException() { }

        public EditingPermissionNotFoundException(string message) : base(message) { }

        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected EditingPermissionNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
