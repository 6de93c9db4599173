/*
 * Defines the exceptions RestClient and RetryPolicy throw, all deriving from RestClientException
 * so callers can catch one base type. In SendAsync, the HTTP subtypes mark the status codes 400,
 * 401, 403, 404, 500 and 503, and CommunicationException marks network failures. The configuration
 * and retry-policy types are thrown by constructors whose configuration is missing.
 */
using System;
using System.Collections.Generic;

namespace Rest
{
    public class BadRequestException : RestClientException
    {
        public BadRequestException(string message) : base(message)
        {
        }

        public BadRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class CommunicationException : RestClientException
    {
        public CommunicationException(string message) : base(message)
        {
        }

        public CommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ForbiddenException : RestClientException
    {
        public ForbiddenException(string message) : base(message)
        {
        }

        public ForbiddenException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class InternalServerException : RestClientException
    {
        public InternalServerException(string message) : base(message)
        {
        }

        public InternalServerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class NotFoundException : RestClientException
    {
        public NotFoundException(string message) : base(message)
        {
        }

        public NotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Initialize rethrows this type unchanged instead of wrapping it.
    /// </summary>
    public class RestClientConfigurationException : RestClientException
    {
        public RestClientConfigurationException(string message) : base(message)
        {
        }

        public RestClientConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class RetryPolicyException : RestClientException
    {
        public RetryPolicyException(string message) : base(message)
        {
        }

        public RetryPolicyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// RetryPolicy retries on this type by default, along with InternalServerException,
    /// CommunicationException and TimeoutException.
    /// </summary>
    public class ServiceUnavailableException : RestClientException
    {
        public ServiceUnavailableException(string message) : base(message)
        {
        }

        public ServiceUnavailableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class UnauthorizedException : RestClientException
    {
        public UnauthorizedException(string message) : base(message)
        {
        }

        public UnauthorizedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The base type carries the server's validation errors in Errors when the response body held
    /// them.
    /// </summary>
    public class RestClientException : Exception
    {
        public RestClientException(string message) : base(message)
        {
        }

        public RestClientException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Null when the server sent no parseable ServerError, and for exceptions that are not
        /// given Errors, such as those for 404 and 503.
        /// </summary>
        public IEnumerable<ModelError> Errors { get; set; }
    }
}
