/*
 * Repeatable name and value pair on a category class; CategoryIndex collects all pairs into a
 * dictionary keyed by Name, where duplicate names throw.
 */
using System;

namespace Fenrinix.Products.Plcnet310lib.Modules.Categories {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    class CategoryMetadataAttribute : Attribute {
        public CategoryMetadataAttribute(string name, object value) {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
