/*
 * Raised for a model name that breaks a naming convention, which DetailedErrorHandler creates for
 * a 409 with the ModelNameBreaksConvention code. Unlike the central-model exceptions, it derives
 * straight from Exception.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class ModelNameBreaksConventionException : Exception
    {
        public ModelNameBreaksConventionException()
        {
        }

        public ModelNameBreaksConventionException(string errMsg)
          : base(errMsg)
        {
        }

        public ModelNameBreaksConventionException(string message, Exception innerException)
        : base(message, innerException)
        {
        }

        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected ModelNameBreaksConventionException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }
    }
}
