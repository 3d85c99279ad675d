using System;

namespace Fenrinix.Products.Plcnet310lib.Modules.Categories {
    /// <summary>
    /// A category page's view model, as CategoryIndex keeps it: Load reads the page, Active runs
    /// when the page is shown and calls fin when done, Deactivate when it is left.
    /// </summary>
    public interface ICategoryViewModel {
        void Load(bool noClean, bool showError = true, bool showProgress = true);
        void Active(Action fin);
        void Deactivate();
    }

    /// <summary>
    /// The modes a category page is shown in (the MODE metadata; All when not given).
    /// </summary>
    [Flags]
    public enum CategoryMode {
        Online = 0x01,
        Offline = 0x02,
        All = Online | Offline,
    }
}
