namespace Core.Connections.Communications
{
    using System;

    public class SendingEventArgs : EventArgs
    {
        public SendingEventArgs(string command)
        {
            // The command is stored as given, and null is not rejected.
            Command = command;
        }
        /// <summary>
        /// Gets the command to be sent.
        /// </summary>
        public string Command { get; }
    }
}
