/*
 * Marker type for the entry kind that store queries take; it declares no members.
 */
namespace StorePlugin
{
    public interface IStoreEntryType
    {
    }
}
