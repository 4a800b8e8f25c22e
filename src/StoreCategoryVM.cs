/*
 * A settable copy of a category, with every string starting empty; CreateFrom copies the four
 * fields of any IStoreCategory into a new instance.
 */
namespace StorePlugin
{
    public class StoreCategoryVM : IStoreCategory
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string IconName { get; set; } = string.Empty;

        public static StoreCategoryVM CreateFrom(IStoreCategory category) => new()
        {
            Id = category.Id,
            Name = category.Name,
            Description = category.Description,
            IconName = category.IconName,
        };
    }
}
