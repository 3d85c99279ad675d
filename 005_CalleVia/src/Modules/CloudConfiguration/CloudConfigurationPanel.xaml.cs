/*
 * Code-behind for the cloud configuration panel view; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace CalleVia.Modules.CloudConfiguration
{
    /// <summary>
    /// CloudConfigurationPanel.xaml 的交互逻辑
    /// </summary>
    public partial class CloudConfigurationPanel : UserControl
    {
        public CloudConfigurationPanel()
        {
            InitializeComponent();
        }
    }
}
