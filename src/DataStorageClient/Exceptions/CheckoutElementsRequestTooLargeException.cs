/*
 * Signals that a request to check out elements was too large. DetailedErrorHandler raises it for a
 * 413 response with the CheckoutElementsRequestTooLarge code, through the constructor that takes
 * one string.
 */
using System;
using System.Runtime.Serialization;

namespace DataStorageClient.Exceptions
{
    public class CheckoutElementsRequestTooLargeException : CentralModelException
    {
        public CheckoutElementsRequestTooLargeException(string errMsg, Exception innerException)
            : base(errMsg, innerException)
        { }

        public CheckoutElementsRequestTooLargeException()
        { }

        public CheckoutElementsRequestTooLargeException(string message)
            : base(message)
        { }

        [Obsolete(DiagnosticId = "SYSLIB0051")]
        protected CheckoutElementsRequestTooLargeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
