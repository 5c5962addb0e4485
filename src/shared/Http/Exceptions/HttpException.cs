/*
 * Defines one HttpException subclass for each HTTP error status the code handles, and each
 * subclass fixes its numeric status code. Callers can catch by type or read StatusCode. The base
 * constructor is protected, so instances come only from subclasses, and each one stores the
 * response body next to the message.
 */
using System;

namespace Shared.Http.Exceptions
{
    public class HttpBadGatewayException : HttpException
    {
        public HttpBadGatewayException(string message, string body) : 
            base(502, message, body)
        {
        }
    }

    public class HttpConflictException : HttpException
    {
        public HttpConflictException(string message, string body) : 
            base(409, message, body)
        {
        }
    }

    /// <summary>
    /// StatusCode holds the numeric status and Body holds the raw response body text, while the
    /// message goes to Exception.Message.
    /// </summary>
    public class HttpException : Exception
    {
        public int StatusCode { get; }
        public string Body { get; }

        protected HttpException(int statusCode, string message, string body) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }
    }

    public class HttpForbiddenException : HttpException
    {
        public HttpForbiddenException(string message, string body) : 
            base(403, message, body)
        {
        }
    }

    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string message, string body) : 
            base(500, message, body)
        {
        }
    }

    public class HttpLicenseException : HttpException
    {
        /// <summary>
        /// License failures map to status 402.
        /// </summary>
        public HttpLicenseException(string message, string body) : 
            base(402, message, body)
        {
        }
    }

    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string message, string body) : 
            base(406, message, body)
        {
        }
    }

    public class HttpNotAllowedException : HttpException
    {
        public HttpNotAllowedException(string message, string body) : 
            base(405, message, body)
        {
        }
    }

    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string message, string body) :
            base(404, message, body)
        {
        }
    }

    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body) :
            base(412, message, body)
        {
        }
    }

    public partial class HttpResponseException : HttpException
    {
        /// <summary>
        /// Exposes the response code and message as objects, next to the integer StatusCode
        /// inherited from the base.
        /// </summary>
        public HttpResponseCode ResponseCode { get; }
        public HttpResponseMessage ResponseMessage { get; }
    }

    public class HttpSeeOtherException : HttpException
    {
        /// <summary>
        /// A 303 also carries the redirect target, stored in Location exactly as given.
        /// </summary>
        public HttpSeeOtherException(string message, string body, string location) :
            base(303, message, body) => Location = location;

        public string Location { get; }
    }

    public class HttpServiceUnavailableError : HttpException
    {
        /// <summary>
        /// Both HttpServiceUnavailableError and HttpServiceUnavailableException report 503. A
        /// handler for one type does not catch the other, while catching HttpException covers both.
        /// </summary>
        public HttpServiceUnavailableError(string message, string body) :
            base(503, message, body)
        {
        }
    }

    public class HttpServiceUnavailableException : HttpException
    {
        public HttpServiceUnavailableException(string message, string body) :
            base(503, message, body)
        {
        }
    }

    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string message, string body) :
            base(401, message, body)
        {
        }
    }

    public class HttpUnprocessableEntityException : HttpException
    {
        public HttpUnprocessableEntityException(string message, string body) :
            base(422, message, body)
        {
        }
    }
}
