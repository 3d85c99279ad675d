/*
 * Builds the list of settings pages by scanning this assembly with reflection for classes that
 * carry exactly one CategoryAttribute and at least one CategoryMetadataAttribute. Each match
 * becomes a pair: its view and view model types, plus a dictionary of metadata such as ID, MODULE,
 * SORT, RESOURCES_KEY and MODE. The scan runs once, on first use, and is ordered by SORT.
 * GetCategoryItems narrows the list by module, by the third-party cloud switch and by the offline
 * switch. It resolves each page's view and view model from the Autofac container, binds them
 * together, and wraps them in a CategoryItem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyroTo.Configurations;
using CyroTo.UI;

namespace Fenrinix.Products.Plcnet210lib.Modules.Categories
{
    /// <summary>
    /// Names the view and view model types that GetCategoryItem resolves. AllowMultiple is left at
    /// its default of false, which matches the scan's demand for exactly one instance per class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CategoryAttribute : Attribute
    {
        public CategoryAttribute(Type ViewType, Type ViewModelType)
        {
            this.ViewType = ViewType;
            this.ViewModelType = ViewModelType;
        }

        public Type ViewType { get; }
        public Type ViewModelType { get; }
    }

    /// <summary>
    /// Each instance adds one name/value pair to a class's metadata. These are collected with
    /// ToDictionary, so two instances with the same name on one class throw ArgumentException when
    /// the list is first built.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    internal class CategoryMetadataAttribute : Attribute
    {
        public CategoryMetadataAttribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    internal class CategoryIndex : ICategoryIndex
    {
        /// <summary>
        /// Caches the materialized scan, so reflection runs at most once per CategoryIndex
        /// instance.
        /// </summary>
        private readonly Lazy<IEnumerable<(CategoryAttribute Attribute, Dictionary<string, object> Metadata)>>
            lazy;

        /// <summary>
        /// A deferred query; enumerating it directly would repeat the reflection each time, which
        /// is why reads go through lazy.
        /// </summary>
        private readonly IEnumerable<(CategoryAttribute Attribute, Dictionary<string, object> Metadata)>
            categories;

        public CategoryIndex()
        {
            // Nothing runs here; the query executes when lazy.Value is first read. Every accepted
            // class needs a SORT entry holding a boxed int. A missing entry throws
            // KeyNotFoundException, and another type throws InvalidCastException, both at that
            // first read.
            categories = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(CategoryAttribute), false).Length == 1 &&
                            t.GetCustomAttributes(typeof(CategoryMetadataAttribute), false).Length != 0).Select(t =>
                {
                    var attribute = (CategoryAttribute) t.GetCustomAttributes(typeof(CategoryAttribute), false).First();
                    var metadata = t.GetCustomAttributes(typeof(CategoryMetadataAttribute), false)
                        .Cast<CategoryMetadataAttribute>()
                        .ToDictionary(i => i.Name, i => i.Value);

                    return (Attribute: attribute, Metadata: metadata);
                }).OrderBy(i => (int) i.Metadata["SORT"]);

            // ToList fixes the sorted result once. Lazy's default thread-safe mode means
            // concurrent first callers share a single build.
            lazy = new Lazy<IEnumerable<(CategoryAttribute Attribute, Dictionary<string, object> Metadata)>>(() =>
                categories.ToList());
        }

        public IEnumerable<(CategoryAttribute Attribute, Dictionary<string, object> Metadata)>
            GetCategories()
        {
            return lazy.Value;
        }

        public IEnumerable<(CategoryAttribute Attribute, Dictionary<string, object> Metadata)> GetCategories(
            string module)
        {
            // Reads the "3rdcloud" JSON config on every call, blocking on the async result. A null
            // config object leaves the switch at true.
            var _3rdCloudEnable = GlobalHelper.Default.AutofacContainerHost.Resolve<ConfigHelper>()
                .GetJsonFileConfigAsync<ThirdCloudConfig>("3rdcloud")
                .GetAwaiter().GetResult()?.Enable ?? true;
            // && binds tighter than ||. When the switch is true, every category of the module
            // passes. When it is false, only the category with this fixed ID is dropped. Every
            // category also needs MODULE and ID entries, or the lookup throws
            // KeyNotFoundException.
            return GetCategories().Where(i => i.Metadata["MODULE"].Equals(module)).Where(i =>
                _3rdCloudEnable == false && !i.Metadata["ID"].Equals("{298E001B-6469-4252-8491-A0A8794BDE27}") ||
                _3rdCloudEnable == true);
        }

        public CategoryItem GetCategoryItem(object id)
        {
            // First throws InvalidOperationException when no category has this ID. Equals compares
            // boxed values by type as well as value, so an int 5 never matches a string "5".
            var categoryAttribute = lazy.Value.First(i => i.Metadata["ID"].Equals(id));
            var panel = GlobalHelper.Default.AutofacContainerHost.Resolve(categoryAttribute.Attribute.ViewType);
            // The view type must be a UserControl: the as-cast on the next line yields null for
            // any other type, and setting its DataContext then throws NullReferenceException.
            var dataContext = GlobalHelper.Default.AutofacContainerHost.Resolve(categoryAttribute.Attribute
                .ViewModelType);

            (panel as System.Windows.Controls.UserControl).DataContext = dataContext;
            // The as-cast leaves DataContext null when the view model does not implement
            // ICategoryViewModel, and GetCategoryItems later drops such items. MODE falls back to
            // CategoryMode.All when absent, and RESOURCES_KEY must be a string.
            return new CategoryItem(categoryAttribute.Metadata["ID"],
                (string) categoryAttribute.Metadata["RESOURCES_KEY"])
            {
                Panel = panel,
                DataContext = dataContext as ICategoryViewModel,
                Mode = GetMetaData<CategoryMode>(categoryAttribute.Metadata, "MODE", CategoryMode.All)
            };
        }

        /// <summary>
        /// Goes back through the ID lookup rather than using the tuple's types, so the tuple's ID
        /// must exist in this index.
        /// </summary>
        public CategoryItem GetCategoryItem((CategoryAttribute Attribute, Dictionary<string, object> Metadata) ca)
        {
            return GetCategoryItem(ca.Metadata["ID"]);
        }

        public IEnumerable<CategoryItem> GetCategoryItems(string module)
        {
            // The query is deferred, and each enumeration resolves views and view models again.
            // Every candidate is built before the mode and DataContext filters run, so pages
            // filtered out are still resolved. With OFFLINE_MODE on, only items whose Mode has the
            // Offline flag are kept; otherwise, items with the Online flag.
            return GetCategories(module).Select(i => (GetCategoryItem(i)))
                .Where(i => GlobalHelper.Default.CheckSwitch("OFFLINE_MODE") ? i.Mode.HasFlag(CategoryMode.Offline) : i.Mode.HasFlag(CategoryMode.Online))
                .Where(i => i.DataContext != null);
        }

        /// <summary>
        /// Returns the default only when the key is absent. A value that is present but cannot be
        /// cast to T throws InvalidCastException.
        /// </summary>
        private static T GetMetaData<T>(Dictionary<string, object> meta, string key, T @default)
        {
            if (meta.TryGetValue(key, out object value))
            {
                return (T) value;
            }

            return @default;
        }
    }

    /// <summary>
    /// Holds a resolved page for the UI. Id and the header resource key are fixed at construction,
    /// while the panel, view model and mode are assigned afterwards by GetCategoryItem.
    /// </summary>
    public class CategoryItem
    {
        /// <summary>
        /// Holds a resource key, not display text; it comes from RESOURCES_KEY in the class's
        /// metadata.
        /// </summary>
        private readonly string headerResourceKey;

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
}
