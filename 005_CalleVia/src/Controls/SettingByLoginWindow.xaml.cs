/*
 * Window code-behind that only loads its XAML content and adds no behaviour of its own.
 */
using MahApps.Metro.Controls;

namespace CalleVia.Controls
{
    /// <summary>
    /// 绑定注册登入窗口
    /// </summary> 
    public partial class SettingByLoginWindow : MetroWindow
    {
        /// <summary>
        /// 绑定注册登入窗口
        /// </summary>
        public SettingByLoginWindow()
        {
            InitializeComponent(); 
        }
    }
}
