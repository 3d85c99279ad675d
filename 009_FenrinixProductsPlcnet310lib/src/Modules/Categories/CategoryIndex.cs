/*
 * Builds the list of settings categories by scanning this assembly for classes with one
 * CategoryAttribute and at least one CategoryMetadataAttribute, pairing each attribute with a
 * dictionary of its metadata, sorted by the SORT entry. The list is materialised once through a
 * Lazy and reused. GetCategoryItems filters by MODULE, hides one fixed ID when the third-party
 * cloud config is disabled, resolves each category's view and view model from the Autofac
 * container, and keeps those matching the offline or online switch. Entries ID, MODULE, SORT and
 * RESOURCES_KEY must exist, or KeyNotFoundException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyroTo.UI;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet310lib.Modules.Categories {
    internal class CategoryIndex : ICategoryIndex {
        /// <summary>
        /// Holds the ToList of the query below, so attribute reading and sorting happen once, on
        /// the first GetCategories call, and every later call shares that list.
        /// </summary>
        private readonly Lazy<IEnumerable<(CategoryAttribute ca, Dictionary<string, object> meta)>> lazy;
        private readonly IEnumerable<(CategoryAttribute ca, Dictionary<string, object> meta)> categories;

        public CategoryIndex() {
            // GetTypes runs here in the constructor, but the Where, Select and OrderBy after it
            // are deferred until the Lazy is first read.
            categories = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(CategoryAttribute), false).Length == 1 && t.GetCustomAttributes(typeof(CategoryMetadataAttribute), false).Length > 0)
                .Select(t => {
                    // Attributes are read with inherit set to false, so a class only counts when
                    // it carries the attributes itself rather than through a base class.
                    var ca = (CategoryAttribute)t.GetCustomAttributes(typeof(CategoryAttribute), false).First();
                    // Duplicate metadata names on one class make ToDictionary throw
                    // ArgumentException when the list is first built.
                    var meta = t.GetCustomAttributes(typeof(CategoryMetadataAttribute), false).Cast<CategoryMetadataAttribute>().ToDictionary(i => i.Name, i => i.Value);
                    return (ca, meta);
                }).OrderBy(i => (int)i.meta["SORT"]);

            lazy = new Lazy<IEnumerable<(CategoryAttribute ca, Dictionary<string, object> meta)>>(() => categories.ToList());
        }

        public IEnumerable<(CategoryAttribute ca, Dictionary<string, object> meta)> GetCategories() {
            return lazy.Value;
        }

        public IEnumerable<(CategoryAttribute ca, Dictionary<string, object> meta)> GetCategories(string module) {
            var config = GlobalHelper.Default.AutofacContainerHost.Resolve<CyroTo.Configurations.ConfigHelper>();

            // Blocks on the async config read; when the result is null, Enable counts as true, so
            // nothing is hidden.
            var _3rdCloudEnable = config.GetJsonFileConfigAsync<CyroTo.Configurations.ThirdCloudConfig>("3rdcloud").GetAwaiter().GetResult()?.Enable ?? true;

            // Equals compares boxed objects, so a MODULE value that is not a string never matches
            // the module name.
            return GetCategories()
                .Where(i => i.meta["MODULE"].Equals(module))
                .Where(i => (!_3rdCloudEnable && !i.meta["ID"].Equals("{298E001B-6469-4252-8491-A0A8794BDE27}")) || _3rdCloudEnable);
        }

        public CategoryItem GetCategoryItem(object id) {

            // First throws InvalidOperationException if no category has this ID; the id must be of
            // the same type as the stored value, since a string will not equal a Guid.
            var i = lazy.Value.First(i => i.meta["ID"].Equals(id));

            var panel = GlobalHelper.Default.AutofacContainerHost.Resolve(i.ca.ViewType);
            // The view type must be a UserControl, because the next statement casts it with as and
            // then sets DataContext on the result.
            var vm = GlobalHelper.Default.AutofacContainerHost.Resolve(i.ca.ViewModelType);

            (panel as System.Windows.Controls.UserControl).DataContext = vm;

            // MODE falls back to CategoryMode.All when absent; a view model that is not an
            // ICategoryViewModel leaves DataContext null, which GetCategoryItems then filters out.
            return new CategoryItem(i.meta["ID"], (string)i.meta["RESOURCES_KEY"]) {
                Panel = panel,
                DataContext = vm as ICategoryViewModel,
                Mode = GetMetaData(i.meta, "MODE", CategoryMode.All),
            };
        }
        /// <summary>
        /// Looks the category up again by its ID, so if two categories share an ID both resolve to
        /// the first one in SORT order.
        /// </summary>
        public CategoryItem GetCategoryItem((CategoryAttribute ca, Dictionary<string, object> meta) ca) {
            return GetCategoryItem(ca.meta["ID"]);
        }


        /// <summary>
        /// The query is deferred: each enumeration resolves views and view models again and reads
        /// the OFFLINE_MODE switch at that moment, and views are resolved even for items the mode
        /// filter then drops.
        /// </summary>
        public IEnumerable<CategoryItem> GetCategoryItems(string module) {
            return GetCategories(module)
                .Select(i => GetCategoryItem(i))
                .Where(i => {
                    // An item is kept when its Mode flags include Offline while the OFFLINE_MODE
                    // switch is on, and Online otherwise.
                    if(GlobalHelper.Default.CheckSwitch("OFFLINE_MODE")) {
                        return i.Mode.HasFlag(CategoryMode.Offline);
                    }
                    else {
                        return i.Mode.HasFlag(CategoryMode.Online);
                    }
                })
                .Where(i => i.DataContext != null);
        }




        /// <summary>
        /// Returns the default when the key is missing; a present value is cast directly to T, so a
        /// stored value of an incompatible type throws InvalidCastException.
        /// </summary>
        private static T GetMetaData<T>(Dictionary<string, object> meta, string key, T @default) {
            if(meta.TryGetValue(key, out var value)) {
                return (T)value;
            }
            return @default;
        }
    }

    /// <summary>
    /// Holds one resolved category: Id and header resource key are fixed at construction, while
    /// panel, view model and mode are set afterwards by GetCategoryItem.
    /// </summary>
    public class CategoryItem {
        public CategoryItem(object id, string resourceKey) {
            Id = id;
            headerResourceKey = resourceKey;
        }

        public object Id { get; }

        private readonly string headerResourceKey;

        public string HeaderResourceKey => headerResourceKey;
        public object Panel { get; set; }
        public ICategoryViewModel DataContext { get; set; }
        public CategoryMode Mode { get; set; }
    }
}
