/*
 * Validates the add-device dialog before it closes. Confirming checks that the name, group and
 * template fields are not empty and then sets DialogResult to true. Cancelling sets it to false,
 * which ends a ShowDialog call.
 */
using System;
using System.Windows;
using CyroTo.Exceptions;
using CyroTo.UI.Wpf;

namespace CalleVia.Controls
{
    /// <summary>
    /// 添加设备窗口
    /// </summary>
    public partial class AddDeviceWindow
    {
        public AddDeviceWindow()
        {
            InitializeComponent(); 
        }

        private void btn_ConfirmClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in order, and each message is built from a localized template
                // plus the field's name. If one throws, the later checks are skipped and
                // DialogResult stays unset, so the dialog stays open.
                ThrowHelper.CheckNullOrEmpty(txtName.Text, string.Format((string)Application.Current.FindResourceSafe("Dict_String_Template_CanNot_Empty"), (string)Application.Current.FindResourceSafe("Common_Name")));
                ThrowHelper.CheckNullOrEmpty(cbGroup.Text, string.Format((string)Application.Current.FindResourceSafe("Dict_String_Template_CanNot_Empty"), (string)Application.Current.FindResourceSafe("Common_Group")));
                ThrowHelper.CheckNullOrEmpty(cbTemplate.Text, string.Format((string)Application.Current.FindResourceSafe("Dict_String_Template_CanNot_Empty"), (string)Application.Current.FindResourceSafe("Common_Template")));

                DialogResult = true;
            }
            catch (Exception ex)
            {
                // The exception's message is shown in a message box owned by this dialog.
                Application.Current.ShowWindowsMessageBox(this, ex.Message, "", MessageBoxButton.OK);
            }
        }

        private void btn_CancelClick(object sender, RoutedEventArgs e)
        { 
            DialogResult = false;
        }
    }
}
