/*
 * Holds one built category for the UI: its id, the resource key for its header, the resolved panel
 * and view model, and its online/offline mode.
 */
namespace Fenrinix.Products.Plcnet510lib.Modules.Categories;

public class CategoryItem
{
    readonly string headerResourceKey;

    public CategoryItem(object id, string resourceKey)
    {
        Id = id;
        headerResourceKey = resourceKey;
    }

    public object Id { get; }

    public string HeaderResourceKey => headerResourceKey;

    public object Panel { get; set; }

    public ICategoryViewModel DataContext { get; set; }

    public CategoryMode Mode { get; set; }
}
