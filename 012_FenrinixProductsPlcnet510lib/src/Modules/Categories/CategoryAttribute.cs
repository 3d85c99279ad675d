/*
 * Class-only attribute that pairs a category with the view type and view model type that
 * CategoryIndex resolves from the container to build its panel.
 */
using System;

namespace Fenrinix.Products.Plcnet510lib.Modules.Categories;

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
