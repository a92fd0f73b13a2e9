/*
 * A tag extended by a settable data model and its fields.
 */
using Connect.Core.DataModel;

namespace Connect.Core.Tag
{
    public interface IDataModelTag : ITag
    {
        IDataModel DataModel { get; set; }

        FieldCollection Fields { get; }
    }
}
