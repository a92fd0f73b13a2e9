/*
 * Base transport attribute plus HID, serial and TCP subtypes that add only settings properties;
 * the HID one takes its values through the constructor, while the serial and TCP ones are filled
 * through named arguments.
 */
using System;
using Connect.Core.IO.Transport;

namespace Connect.Core.Devices.Configuration
{
    /// <summary>
    /// Declares no AttributeUsage, so the framework defaults apply: any target, once per element.
    /// </summary>
    public class TransportAttribute : Attribute
    {
        public TransportAttribute()
        { }
    }

    public class HIDTransportAttribute : TransportAttribute
    {
        public HIDTransportAttribute(string vendorsAndProducts, int receiveTimeout)
        {
            VendorsAndProducts = vendorsAndProducts;
            // The integer is read as milliseconds, with days, hours, minutes and seconds zero, so
            // 500 becomes half a second.
            ReceiveTimeout = new TimeSpan(0,0,0,0,receiveTimeout);
        }

        public string VendorsAndProducts { get; set; }

        public TimeSpan ReceiveTimeout { get; set; }
    }


    public class SerialTransportAttribute : TransportAttribute
    {
        public SerialTransportAttribute()
        { }

        public string PortName { get; set; }

        public EHandshake Handshake { get; set; }

        public EBaudRate Baudrate { get; set; }

        public EDataBits DataBits { get; set; }

        public EStopBits StopBits { get; set; }

        public EParity Parity { get; set; }

        public bool RtsEnable { get; set; }

        public bool DtrEnable { get; set; }

    }

    public class TCPTransportAttribute : TransportAttribute
    {
        public TCPTransportAttribute()
        { }

        public int Port { get; set; }

        public string Address { get; set; }
    }
}
