/*
 * Lists the resolved category items that belong to one module name.
 */
using System.Collections.Generic;

namespace Fenrinix.Products.Plcnet310lib.Modules.Categories {
    public interface ICategoryIndex {
        IEnumerable<CategoryItem> GetCategoryItems(string module);
    }
}
