using MahApps.Metro.Controls;

namespace CalleVia.Controls.Tests
{
    /// <summary>
    /// 测试
    /// </summary> 
    public partial class ControlsWindow : MetroWindow
    {
        /// <summary>
        /// 测试
        /// </summary>
        public ControlsWindow()
        {
            // Loads the XAML layout: a window holding a single rich text box, rtbLog.
            InitializeComponent();
        }
    }
}
