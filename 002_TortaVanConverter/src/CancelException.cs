/*
 * Exception used to stop an operation; its message becomes the status text.
 */
using System;

namespace TortaVanConverter
{
    public class CancelException : Exception
    {
        public CancelException()
        {
        }

        public CancelException(string message)
            : base(message) { }
    }
}
