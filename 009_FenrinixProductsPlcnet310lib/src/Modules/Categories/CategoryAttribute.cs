/*
 * Marks a class as a settings category and names the view type and view model type that
 * CategoryIndex resolves and pairs as panel and DataContext.
 */
using System;

namespace Fenrinix.Products.Plcnet310lib.Modules.Categories {
    [AttributeUsage(AttributeTargets.Class)]
    public class CategoryAttribute : Attribute {
        public CategoryAttribute(Type ViewType, Type ViewModelType) {
            this.ViewType = ViewType;
            this.ViewModelType = ViewModelType;
        }

        public Type ViewType { get; }
        public Type ViewModelType { get; }
    }
}
