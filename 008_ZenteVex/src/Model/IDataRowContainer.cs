/*
 * Exposes an underlying ADO.NET DataRow through a read-only property.
 */
using System.Data;

namespace ZenteVex.Model
{
    public interface IDataRowContainer
    {
        DataRow Row
        {
            get;
        }
    }
}
