/*
 * Implemented by devices that hold a data model, name one for startup and report changes.
 */
using System;
using Connect.Core.DataModel;
using Connect.Core.Devices.Events;

namespace Connect.Core.Devices.RfidDevice
{
    public interface IDataModelCapable
    {
        event EventHandler<DataModelChangedEventArgs> DataModelChanged;

        IDataModel DataModel { get; set; }

        string StartupDataModel { get; set; }
    }
}
