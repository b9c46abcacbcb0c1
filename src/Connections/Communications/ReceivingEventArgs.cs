namespace Core.Connections.Communications
{
    using System;

    /// <summary>
    /// Provides arguments for the <see cref="IndicatorCommunications.Receiving"/> event.
    /// </summary>
    public class ReceivingEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReceivingEventArgs"/> class.
        /// </summary>
        /// <param name="bytesReceived">The number of bytes that have been received.</param>
        /// <param name="cancel">true to cancel the receiving process; otherwise, false.</param>
        public ReceivingEventArgs(int bytesReceived, bool cancel)
        {
            // The value passed in is the buffer's character count after linefeeds are removed.
            BytesReceived = bytesReceived;
            // A Receiving handler can set Cancel to stop reading. Both processors check it right
            // after raising the event and then report ReceiveProcessStatus.Cancelled.
            Cancel = cancel;
        }

        /// <summary>
        /// Gets the number of bytes that have been received.
        /// </summary>
        public int BytesReceived { get; }

        /// <summary>
        /// Gets or sets value indicating whether the receiving process should be cancelled.
        /// </summary>
        public bool Cancel { get; set; }
    }
}
