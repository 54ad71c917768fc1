/*
 * A plain exception for insufficient resources that derives directly from Exception and has no
 * serialization constructor.
 */
using System;

namespace DataStorageClient.Exceptions
{
    public class InsufficientResourcesException : Exception
    {
        public InsufficientResourcesException(string errMsg, Exception innerException) : base(errMsg, innerException) { }

        public InsufficientResourcesException(string errMsg) : base(errMsg) { }

        public InsufficientResourcesException() { }
    }
}
