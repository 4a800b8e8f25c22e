/*
 * Describes a store category by its id, name, description and an icon name.
 */
namespace StorePlugin
{
    public interface IStoreCategory
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        string IconName { get; }
    }
}
