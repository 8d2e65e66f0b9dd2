/*
 * Raised when the clinical system (the PMS) answers a request with an error message of its own.
 */
using System;

namespace Integrate.SharedFunctions.Exceptions
{
    public class PmsException : Exception
    {
        public PmsException(string message) : base(message)
        {
        }
    }
}
