/*
 * Loads data models from configuration: Init visits every descendant element of Config, and each
 * element named ConnectConsts.DataModelNodeName is deserialized as a DataModel from its XML text
 * and added to DataModels.
 */
using System.Collections.Generic;
using Connect.Tools.Serialization;

namespace Connect.Core.DataModel
{
    public class DataModelService : AbstractService
    {
        public DataModelService()
        {
            DataModels = new List<DataModel>();
        }

        public List<DataModel> DataModels { get; set; }

        /// <summary>
        /// Appends without clearing, so a second call adds duplicates.
        /// </summary>
        public override void Init()
        {
            foreach (var element in Config.Descendants())
            {
                if (element.Name != ConnectConsts.DataModelNodeName)
                {
                    continue;
                }

                LoadDataModel(element);
            }

        }

        private void LoadDataModel(System.Xml.Linq.XElement xElement)
        {
            var dataModel = SerializationHelper.Deserialize<DataModel>(xElement.ToString());
            DataModels.Add(dataModel);
        }
    }
}
