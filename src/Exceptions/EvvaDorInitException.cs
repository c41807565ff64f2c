/*
 * Exception type with the three usual constructors: no arguments, a message, or a message with an
 * inner exception.
 */
using System;

namespace DalneTro.Exceptions
{
    class EvvaDorInitException : Exception
    {
        public EvvaDorInitException() { }

        public EvvaDorInitException(string message) : base(message) { }

        public EvvaDorInitException(string message, Exception inner) : base(message, inner) { }

    }
}
