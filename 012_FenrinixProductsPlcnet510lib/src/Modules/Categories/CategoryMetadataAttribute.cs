/*
 * Repeatable class attribute giving a category one named metadata value; CategoryIndex reads keys
 * such as SORT, MODULE, ID, RESOURCES_KEY and MODE.
 */
using System;

namespace Fenrinix.Products.Plcnet510lib.Modules.Categories;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
class CategoryMetadataAttribute : Attribute
{
    public CategoryMetadataAttribute(string name, object value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public object Value { get; }
}
