/*
 * Event data holding a single message string, fixed when the arguments are constructed.
 */
using System;

namespace NationalInstruments.Config.MAX
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
