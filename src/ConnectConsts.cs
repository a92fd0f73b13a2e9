/*
 * Defines the element names, the attribute name and the text templates that the configuration code
 * matches against. Lookups compare an element's Name with the bare names. The values with a
 * leading slash are path forms of the same elements.
 */
namespace Connect.Core
{
    public class ConnectConsts
    {
        public static readonly string RootNode = "/Connect";
        public static readonly string RootNodeName = "Connect";

        public static readonly string DeviceServiceNode = "/DeviceService";
        public static readonly string DeviceServiceName = "DeviceService";

        public static readonly string DevicesNode = "/Devices";

        public static readonly string DataModelServiceNode = "/DataModelService";
        public static readonly string DataModelServiceName = "DataModelService";

        public static readonly string DataModelsNode = "/DataModels";
        public static readonly string DataModelNodeName = "DataModel";

        public static readonly string DevicesNodeName = "Devices";
        public static readonly string DeviceNodeName = "Device";

        public static readonly string TransportNodeName = "Transport";

        public static readonly string NameAttribute = "name";

        public static readonly string TypeNodeName = "Type";
        /// <summary>
        /// Format string whose {0} is replaced by a type name, giving a Type element like the one
        /// LoadDeviceInfo reads.
        /// </summary>
        public static readonly string TypeNodeTemplate = "<Type>{0}</Type>";

        /// <summary>
        /// Empty project skeleton: a Connect root holding a DeviceService with an empty Devices
        /// element.
        /// </summary>
        public static readonly string ProjectTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><Connect><DeviceService><Devices></Devices></DeviceService></Connect>";
        
        public static readonly string SettingsName = "Settings";
    }
}
