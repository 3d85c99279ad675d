/*
 * Drives the login window: on load it reads the login configuration and the saved credentials,
 * fills the matching tab and may sign in automatically. Its commands send a phone verification
 * code, perform certificate or username login, or open the offline main window. SelectedTab1 picks
 * the certificate tab (CertIndex) or the username tab (CcIndex), and SelectedTab2 picks
 * email-or-phone with password or phone with verification code inside the certificate tab. A
 * successful login registers the user with the user manager, optionally saves the credentials for
 * auto login, and opens the main window. Failures are logged under the LOGIN group and shown
 * through ErrorMessage.
 */
using CyroTo.Abstractions;
using System;
using System.Windows;
using CyroTo.Authorization;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using System.Windows.Input;
using CalleVia.Utils;
using CyroTo.UI.Wpf.Domain;
using System.Threading.Tasks;
using Serilog;
using CalleVia.Internals;
using CyroTo.UI;
using CyroTo.CloudAPIs;
using CyroTo.Configurations;
using CalleVia.Configurations;

namespace CalleVia.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// Group tag passed to every logger call in this class.
        /// </summary>
        private const string LOG_GROUP = "LOGIN";
        private readonly ISimpleLogger logger;
        private readonly CertAPI certAPI;
        private readonly IUserManager userManager;
        private readonly AutoLoginManager autoLoginManager;
        private readonly ConfigHelper configHelper;
        private readonly LoginHelper loginHelper;

        /// <summary>
        /// Each read of a command property builds a new command wrapping the handler, and the
        /// handlers ignore their argument.
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);

        public ICommand SendCaptchaCommand => new AnotherCommandImplementation(SendCaptcha);

        public ICommand LoginCommand => new AnotherCommandImplementation(Login);

        public ICommand OfflineLoginCommand => new AnotherCommandImplementation(OfflineLogin);

        private bool isLogging;
        public bool IsLogging { get => isLogging; set => SetProperty(ref isLogging, value); }

        private string emailPhone;
        public string EmailPhone { get => emailPhone; set => SetProperty(ref emailPhone, value); }
        private string emailPhone_Pwd;
        public string EmailPhone_Pwd { get => emailPhone_Pwd; set => SetProperty(ref emailPhone_Pwd, value); }

        private string phone;
        public string Phone { get => phone; set => SetProperty(ref phone, value); }
        private string phone_Captchad;
        public string Phone_Captchad { get => phone_Captchad; set => SetProperty(ref phone_Captchad, value); }

        private string userName;
        public string UserName { get => userName; set => SetProperty(ref userName, value); }
        private string userName_Pwd;
        public string UserName_Pwd { get => userName_Pwd; set => SetProperty(ref userName_Pwd, value); }

        private string errorMessage;
        public string ErrorMessage { get => errorMessage; set => SetProperty(ref errorMessage, value); }

        private int selectedTab1;
        public int SelectedTab1 { get => selectedTab1; set => SetProperty(ref selectedTab1, value); }
        private int selectedTab2;
        public int SelectedTab2 { get => selectedTab2; set => SetProperty(ref selectedTab2, value); }
        /// <summary>
        /// Tab positions of the certificate and username login pages. Both start at -1, so with the
        /// default SelectedTab1 of 0 neither matches and Login returns without signing in until
        /// they are assigned.
        /// </summary>
        internal int CertIndex { get; set; } = -1;
        internal int CcIndex { get; set; } = -1;

        /// <summary>
        /// Both default to true. RememberPwd decides whether a successful email/phone or username
        /// login is saved, and AutoLogin is stored along with it.
        /// </summary>
        private bool rememberPwd = true;
        public bool RememberPwd { get => rememberPwd; set => SetProperty(ref rememberPwd, value); }
        private bool autoLogin = true;
        public bool AutoLogin { get => autoLogin; set => SetProperty(ref autoLogin, value); }
        /// <summary>
        /// Set by Loaded from the login config; they decide which saved login type may prefill a
        /// tab and trigger auto login.
        /// </summary>
        private bool ccLoginEn;
        private bool certLoginEn;

        public LoginViewModel(LoginHelper loginHelper,
            ISimpleLogger logger,
            CertAPI certAPI,
            IUserManager userManager,
            AutoLoginManager autoLoginManager,
            ConfigHelper configHelper)
        {
            // Every dependency is required, so a null argument fails construction immediately.
            this.loginHelper = loginHelper ?? throw new ArgumentNullException(nameof(loginHelper));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.certAPI = certAPI ?? throw new ArgumentNullException(nameof(certAPI));
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.autoLoginManager = autoLoginManager ?? throw new ArgumentNullException(nameof(autoLoginManager));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
        }

        private void Loaded(object obj)
        {
            // Config and saved users load on a thread-pool task, and Loaded returns as soon as the
            // task is queued.
            Task.Run(async () =>
            {
                var loginConfig = await configHelper.GetJsonFileConfigAsync<LoginConfig>("login");
                // A missing config or flag leaves username login disabled but certificate login
                // enabled, because null == true is false while null != false is true.
                ccLoginEn = loginConfig?.CCLoginEnable == true;
                certLoginEn = loginConfig?.CertLoginEnable != false;

                // The local autoLogin holds the saved setting and hides the field for the rest of
                // this lambda, including the auto-login check below.
                var (autoLogin, loginType, item1, item2) = await autoLoginManager.LoadUsers();
                // Bound properties are set through the application's Invoke helper. A saved user
                // fills its tab only when that login method is enabled.
                Application.Current.Invoke(() =>
                {
                    AutoLogin = autoLogin;
                    switch (loginType)
                    {
                        case LoginType.EmailOrPhone:
                            if (certLoginEn)
                            {
                                SelectedTab1 = CertIndex;
                                EmailPhone = item1;
                                EmailPhone_Pwd = item2;
                            }
                            break;
                        case LoginType.UserName:
                            if (ccLoginEn)
                            {
                                SelectedTab1 = CcIndex;
                                UserName = item1;
                                UserName_Pwd = item2;
                            }
                            break;
                        default:
                            break;
                    }
                });

                // 是否是退出后的再次登录
                if (GlobalHelper.Default.CheckSwitch("Logout_Flag"))
                {
                    // After a logout the flag is consumed and auto login is skipped this once, so
                    // the user isn't signed straight back in.
                    GlobalHelper.Default.CloseSwitch("Logout_Flag");
                }
                else if (autoLogin)
                {
                    // 自动登录1：登录方式个数为：两种登录方式都存在
                    if (certLoginEn && ccLoginEn)
                    {
                        // Login(null) works from SelectedTab1 and the fields set in the Invoke
                        // block above.
                        if (loginType == LoginType.EmailOrPhone || loginType == LoginType.UserName)
                        {
                            Login(null);
                        }
                    }
                    // 自动登录2：登录方式个数为：只开启一种登录方式
                    else if (certLoginEn)
                    {
                        if (loginType == LoginType.EmailOrPhone)
                        {
                            Login(null);
                        }
                    }
                    else if(ccLoginEn)
                    {
                        if (loginType == LoginType.UserName)
                        {
                            Login(null);
                        }
                    }
                }
            }).ConfigureAwait(false);
        }

        private async void SendCaptcha(object obj)
        {
            // Cleared first so an old message doesn't stay beside a new attempt.
            ErrorMessage = "";
            try
            {
                // An empty phone is raised as an exception so it goes through the same catch path,
                // which logs it and shows a friendly message.
                if(string.IsNullOrEmpty(phone)) throw new Exception(Application.Current.FindResourceSafe("Login_Null_Account_Error") as string);
                var ret = await certAPI.SendVerificationCodeAsync(phone);
                // The text returned by the verification-code call is shown as-is in an information
                // box.
                Application.Current.ShowMainWindowsMessageBox(ret, "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception e)
            {
                logger.Error("SendCaptcha failed!", e, LOG_GROUP);
                Application.Current.Invoke(() =>
                {
                    ErrorMessage = e.GetFriendlyError();
                });
            }
        }

        private async void Login(object obj)
        {
            //  0：CA 证书登录，邮箱+手机
            //  1：CA 证书登录，手机 + 验证码
            //  2：用户名+密码
            Application.Current.Invoke(() =>
            {
                ErrorMessage = "";
                IsLogging = true;
            });

            // IsLogging was set true before any check, and the finally block clears it on every
            // path, including the early returns when no tab matches.
            try
            {
                string account;
                LoginType loginType;
                string key;

                // Example: SelectedTab1 equal to CertIndex with SelectedTab2 = 1 selects Phone
                // login with phone and phone_Captchad. Any SelectedTab2 other than 0 or 1 returns
                // without logging in.
                if (selectedTab1 == CertIndex)
                {
                    if (selectedTab2 == 0)
                    {
                        loginType = LoginType.EmailOrPhone;
                        account = emailPhone;
                        key = EmailPhone_Pwd;
                    }
                    else if (selectedTab2 == 1)
                    {
                        loginType = LoginType.Phone;
                        account = phone;
                        key = phone_Captchad;
                        // Phone login gets its own captcha message here; otherwise the general
                        // empty check below would show the account message.
                        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(key))
                        {
                            throw new Exception(Application.Current.FindResourceSafe("Login_Null_Captcha_Error") as string);
                        }
                    }
                    else return;
                }
                else if (selectedTab1 == CcIndex)
                {
                    loginType = LoginType.UserName;
                    account = userName;
                    key = userName_Pwd;
                }
                else return;

                // This check covers the email/phone and username cases, because the Phone case was
                // already checked above.
                if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(key))
                {
                    throw new Exception(Application.Current.FindResourceSafe("Login_Null_Account_Error") as string);
                }

                await Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    logger.Information("Login start:" + account, LOG_GROUP);
                    // After the three-second delay, the result of LoginAsync is registered with
                    // the user manager. If LoginAsync throws, nothing is registered and the catch
                    // shows the error.
                    userManager.AddLoggedUser(await loginHelper.LoginAsync(loginType, account, key).ConfigureAwait(true));

                    // Phone logins are never saved. Only the two types that Loaded can prefill and
                    // replay for auto login are stored.
                    if (loginType == LoginType.EmailOrPhone || loginType == LoginType.UserName)
                    {
                        if (rememberPwd)
                            await autoLoginManager.SaveUser(loginType, account, key, autoLogin);
                    }
                }).ConfigureAwait(false);
                // The main window opens only after the login and the optional save have both
                // completed without throwing.
                Application.Current.Invoke(() =>
                {
                    return Application.Current.OpenNewMainWindow<MainWindow, MainWindowViewModel>();
                });
            }
            catch (Exception e)
            {
                // Validation errors and service failures both end here and reach the user through
                // ErrorMessage.
                logger.Error("login failed!", e, LOG_GROUP);
                Application.Current.Invoke(() =>
                {
                    ErrorMessage = e.GetFriendlyError();
                });
            }
            finally
            {
                Application.Current.Invoke(() =>
                {
                    return IsLogging = false;
                });
            }
        }

        private void OfflineLogin(object obj)
        {
            ErrorMessage = "";
            try
            {
                // The offline switch is set before the window opens and cleared again if opening
                // throws, so a failed attempt doesn't leave the app flagged offline.
                GlobalHelper.Default.SetSwitch("OFFLINE_MODE");
                Application.Current.OpenNewMainWindow<OfflineMainWindow, OfflineMainWindowViewModel>();
            }
            catch (Exception e)
            {
                GlobalHelper.Default.CloseSwitch("OFFLINE_MODE");
                logger.Error("offline login failed!", e, LOG_GROUP);
                ErrorMessage = e.GetFriendlyError();
            }
            finally
            {
                // IsLogging is reset here too, whatever the outcome.
                Application.Current.Invoke(() =>
                {
                    return IsLogging = false;
                });
            }
        }
    }
}
