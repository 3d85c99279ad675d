/*
 * Declares the metadata key names and a flags enum of category modes. Also declares two
 * interfaces: one that lists categories as pairs of a CategoryAttribute and its metadata
 * dictionary (all, or by module) and turns them into CategoryItem objects, and one with load,
 * activate and deactivate steps for a category view model.
 */
using System;
using System.Collections.Generic;
using System.Composition;
using CyroTo.MEF;

namespace Fenrinix.Products.Plcnet210lib.Modules.Categories
{ 
    internal static class CategoryMetadataConstant
    {
        internal const string ID_PROPERTY = "ID";
        internal const string SORT_PROPERTY = "SORT";
        internal const string NAME_PROPERTY = "NAME";
        internal const string RESOURCES_KEY_PROPERTY = "RESOURCES_KEY";
        internal const string MODULE_PROPERTY = "MODULE";
        internal const string MODE = "MODE";
    }

    /// <summary>
    /// All is 0x3, which is Online | Offline, so testing (mode &amp; Online) != 0 is true for both
    /// Online and All.
    /// </summary>
    [Flags]
    public enum CategoryMode { Online = 0x1, Offline = 0x2, All = 0x3 }

    public interface ICategoryIndex
    {
        IEnumerable<(CategoryAttribute Attribute, Dictionary<string, object> Metadata)> GetCategories();
        IEnumerable<(CategoryAttribute Attribute, Dictionary<string, object> Metadata)> GetCategories(string module);

        CategoryItem GetCategoryItem(object id);
        CategoryItem GetCategoryItem((CategoryAttribute Attribute, Dictionary<string, object> Metadata) ca);

        IEnumerable<CategoryItem> GetCategoryItems(string module);
    }


    public interface ICategoryViewModel
    {
        void Load(bool noClean, bool showError = true, bool showProgress = true);
        void Active(Action fin);
        void Deactivate();

    }
}
