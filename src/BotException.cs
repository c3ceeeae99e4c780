/*
 * Exception type the bot throws for its own failures, optionally with a message.
 */
using System;

namespace BF3Bot
{
    internal class BotException : Exception
    {
        public BotException() : base() { }
        public BotException(string message) : base(message) { }
        
    }
}
