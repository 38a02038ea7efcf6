// Stand-in for Unity.Services.Core.RequestFailedException: a service call that failed, with its error code.
using System;

namespace Unity.Services.Core
{
    public class RequestFailedException : Exception
    {
        public int ErrorCode { get; }
        public RequestFailedException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public RequestFailedException(int errorCode, string message, Exception innerException) : base(message, innerException) { ErrorCode = errorCode; }
    }
}
