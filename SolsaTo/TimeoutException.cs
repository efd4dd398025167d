/*
 * Defines an exception that carries only a message, passed to the base Exception.
 */
using System;

namespace SolsaTo
{
    public class TimeoutException : Exception
    {
        public TimeoutException(string msg) : base(msg)
        {

        }
    }
}
