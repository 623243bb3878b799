using System;
using System.Net;

namespace CyveTor.Client.ServerCommunication
{
    public class HttpStatusCodeException : Exception
    {
        public HttpStatusCodeException(HttpStatusCode statusCode)
            : base($"Server answered {(int)statusCode} ({statusCode}).")
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
