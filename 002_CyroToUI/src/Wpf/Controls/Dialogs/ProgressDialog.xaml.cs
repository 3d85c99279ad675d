using System.Windows;
using System.Windows.Controls;

namespace CyroTo.UI.Wpf.Controls.Dialogs
{
	/// <summary>
	/// ProgressDialog.xaml 的交互逻辑
	/// </summary>
	public partial class ProgressDialog : BasePopupControl
	{
		/// <summary>
		/// Adds nothing to BasePopupControl; its markup holds only an indeterminate progress bar.
		/// </summary>
		public ProgressDialog()
		{
			InitializeComponent();
		}

	}
}
