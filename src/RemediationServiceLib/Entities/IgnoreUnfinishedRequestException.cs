using System;

namespace RemediationServiceLib.Entities
{
    public class IgnoreUnfinishedRequestException : Exception
    {
        /// <summary>
        /// Carries only a message, with no inner exception or extra data.
        /// </summary>
        public IgnoreUnfinishedRequestException(string message) : base(message)
        {
        }
    }
}
