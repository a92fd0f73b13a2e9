using System;
using System.Collections;
using System.Linq;
using Connect.Core.DataModel;
using Connect.Core.Tag;

namespace Connect.Core.Devices.RfidDevice
{
    /// <summary>
    /// Moves a tag's user-memory fields to and from its memory through a TagMemoryHandler, laid out
    /// by the tag's data model in pages of the handler's BlockSize.
    /// </summary>
    public class DoTMapper
    {
        /// <summary>
        /// Writes the given fields. Pages that also hold bytes of other variables are read first,
        /// so those bytes are written back unchanged.
        /// </summary>
        public void WriteFields(TagMemoryHandler handler, IDataModelTag tag, ICollection fields)
        {
            var userFields = fields.Cast<Field>()
                .Where(f => f.DataModelVariable.DataModelVariableType == DataModelVariableType.UserMemory).ToList();
            if (userFields.Count == 0)
                return;

            var mapper = new DataModelMapper(tag.DataModel, handler.BlockSize);
            foreach (var block in mapper.GetMappingBlocks(userFields.Select(f => f.DataModelVariable.Name).ToList(), false))
            {
                var pages = block.LastPage - block.FirstPage + 1;
                var buffer = new byte[pages * handler.BlockSize];
                foreach (var page in block.RescuePageList)
                {
                    Array.Copy(handler.ReadBlocks(tag, block.FirstPage + page, 1), 0, buffer, page * handler.BlockSize, handler.BlockSize);
                }
                foreach (var variable in block.MappingVariables)
                {
                    mapper.MapDataToBytes(variable, userFields.First(f => f.DataModelVariable.Name == variable.Name).Value, buffer);
                }
                handler.WriteBlocks(tag, block.FirstPage, pages, buffer);
            }
        }

        /// <summary>Fills every user-memory field of the tag from its memory.</summary>
        public void ReadAllFields(TagMemoryHandler handler, IDataModelTag tag)
        {
            var names = tag.DataModel.UserMemoryVariables.Select(v => v.Name).ToList();
            if (names.Count == 0)
                return;

            var mapper = new DataModelMapper(tag.DataModel, handler.BlockSize);
            foreach (var block in mapper.GetMappingBlocks(names, true))
            {
                var bytes = handler.ReadBlocks(tag, block.FirstPage, block.LastPage - block.FirstPage + 1);
                foreach (var variable in block.MappingVariables)
                {
                    tag.Fields[variable.Name].Value = mapper.MapBytesToData(variable, bytes);
                }
            }
        }
    }
}
