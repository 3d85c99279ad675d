/*
 * Keeps the two password boxes and LoginViewModel in step both ways: typing pushes the box text
 * into the view model, and a change notice for either password property writes that text back into
 * its box. The DataContextChanged handler moves this subscription from a replaced view model to
 * the new one and sets the tab indexes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using CyroTo.UI.Wpf;
using CalleVia.Controls;
using CalleVia.ViewModels;

namespace CalleVia
{
    /// <summary>
    /// 登录窗口: tab 0 is the certificate sign-in (password or SMS code), tab 1 the
    /// cloud-configuration user. Password boxes do not bind, so they are synced here.
    /// </summary>
    public partial class LoginWindow : MetroWindow
    {
        public LoginWindow()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                // Unhooking the old view model keeps it from writing into this window's boxes
                // after it is replaced.
                if (e.OldValue is LoginViewModel old)
                    old.PropertyChanged -= ViewModel_PropertyChanged;
                if (e.NewValue is LoginViewModel vm)
                {
                    vm.CertIndex = 0;
                    vm.CcIndex = 1;
                    vm.PropertyChanged += ViewModel_PropertyChanged;
                }
            };
        }

        private LoginViewModel ViewModel => DataContext as LoginViewModel;

        private void pb_EmailPhone_Pwd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Before a LoginViewModel is the DataContext, typed text is not stored anywhere.
            if (ViewModel != null)
                ViewModel.EmailPhone_Pwd = pb_EmailPhone_Pwd.Password;
        }

        private void pb_UserName_Pwd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
                ViewModel.UserName_Pwd = pb_UserName_Pwd.Password;
        }

        // A remembered password is set on the view model after loading; it is shown in the box.
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LoginViewModel.EmailPhone_Pwd))
                SetPassword(pb_EmailPhone_Pwd, ViewModel.EmailPhone_Pwd);
            else if (e.PropertyName == nameof(LoginViewModel.UserName_Pwd))
                SetPassword(pb_UserName_Pwd, ViewModel.UserName_Pwd);
        }

        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.OpenNewWindowDialog<SettingByLoginWindow, SettingByLoginWindowViewModel>(out _);
        }

        private static void SetPassword(PasswordBox box, string password)
        {
            // Null counts as empty, so a null password on an empty box writes nothing; skipping
            // equal writes also ends the loop where a set raises PasswordChanged, which sets the
            // view model again.
            if (box.Password != (password ?? string.Empty))
                box.Password = password ?? string.Empty;
        }
    }
}
