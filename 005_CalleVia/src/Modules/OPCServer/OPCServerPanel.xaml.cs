/*
 * Code-behind for the OPCServerPanel view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace CalleVia.Modules.OPCServer
{
    /// <summary>
    /// OPCServerPanel.xaml 的交互逻辑
    /// </summary>
    public partial class OPCServerPanel : UserControl
    {
        public OPCServerPanel()
        {
            InitializeComponent();
        }
    }
}
