/*
 * Declares a message-only exception type and nothing else.
 */
using System;

namespace BF3Bot
{
    class BfRequestException : Exception
    {
        public BfRequestException(string message)
            : base(message)
        {
        }
    }
}
