
using System;

namespace Fenrinix.Products.Plcnet510lib.Modules.Categories
{
    /// <summary>
    /// Contract for a category page's view model. Active takes a callback to run when activation
    /// finishes, and Deactivate runs when the screen is left.
    /// </summary>
    public interface ICategoryViewModel
    {
        /// <summary>
        /// 加载子集
        /// </summary>
        /// <param name="noClean">不清理</param>
        /// <param name="showError">展示错误消息</param>
        /// <param name="showProgress">展示进度</param>
        void Load(bool noClean, bool showError = true, bool showProgress = true);
        /// <summary>
        /// 界面导航到此处
        /// </summary>
        /// <param name="fin"></param>
        void Active(Action fin);
        /// <summary>
        /// 界面退出
        /// </summary>
        void Deactivate();
    }
}
