/*
 * Code-behind of a MahApps Metro window that only loads its XAML layout.
 */
using MahApps.Metro.Controls;

namespace CalleVia.Controls.Tests
{
    /// <summary>
    /// 测试
    /// </summary>
    public partial class LogicTestWindow : MetroWindow
    {
        public LogicTestWindow()
        {
            InitializeComponent();
        }
    }
}
