using System.Collections.Generic;

namespace Connect.Core.DataModel
{
    /// <summary>
    /// A Variable on a memory Block
    /// the first Page and the last Page
    /// is defining the Variable
    /// </summary>
    public class MappingVariable
    {
        /// <summary>
        /// The name of the variable
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// The first Page the variable is mapped to
        /// </summary>
        public int FirstPage { get; set; }
        
        /// <summary>
        /// The last Page the variable is mapped to
        /// </summary>
        public int LastPage { get; set; }
        
        /// <summary>
        /// The offset to the start of the variable in bytes
        /// i.e. the beginning witin the page
        /// </summary>
        public int FirstPageOffset { get; set; }
    }

    /// <summary>
    /// A memory Block containing variables
    /// the first Page and the last Page 
    /// are defining the physical memory range
    /// it is not necessary that all pages are in use by the variables
    /// </summary>
    public class MappingBlock
    {
        /// <summary>
        /// The first page
        /// </summary>
        public int FirstPage { get; set; }

        /// <summary>
        /// The last page
        /// </summary>
        public int LastPage { get; set; }

        /// <summary>
        /// A list of unused pages
        /// These Pages are free, they can be used to 
        /// rescue the variables
        /// </summary>
        public List<int> RescuePageList { get; set; }

        /// <summary>
        /// A List of variables existing on the memoryBlock
        /// </summary>
        public List<MappingVariable> MappingVariables { get; set; }
    }
}
