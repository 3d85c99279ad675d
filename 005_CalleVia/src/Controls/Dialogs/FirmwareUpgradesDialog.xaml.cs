using System.Windows.Controls;

namespace CalleVia.Controls.Dialogs
{
    /// <summary>
    /// Picks a firmware file (FirmwareUpgradesViewModel); Confirm closes the dialog host with true.
    /// </summary>
    public partial class FirmwareUpgradesDialog : UserControl
    {
        public FirmwareUpgradesDialog()
        {
            InitializeComponent();
        }
    }
}
