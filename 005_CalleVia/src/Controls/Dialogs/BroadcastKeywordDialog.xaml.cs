using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace CalleVia.Controls.Dialogs
{
    /// <summary>
    /// Asks before a refresh whether to search the LAN too, and with which broadcast keyword (empty:
    /// the configured one). Closes its dialog host with object[] { searchLan, keyword }.
    /// </summary>
    public partial class BroadcastKeywordDialog : UserControl
    {
        public BroadcastKeywordDialog()
        {
            InitializeComponent();
        }

        private void btn_Search_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(new object[] { true, txt_Keyword.Text }, this);
        }

        private void btn_Refresh_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(new object[] { false, null }, this);
        }
    }
}
