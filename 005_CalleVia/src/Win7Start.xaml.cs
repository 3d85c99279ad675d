using System.Windows;

namespace CalleVia;
/// <summary>
/// StartingWindow.xaml 的交互逻辑
/// </summary>
public partial class StartingWindow : Window
{
    /// <summary>
    /// Window with no code-behind logic beyond loading its XAML.
    /// </summary>
    public StartingWindow()
    {
        InitializeComponent();
    }
}
