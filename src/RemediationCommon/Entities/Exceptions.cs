/*
 * Exception types that let callers tell remediation outcomes apart by type rather than by message.
 * Each passes its message to Exception, and RebootRequiredException also passes an optional inner
 * exception.
 */
using System;

namespace RemediationCommon.Entities
{
    /// <summary>
    /// Thrown by DeleteFile once deletion is scheduled for reboot; the inner exception is the error
    /// that forced it.
    /// </summary>
    public class RebootRequiredException : Exception
    {
        public RebootRequiredException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ProcessNotFoundException : Exception
    {
        public ProcessNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown by TerminateProcess for a protected process id.
    /// </summary>
    public class FalsePositiveTerminationException : Exception
    {
        public FalsePositiveTerminationException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown by CheckFalsePositives for a path inside a protected folder.
    /// </summary>
    public class FalsePositiveDeletionException : Exception
    {
        public FalsePositiveDeletionException(string message) : base(message) { }
    }

    public class PartialFailureException : Exception
    {
        public PartialFailureException(string message) : base(message) { }
    }

    public class ProcessTerminationFailureException : Exception
    {
        public ProcessTerminationFailureException(string message) : base(message) { }
    }

    public class ServiceShutdownException : Exception
    {
        public ServiceShutdownException(string message) : base(message) { }
    }

    public class RequestIDNotFoundException : Exception
    {
        public RequestIDNotFoundException(string message) : base(message) { }
    }
}
