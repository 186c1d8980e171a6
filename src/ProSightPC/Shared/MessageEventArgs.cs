using System;

namespace ProSightPC.Shared
{
    /// <summary>
    /// Carries one progress or error message to the listeners of a report generator.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
