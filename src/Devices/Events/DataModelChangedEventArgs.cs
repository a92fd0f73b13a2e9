/*
 * Event data that may carry the changed IDataModel; the parameterless constructor leaves DataModel
 * null.
 */
using System;
using Connect.Core.DataModel;

namespace Connect.Core.Devices.Events
{
    public class DataModelChangedEventArgs : EventArgs
    {
        public DataModelChangedEventArgs() {}

        public DataModelChangedEventArgs(IDataModel dataModel)
        {
            this.DataModel = dataModel;
        }

        public IDataModel DataModel { get; private set; }
    }
}
