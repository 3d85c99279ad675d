/*
 * Code-behind for the LeftUnderPanel view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace CalleVia.Modules.LeftUnder
{
    /// <summary>
    /// LeftUnderPanel.xaml 的交互逻辑
    /// </summary>
    public partial class LeftUnderPanel : UserControl
    {
        public LeftUnderPanel()
        {
            InitializeComponent();
        }
    }
}
