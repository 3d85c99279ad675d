using System;
using System.Collections.Generic;

using CyroTo;

namespace Fenrinix.Products.Plcnet510lib.Modules.Categories
{
    /// <summary>
    /// 分类元数据属性名称
    /// </summary>
    internal static class CategoryMetadataConstant
    {
        /// <summary>
        /// ID
        /// </summary>
        internal const string ID_PROPERTY = "ID";
        /// <summary>
        /// 排序
        /// </summary>
        internal const string SORT_PROPERTY = "SORT";
        /// <summary>
        /// 名称
        /// </summary>
        internal const string NAME_PROPERTY = "NAME";
        /// <summary>
        /// 本地化资源KEY
        /// </summary>
        internal const string RESOURCES_KEY_PROPERTY = "RESOURCES_KEY";
        /// <summary>
        /// 所属模块
        /// </summary>
        internal const string MODULE_PROPERTY = "MODULE";
        /// <summary>
        /// 启用模式
        /// </summary>
        internal const string MODE = "MODE";
    }

    /// <summary>
    /// 分类模式枚举
    /// </summary>
    [Flags]
    public enum CategoryMode
    {
        /// <summary>
        /// 联机模式
        /// </summary>
        Online = 0x01,
        /// <summary>
        /// 脱机模式
        /// </summary>
        Offline = 0x02,
        /// <summary>
        /// 所有模式
        /// </summary>
        All = Online | Offline,
    }

    /// <summary>
    /// Contract for looking up settings categories. Each category is a CategoryAttribute paired
    /// with a metadata dictionary, keyed by the names in CategoryMetadataConstant, such as MODULE
    /// or MODE. The module overloads narrow the result to one module's categories. GetCategoryItem
    /// has two overloads: one takes an id, and the other takes a pair already fetched from
    /// GetCategories.
    /// </summary>
    public interface ICategoryIndex
    {
        /// <summary>
        /// 获取分类信息
        /// </summary>
        /// <returns></returns>
        IEnumerable<(CategoryAttribute, Dictionary<string, object>)> GetCategories();
        /// <summary>
        /// 获取分类信息
        /// </summary>
        /// <returns></returns>
        IEnumerable<(CategoryAttribute, Dictionary<string, object>)> GetCategories(string module);
        /// <summary>
        /// 获取分类信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        CategoryItem GetCategoryItem(object id);
        /// <summary>
        /// 获取分类信息
        /// </summary>
        /// <param name="ca"></param>
        /// <returns></returns>
        CategoryItem GetCategoryItem((CategoryAttribute ca, Dictionary<string, object> em) ca);

        /// <summary>
        /// Returns the built items for one module. Its key is the same module string as
        /// GetCategories(string module).
        /// </summary>
        IEnumerable<CategoryItem> GetCategoryItems(string module);
    }
}
