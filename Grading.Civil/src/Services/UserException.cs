/*
 * Exception type that carries only a message, nothing else.
 */
using System;

namespace Grading.Civil.Services
{
    public sealed class UserException : Exception
    {
        public UserException(string message) : base(message) { }
    }
}
