/*
 * Finds category classes in this assembly through their attributes and turns them into
 * CategoryItem objects for the UI. A class counts only with exactly one CategoryAttribute and at
 * least one CategoryMetadataAttribute; the metadata becomes a name-to-value dictionary ordered by
 * SORT. The scan runs once, on first use of the Lazy. Lookups by module then apply a third-party
 * cloud config check, and item creation resolves a fresh view and view model from the Autofac
 * container. Items are finally filtered by the OFFLINE_MODE switch against each item's mode flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI;

namespace Fenrinix.Products.Plcnet510lib.Modules.Categories;

internal class CategoryIndex : ICategoryIndex
{
    readonly Lazy<IEnumerable<(CategoryAttribute, Dictionary<string, object>)>> lazy;
    readonly IEnumerable<(CategoryAttribute, Dictionary<string, object>)> categories;
    public CategoryIndex()
    {
        // This query is deferred; it runs only when the Lazy below is first read. Every matched
        // class needs a SORT entry holding a boxed int, or the ordering throws, and repeated
        // metadata names make ToDictionary throw.
        categories = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(CategoryAttribute), false).Length == 1
                        && t.GetCustomAttributes(typeof(CategoryMetadataAttribute), false).Length > 0)
            .Select(t =>
            {
                var c = (CategoryAttribute)t.GetCustomAttributes(typeof(CategoryAttribute), false).First();
                var m = t.GetCustomAttributes(typeof(CategoryMetadataAttribute), false)
                    .Cast<CategoryMetadataAttribute>()
                    .ToDictionary(i => i.Name, i => i.Value);
                return (c, m);
            })
            .OrderBy(i => (int)i.Item2["SORT"]);
        // Materialising into a list lets later calls reuse one result instead of reflecting over
        // the assembly again.
        lazy = new(() => categories.ToList());
    }

    public IEnumerable<(CategoryAttribute, Dictionary<string, object>)> GetCategories() => lazy.Value;

    public IEnumerable<(CategoryAttribute, Dictionary<string, object>)> GetCategories(string module)
    {
        var configHelper = GlobalHelper.Default.AutofacContainerHost.Resolve<ConfigHelper>();
        // Blocks on the async config read on every call; a missing config (null) counts as
        // enabled.
        var c = configHelper.GetJsonFileConfigAsync<ThirdCloudConfig>("3rdcloud").GetAwaiter().GetResult();
        bool _3rdCloudEnable = c?.Enable ?? true;
        // Keys are compared with Equals on the boxed value, so MODULE must match the string
        // exactly, including case.
        return GetCategories()
            .Where(i => i.Item2["MODULE"].Equals(module))
            .Where(i => !_3rdCloudEnable
                        && !i.Item2["ID"].Equals("{298E001B-6469-4252-8491-A0A8794BDE27}")
                        || _3rdCloudEnable);
    }

    public CategoryItem GetCategoryItem(object id)
    {
        // First throws if no category has this ID, and the view and view model are resolved anew
        // on every call.
        var ca = lazy.Value.First(i => i.Item2["ID"].Equals(id));
        var panel = GlobalHelper.Default.AutofacContainerHost.Resolve(ca.Item1.ViewType) as UserControl;
        var datacontext = GlobalHelper.Default.AutofacContainerHost.Resolve(ca.Item1.ViewModelType);
        panel.DataContext = datacontext;
        // MODE defaults to CategoryMode.All when absent; a MODE value of another type makes the
        // cast in GetMetaData throw.
        var item = new CategoryItem(ca.Item2["ID"], (string)ca.Item2["RESOURCES_KEY"])
        {
            Panel = panel, DataContext = datacontext as ICategoryViewModel,
            Mode = GetMetaData(ca.Item2, "MODE", CategoryMode.All)
        };
        return item;
    }
    public CategoryItem GetCategoryItem((CategoryAttribute, Dictionary<string, object>) ca)
    {
        return GetCategoryItem(ca.Item2["ID"]);
    }

    public IEnumerable<CategoryItem> GetCategoryItems(string module)
    {
        // Every matching category is built before filtering, so views and view models are created
        // even for items that are then dropped.
        return GetCategories(module)
            .Select(i => GetCategoryItem(i))
            .Where(i => GlobalHelper.Default.CheckSwitch("OFFLINE_MODE")
                ? i.Mode.HasFlag(CategoryMode.Offline)
                : i.Mode.HasFlag(CategoryMode.Online))
            .Where(i => i.DataContext != null);
    }

    /// <summary>
    /// Returns the default only when the key is absent; a present key with a value of another type
    /// throws on the cast.
    /// </summary>
    static T GetMetaData<T>(Dictionary<string, object> meta, string key, T @default)
    {
        if (meta.TryGetValue(key, out var v))
        {
            return (T)v;
        }
        return @default;
    }
}
