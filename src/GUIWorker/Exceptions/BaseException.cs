/*
 * An exception type whose only constructor takes a message.
 */
namespace GUIWorker.Exceptions
{
    using System;

    public class BaseException : Exception
    {
        public BaseException(string message) : base(message)
        {
        }
    }
}
