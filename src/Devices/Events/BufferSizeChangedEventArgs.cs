using System;

namespace Connect.Core.Devices.Events
{
    /// <summary>
    /// Event argument for new buffer size available
    /// </summary>
    public class BufferSizeChangedEventArgs : EventArgs
    {
        public BufferSizeChangedEventArgs(int bufferSize)
        {
            BufferSize = bufferSize;
        }

        public int BufferSize { get; private set; }
    }
}
