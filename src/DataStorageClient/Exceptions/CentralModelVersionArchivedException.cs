/*
 * Marks a local model whose base version has been archived in the central model. It has the usual
 * constructor set plus a serialization constructor marked obsolete under SYSLIB0051.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class CentralModelVersionArchivedException : CentralModelException
    {
        public CentralModelVersionArchivedException(string errMsg, Exception innerException)
            : base(errMsg, innerException) { }

        public CentralModelVersionArchivedException() { }

        public CentralModelVersionArchivedException(string message) : base(message) { }

        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected CentralModelVersionArchivedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        /// <summary>
        /// Returns fixed text whatever message was passed to the constructor.
        /// </summary>
        public override string GetErrorDesciption() => "Local model's base version has been archived in the central model.";
    }
}
