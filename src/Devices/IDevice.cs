using System;
using Connect.Core.IO.Transport;

namespace Connect.Core.Devices
{
    /// <summary>
    /// A device as DeviceService creates it from config: named, given its transport, then
    /// initialised, started and finally disposed.
    /// </summary>
    public interface IDevice : IActivatable, IDisposable
    {
        string Name { get; set; }

        ITransport Transport { get; set; }

        void Init();

        void Start();
    }
}
