/*
 * Read-only indexer that maps any object key to an object value.
 */
namespace ZenteVex.Model
{
    public interface IKeyedCollection
    {
        object this[object theKey]
        {
            get;
        }
    }
}
