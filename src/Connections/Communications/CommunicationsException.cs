/*
 * An exception carrying a message and the inner exception that caused it.
 */
namespace Core.Connections.Communications
{
    using System;

    public class CommunicationsException : Exception
    {
        public CommunicationsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
