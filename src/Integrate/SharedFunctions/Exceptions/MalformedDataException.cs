/*
 * Raised when data from the clinical system is not the XML document that was expected.
 */
using System;

namespace Integrate.SharedFunctions.Exceptions
{
    public class MalformedDataException : Exception
    {
        public MalformedDataException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
