/*
 * Backs a WPF registration window with one shared instance that holds the form text, error flags,
 * visibility switches, images, licence details and the current RegisterState for the view to bind
 * to. Register validates the trimmed email and code locally and passes them to
 * weblog.Instance().Register. If that call accepts them, it subscribes RegisterEvent and starts
 * CheckRegisterInfoValid on a background task. RegisterEvent logs the result, refreshes InfoModel,
 * notifies CommonUrlAction, and then updates RgState and the error text on the UI dispatcher, but
 * only while IsHasClickRegister is set. SetRegisterState and SetUnRegisterState switch the form
 * between filled read-only fields and empty editable ones, and InitImages loads the four images
 * with a path fallback.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonRegister.Helpers;
using CommonRegister.Models;
using Register = DllWrapper.Register;
using weblog = DllWrapper.Weblog.Register;

namespace CommonRegister.ViewModels
{
    internal class MainViewModel : BaseModel
    {
        #region Singleton

        /// <summary>
        /// Created on first access to Instance and reused after that, so every caller shares the
        /// same bound state.
        /// </summary>
        private static MainViewModel _instance;
        private static readonly object _lockObj = new object();

        public static MainViewModel Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops a
                // second construction when two threads both pass the outer check before either
                // takes the lock.
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new MainViewModel();
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion Singleton



        /// <summary>
        /// Every setter below stores the value and raises a change notification, even when the new
        /// value equals the old one.
        /// </summary>
        private ImageSource _imgSource;
        public ImageSource ImgSource
        {
            get { return _imgSource; }
            set
            {
                _imgSource = value;
                OnPropertyChanged(p => ImgSource);
            }
        }

        private ImageSource _imgErrorSource;
        public ImageSource ImgErrorSource
        {
            get { return _imgErrorSource; }
            set
            {
                _imgErrorSource = value;
                OnPropertyChanged(p => ImgErrorSource);
            }
        }

        private ImageSource _imgSmallErrorSource;
        public ImageSource ImgSmallErrorSource
        {
            get { return _imgSmallErrorSource; }
            set
            {
                _imgSmallErrorSource = value;
                OnPropertyChanged(p => ImgSmallErrorSource);
            }
        }

        private ImageSource _imgSuccessSource;
        public ImageSource ImgSuccessSource
        {
            get { return _imgSuccessSource; }
            set
            {
                _imgSuccessSource = value;
                OnPropertyChanged(p => ImgSuccessSource);
            }
        }

        private string _productName = string.Empty;
        public string ProductName
        {
            get { return _productName; }
            set
            {
                _productName = value;
                OnPropertyChanged(p => ProductName);
            }
        }

        private string _emailAddress = string.Empty;
        public string EmailAddress
        {
            get { return _emailAddress; }
            set
            {
                _emailAddress = value;
                OnPropertyChanged(p => EmailAddress);
            }
        }

        private string _registerCode = string.Empty;
        public string RegisterCode
        {
            get { return _registerCode; }
            set
            {
                _registerCode = value;
                OnPropertyChanged(p => RegisterCode);
            }
        }

        /// <summary>
        /// Register makes this visible for any of three failures: a malformed email, a malformed
        /// code, or a rejection from weblog.Instance().Register. Each check that passes collapses
        /// it again.
        /// </summary>
        private Visibility _rgErrorVisible = Visibility.Collapsed;
        public Visibility RgErrorVisible
        {
            get { return _rgErrorVisible; }
            set
            {
                _rgErrorVisible = value;
                OnPropertyChanged(p => RgErrorVisible);
            }
        }

        private bool _isEmailAddressError = false;
        public bool IsEmailAddressError
        {
            get { return _isEmailAddressError; }
            set
            {
                _isEmailAddressError = value;
                OnPropertyChanged(p => IsEmailAddressError);
            }
        }

        private bool _isRegisterCodeError = false;
        public bool IsRegisterCodeError
        {
            get { return _isRegisterCodeError; }
            set
            {
                _isRegisterCodeError = value;
                OnPropertyChanged(p => IsRegisterCodeError);
            }
        }


        private Visibility _isUnRgVisible = Visibility.Collapsed;
        public Visibility IsUnRgVisible
        {
            get { return _isUnRgVisible; }
            set
            {
                _isUnRgVisible = value;
                OnPropertyChanged(p => IsUnRgVisible);
            }
        }

        /// <summary>
        /// This has no initializer, so it starts at Visibility's default value, Visible. The
        /// register button therefore shows until SetRegisterState hides it.
        /// </summary>
        private Visibility _isRgBtnVisible;
        public Visibility IsRgBtnVisible
        {
            get { return _isRgBtnVisible; }
            set
            {
                _isRgBtnVisible = value;
                OnPropertyChanged(p => IsRgBtnVisible);
            }
        }



        private CultureInfo _currentLanguage = new CultureInfo("en-us");
        public CultureInfo CurrentLanguage
        {
            get { return _currentLanguage; }
            set
            {
                _currentLanguage = value;
                OnPropertyChanged(p => CurrentLanguage);
            }
        }


        /// <summary>
        /// Setting this also raises CloseBtnVisibility, because that property is computed from
        /// _rgState and has no setter of its own; without the second notification the close button
        /// binding would not refresh.
        /// </summary>
        private RegisterState _rgState;
        public RegisterState RgState
        {
            get { return _rgState; }
            set
            {
                _rgState = value;
                OnPropertyChanged(p => RgState);
                OnPropertyChanged("CloseBtnVisibility");
            }
        }

        private AutoCheckRgState _autoRgState;
        public AutoCheckRgState AutoRgState
        {
            get { return _autoRgState; }
            set
            {
                _autoRgState = value;
                OnPropertyChanged(p => AutoRgState);
            }
        }

        private bool _isEmailAddressEnable = true;
        public bool IsEmailAddressEnable
        {
            get { return _isEmailAddressEnable; }
            set
            {
                _isEmailAddressEnable = value;
                OnPropertyChanged(p => IsEmailAddressEnable);
            }
        }

        private bool _isRgCodeEnable = true;
        public bool IsRgCodeEnable
        {
            get { return _isRgCodeEnable; }
            set
            {
                _isRgCodeEnable = value;
                OnPropertyChanged(p => IsRgCodeEnable);
            }
        }

        /// <summary>
        /// The close button is collapsed only while the state is IsRegisting, which Register sets
        /// just before the background check starts. Every other state shows it.
        /// </summary>
        public Visibility CloseBtnVisibility
        {
            get
            {
                if (_rgState == RegisterState.IsRegisting)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// GetRegisterInfo and RegisterEvent write into the members of this object in place rather
        /// than replacing it, so only the InfoModel setter raises a notification for the object
        /// itself.
        /// </summary>
        private RegisterInfoModel _infoModel = new RegisterInfoModel();
        public RegisterInfoModel InfoModel
        {
            get { return _infoModel; }
            set
            {
                _infoModel = value;
                OnPropertyChanged(p => InfoModel);
            }
        }

        private string _registerErrorInfo;
        public string RegisterErrorInfo
        {
            get { return _registerErrorInfo; }
            set
            {
                _registerErrorInfo = value;
                OnPropertyChanged(p => RegisterErrorInfo);
            }
        }

        private string _welcomeString;
        public string WelcomeString
        {
            get { return _welcomeString; }
            set
            {
                _welcomeString = value;
                OnPropertyChanged(p => WelcomeString);
            }
        }



        /// <summary>
        /// Register sets this to true just before the background check. RegisterEvent changes
        /// RgState and the error text only while it is true, and clears it after its switch, so a
        /// result that arrives without a new click updates only InfoModel and the CommonUrlAction
        /// notifications.
        /// </summary>
        public bool IsHasClickRegister { get; set; }

        /// <summary>
        /// Register stores the trimmed email and code here once both pass validation and weblog
        /// accepts them. The RecordPcLimitExceed branch reads InitEmailAddress back.
        /// </summary>
        public string InitEmailAddress { get; set; }

        public string InitRegisterCode { get; set; }

        #region Commands

        private VMCommand _registerCommand;
        public VMCommand RegisterCommand
        {
            get
            {
                if (_registerCommand == null)
                {
                    // The command is built on the first get, and that same instance is returned on
                    // every later get.
                    _registerCommand = new VMCommand(Register);
                }
                return _registerCommand;
            }
        }

        /// <summary>
        /// The email is checked before the code, and the method returns at the first failure. With
        /// both fields invalid, only IsEmailAddressError is set, and IsRegisterCodeError keeps
        /// whatever value it had before.
        /// </summary>
        private void Register(object para)
        {
            string email = EmailAddress.TrimStart(" ".ToCharArray()).TrimEnd(" ".ToCharArray());
            string code = RegisterCode.TrimStart(" ".ToCharArray()).TrimEnd(" ".ToCharArray());
            bool isEmailValid = System.Text.RegularExpressions.Regex.IsMatch(email, @"[\w!#$%&'*+/=?^_`{|}~-]+(?:\.[\w!#$%&'*+/=?^_`{|}~-]+)*@(?:[\w](?:[\w-]*[\w])?\.)+[\w](?:[\w-]*[\w])?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The code must be exactly five hyphen-separated groups of 6, 6, 6, 6 and 8 letters or
            // digits, 36 characters in all. IgnoreCase lets lowercase letters match as well.
            bool isCodeValid = System.Text.RegularExpressions.Regex.IsMatch(code, @"^[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{8}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!isEmailValid)
            {
                IsEmailAddressError = true;
                RgErrorVisible = Visibility.Visible;
                return;
            }
            IsEmailAddressError = false;
            RgErrorVisible = Visibility.Collapsed;

            if (!isCodeValid)
            {
                IsRegisterCodeError = true;
                RgErrorVisible = Visibility.Visible;
                return;
            }
            IsRegisterCodeError = false;
            RgErrorVisible = Visibility.Collapsed;
            // A false result shows the general error and returns. It leaves RgState unchanged and
            // adds no event handler.
            bool isAccepted = weblog.Instance().Register(email, code);

            if (!isAccepted)
            {
                RgErrorVisible = Visibility.Visible;
                return;
            }

            InitEmailAddress = email;
            InitRegisterCode = code;
            // Both values are set before the task starts. RgState hides the close button during
            // the check, and the flag makes RegisterEvent treat the coming result as a response to
            // this click.
            RgState = RegisterState.IsRegisting;
            IsHasClickRegister = true;
            // CheckRegisterInfoValid runs off the UI thread. If the result event is raised on this
            // thread, the Dispatcher.Invoke in RegisterEvent is what brings the UI updates back to
            // the dispatcher.
            Task.Factory.StartNew
                (
                () =>
                {
                    // Removing a handler that is not attached has no effect, and delegates built
                    // from the same target and method compare equal. Removing before adding
                    // therefore leaves one subscription however many times Register runs.
                    weblog.Instance().CheckRegisterValidEvent -= new Register.CheckRegisterValidEventHandler(RegisterEvent);
                    weblog.Instance().CheckRegisterValidEvent += new Register.CheckRegisterValidEventHandler(RegisterEvent);
                    weblog.Instance().CheckRegisterInfoValid(true);
                }
                );
        }
        #endregion

        private VMCommand _unRgCommand;
        public VMCommand UnRgCommand
        {
            get
            {
                if (_unRgCommand == null)
                {
                    _unRgCommand = new VMCommand(UnRegister);
                }
                return _unRgCommand;
            }
        }

        /// <summary>
        /// The stored registration is removed and the form is cleared and unlocked before
        /// CommonUrlAction is told. RgState is not changed here.
        /// </summary>
        private void UnRegister(object para)
        {
            weblog.Instance().RemoveRegisterInfo();
            SetUnRegisterState();
            CommonUrlAction.Instance.UnRegisterSuccess();
        }

        private VMCommand _purchaseCommand;
        public VMCommand PurchaseCommand
        {
            get
            {
                if (_purchaseCommand == null)
                {
                    _purchaseCommand = new VMCommand(PurChase);
                }
                return _purchaseCommand;
            }
        }

        private void PurChase(object para)
        {
            CommonUrlAction.Instance.BuyProduct();
        }

        private VMCommand _winUnLoadedCommand;
        public VMCommand WinUnLoadedCommand
        {
            get
            {
                if (_winUnLoadedCommand == null)
                {
                    _winUnLoadedCommand = new VMCommand(UnRegisterEvent);
                }
                return _winUnLoadedCommand;
            }
        }

        /// <summary>
        /// This detaches the handler that Register attaches, so the shared instance stops receiving
        /// results through this subscription.
        /// </summary>
        private void UnRegisterEvent(object para)
        {
            weblog.Instance().CheckRegisterValidEvent -= new Register.CheckRegisterValidEventHandler(RegisterEvent);
        }

        private VMCommand _closeCommand;
        public VMCommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new VMCommand(CloseWin, null);
                }
                return _closeCommand;
            }
        }
        /// <summary>
        /// This does nothing unless the parameter is a Window that has an owner. Setting the
        /// owner's Topmost to true and then back to false brings the owner to the front of the
        /// z-order before the dialog closes.
        /// </summary>
        private void CloseWin(object para)
        {
            var win = para as Window;
            if (win != null && win.Owner != null)
            {
                win.Owner.Topmost = true;
                win.Owner.Topmost = false;
                win.Close();
            }
        }

        private VMCommand _helpCommand;
        public VMCommand HelpCommand
        {
            get
            {
                if (_helpCommand == null)
                {
                    _helpCommand = new VMCommand(OpenHelpUrl);
                }
                return _helpCommand;
            }
        }

        /// <summary>
        /// HelpCommand and ProductSupportCommand both end in the same Support call.
        /// </summary>
        private void OpenHelpUrl(object para)
        {
            CommonUrlAction.Instance.Support();
        }

        private VMCommand _queryAccountCommand;
        public VMCommand QueryAccountCommand
        {
            get
            {
                if (_queryAccountCommand == null)
                {
                    _queryAccountCommand = new VMCommand(QueryAccount);
                }
                return _queryAccountCommand;
            }
        }

        private void QueryAccount(object para)
        {
            CommonUrlAction.Instance.RegisterQuery();
        }

        private VMCommand _ProductSupportCommand;
        public VMCommand ProductSupportCommand
        {
            get
            {
                if (_ProductSupportCommand == null)
                {
                    _ProductSupportCommand = new VMCommand(ProductSupport);
                }
                return _ProductSupportCommand;
            }
        }

        private void ProductSupport(object para)
        {
            CommonUrlAction.Instance.Support();
        }

        private VMCommand _OrderProblemCommand;
        public VMCommand OrderProblemCommand
        {
            get
            {
                if (_OrderProblemCommand == null)
                {
                    _OrderProblemCommand = new VMCommand(OrderProblem);
                }
                return _OrderProblemCommand;
            }
        }

        private void OrderProblem(object para)
        {
            CommonUrlAction.Instance.OrderProblem();
        }

        private VMCommand _changeAccountCommand;
        public VMCommand ChangeAccountCommand
        {
            get
            {
                if (_changeAccountCommand == null)
                {
                    _changeAccountCommand = new VMCommand(ChangeAccount);
                }
                return _changeAccountCommand;
            }
        }
        /// <summary>
        /// The state goes back to CanRegister, the welcome text is rebuilt by inserting the
        /// product-name resource into the welcome format, and the form is cleared.
        /// </summary>
        private void ChangeAccount(object para)
        {
            RgState = RegisterState.CanRegister;
            WelcomeString = string.Format(Application.Current.TryFindResource("CommonRg_WelcomeUse").ToString(),
                            Application.Current.TryFindResource("CommonRg_ProductName").ToString());
            SetUnRegisterState();
        }

        /// <summary>
        /// The form is filled with the email and code that weblog has stored, both fields are
        /// locked, and the unregister button is shown. The log line masks the code with MaskCode.
        /// </summary>
        internal void SetRegisterState()
        {
            IsUnRgVisible = Visibility.Visible;
            IsRgBtnVisible = Visibility.Collapsed;
            EmailAddress = weblog.Instance().GetRegEmail();
            IsEmailAddressEnable = false;
            RegisterCode = weblog.Instance().GetRegCode();
            IsRgCodeEnable = false;
            RegisterHelper.WriteLog("RegisterEmail=" + EmailAddress + ",RegisterCode=" + MaskCode(RegisterCode));
        }

        /// <summary>
        /// This reverses SetRegisterState: the fields are emptied and editable, and the register
        /// button is shown again.
        /// </summary>
        internal void SetUnRegisterState()
        {
            IsUnRgVisible = Visibility.Collapsed;
            IsRgBtnVisible = Visibility.Visible;
            EmailAddress = string.Empty;
            RegisterCode = string.Empty;
            IsEmailAddressEnable = true;
            IsRgCodeEnable = true;
        }

        /// <summary>
        /// All licence lookups, logging and formatting share one try block. An exception after the
        /// first few assignments leaves InfoModel partly updated, and the error is only logged.
        /// </summary>
        internal void GetRegisterInfo()
        {
            try
            {
                Register.LicenceInfo info = weblog.Instance().GetLicenceInfo();
                int deviceCount = weblog.Instance().GetUsedDeviceCount();
                int pcCount = weblog.Instance().GetRecordPCCount();
                InfoModel.RegisterEmail = weblog.Instance().GetRegEmail();
                InfoModel.RegisterVersion = info.Key;
                var regCode = weblog.Instance().GetRegCode();
                var sbLog = new StringBuilder("Register LicenceInfo:\n");
                sbLog.Append("RegisterEmail=" + InfoModel.RegisterEmail + ",RegisterCode=" + MaskCode(regCode) + "\n");
                sbLog.AppendFormat("Used Device count={0},Used PC count={1}\n", deviceCount, pcCount);
                sbLog.AppendFormat("LicenceInfo:DeviceLimit={0},ExpireTime={1},PCLimit={2},TimeLimit={3}", info.DeviceLimit,
                    info.ExpireTime, info.PCLimit, info.TimeLimit);
                RegisterHelper.WriteLog(sbLog.ToString());
                // The used-PC count is clamped for display: with 5 used and a limit of 3 it shows
                // 3, and 0 is shown as 1. When PCLimit is 0, any count above 0 clamps to 0, but
                // then the unlimited text is used and the count is not shown.
                if (pcCount > info.PCLimit)
                {
                    pcCount = info.PCLimit;
                }
                else if (pcCount == 0) pcCount = 1;
                // A DeviceLimit of 0 shows the unlimited text. Otherwise the CommonRg_Device
                // format gets the used count and the limit, for example 2 and 5.
                if (info.DeviceLimit == 0)                
                    InfoModel.RegisterDeviceLimitInfo = Application.Current.TryFindResource("CommonRg_Device_Unlimited").ToString();
                else
                    InfoModel.RegisterDeviceLimitInfo = string.Format(Application.Current.TryFindResource("CommonRg_Device").ToString(),
                        deviceCount, info.DeviceLimit);
                if (info.PCLimit == 0)
                    InfoModel.RegisterPCLimitInfo = Application.Current.TryFindResource("CommonRg_Device_Unlimited").ToString();
                else
                    InfoModel.RegisterPCLimitInfo = string.Format(Application.Current.TryFindResource("CommonRg_Computer").ToString(),
                        pcCount, info.PCLimit);

                var expTime = weblog.Instance().GetExpiresTime();
                // An expiry of 0 shows the lifetime text. Otherwise the value is treated as
                // seconds added to the epoch converted to local time, so 86400 falls one day after
                // that local epoch, formatted as yyyy-MM-dd.
                if (expTime == 0)
                {
                    InfoModel.RegisterExpDate = Application.Current.TryFindResource("CommonRg_LifeTime").ToString();
                }
                else
                {
                    var startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                    InfoModel.RegisterExpDate = startTime.AddSeconds(expTime).ToString("yyyy-MM-dd");
                }
            }
            catch (Exception ex)
            {
                RegisterHelper.WriteLog("GetRegisterInfo exception:" + ex.Message + " ");
            }
        }

        /// <summary>
        /// This keeps only the last four characters. A 36-character code becomes 32 asterisks
        /// followed by its final four, a code of four characters or fewer becomes all asterisks,
        /// and null or empty input is returned unchanged.
        /// </summary>
        private static string MaskCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return code;
            if (code.Length <= 4) return new string('*', code.Length);
            return new string('*', code.Length - 4) + code.Substring(code.Length - 4);
        }

        /// <summary>
        /// The first steps run on whatever thread raises the event. For any result other than
        /// Success, the stored registration is removed and the unregistration is reported before
        /// GetRegisterInfo, so the refreshed InfoModel reflects the removal. The UI changes then
        /// run through Dispatcher.Invoke, which blocks this thread until the dispatcher has run
        /// them.
        /// </summary>
        internal void RegisterEvent(object sender, Register.RegisterResult result)
        {
            RegisterHelper.WriteLog(string.Format("RegisterEvent RegisterResult={0}", result));
            if (result != DllWrapper.Register.RegisterResult.Success)
            {
                weblog.Instance().RemoveRegisterInfo();
                CommonUrlAction.Instance.UnRegisterSuccess();
            }
            GetRegisterInfo();
            CommonUrlAction.Instance.OnRegisterStateChanged(result, InfoModel);
            Application.Current.Dispatcher.Invoke(
                new Action(() =>
                {
                    try
                    {
                        // Any result not listed leaves the state unchanged but still clears
                        // IsHasClickRegister.
                        switch (result)
                        {
                            case DllWrapper.Register.RegisterResult.Success:
                                // On Success, GetRegisterInfo runs a second time here on the
                                // dispatcher after the web notification, and then RgState moves to
                                // RegisterSuccess.
                                if (IsHasClickRegister)
                                {
                                    WelcomeString = Application.Current.TryFindResource("CommonRg_registering_Succeed").ToString();
                                    CommonUrlAction.Instance.RegisterSuccessNaviWebUrl();
                                    GetRegisterInfo();
                                    RgState = RegisterState.RegisterSuccess;
                                }
                                break;
                            // Failed and InvalidCode share one branch with the same state and
                            // message.
                            case DllWrapper.Register.RegisterResult.Failed:
                            case DllWrapper.Register.RegisterResult.InvalidCode:
                                if (IsHasClickRegister)
                                {
                                    RgState = RegisterState.RegisterFailed;
                                    RegisterErrorInfo = Application.Current.TryFindResource("CommonRg_InvaliedCode").ToString();
                                }
                                break;
                            case DllWrapper.Register.RegisterResult.InvaliAccount:
                                if (IsHasClickRegister)
                                {
                                    // This case and the next four failure cases set the same
                                    // BlackOrWithOutAccount state. Each builds its message by
                                    // joining its own resource text, a space, and
                                    // CommonRg_ContinueUsing formatted with the product-name
                                    // resource.
                                    RgState = RegisterState.BlackOrWithOutAccount;
                                    RegisterErrorInfo = Application.Current.TryFindResource("CommonRg_register_code_expired").ToString();
                                    RegisterErrorInfo = RegisterErrorInfo + " " +
                                                        string.Format(Application.Current.TryFindResource("CommonRg_ContinueUsing").ToString(),
                                                        Application.Current.Resources["CommonRg_ProductName"]);
                                }
                                break;
                            case DllWrapper.Register.RegisterResult.DeviceLimitExcceded:
                                if (IsHasClickRegister)
                                {
                                    RgState = RegisterState.BlackOrWithOutAccount;
                                    // This case copies the bound, untrimmed EmailAddress into
                                    // InfoModel, while the RecordPcLimitExceed case uses
                                    // InitEmailAddress, the trimmed value that Register saved.
                                    InfoModel.RegisterEmail = MainViewModel.Instance.EmailAddress;
                                    RegisterErrorInfo = Application.Current.TryFindResource("CommonRg_register_exceeded_pc_count").ToString();
                                    RegisterErrorInfo = RegisterErrorInfo + " " +
                                                        string.Format(Application.Current.
                                                        TryFindResource("CommonRg_ContinueUsing").ToString(),
                                                        Application.Current.Resources["CommonRg_ProductName"]);
                                }
                                break;
                            case DllWrapper.Register.RegisterResult.CodeLimitExceeded:
                                if (IsHasClickRegister)
                                {
                                    RgState = RegisterState.BlackOrWithOutAccount;
                                    RegisterErrorInfo = Application.Current.TryFindResource("CommonRg_InvaliedCode").ToString();
                                    RegisterErrorInfo = RegisterErrorInfo + " " +
                                        string.Format(Application.Current.
                                        TryFindResource("CommonRg_ContinueUsing").ToString(),
                                        Application.Current.Resources["CommonRg_ProductName"]);
                                }
                                break;
                            case DllWrapper.Register.RegisterResult.Blacklist:
                                if (IsHasClickRegister)
                                {
                                    RgState = RegisterState.BlackOrWithOutAccount;
                                    RegisterErrorInfo = Application.Current.TryFindResource("CommonRg_register_code_no_record").ToString();
                                    RegisterErrorInfo = RegisterErrorInfo + " " +
                                                        string.Format(Application.Current.
                                                        TryFindResource("CommonRg_ContinueUsing").ToString(),
                                                        Application.Current.Resources["CommonRg_ProductName"]);
                                }
                                break;
                            // A network failure changes only the state and sets no error text.
                            case DllWrapper.Register.RegisterResult.OutOfNetWork:
                                if (IsHasClickRegister)
                                {
                                    RgState = RegisterState.RegisterOutOffNetWork;
                                }
                                break;
                            case DllWrapper.Register.RegisterResult.RecordPcLimitExceed:
                                if (IsHasClickRegister)
                                {
                                    RgState = RegisterState.BlackOrWithOutAccount;
                                    InfoModel.RegisterEmail = MainViewModel.Instance.InitEmailAddress;
                                    RegisterErrorInfo = Application.Current.TryFindResource("CommonRg_register_exceeded_pc_device").ToString();
                                    RegisterErrorInfo = RegisterErrorInfo + " " +
                                                        string.Format(Application.Current.TryFindResource("CommonRg_ContinueUsing").ToString(),
                                                        Application.Current.Resources["CommonRg_ProductName"]);
                                }
                                break;
                            // These two results change nothing, although the flag below is still
                            // cleared.
                            case DllWrapper.Register.RegisterResult.eventNull:
                            case DllWrapper.Register.RegisterResult.EmailFormatError:
                                break;
                        }
                        // This clear runs only if the switch finishes without an exception. If a
                        // resource lookup throws first, the flag stays true and a later event
                        // still counts as a clicked registration.
                        IsHasClickRegister = false;

                    }
                    catch (Exception ex)
                    {
                        RegisterHelper.WriteLog("RegisterEvent exception:" + ex.Message + " ");
                    }
                }
                ));
        }

        /// <summary>
        /// All four images go through NewBitmapImage, using the paths supplied by
        /// ResourceDictionaryHelper.
        /// </summary>
        internal void InitImages()
        {
            ImgSource = NewBitmapImage(ResourceDictionaryHelper.IconPath);
            ImgErrorSource = NewBitmapImage(ResourceDictionaryHelper.ErrorImagePath);
            ImgSmallErrorSource = NewBitmapImage(ResourceDictionaryHelper.SmallErrorImagePath);
            ImgSuccessSource = NewBitmapImage(ResourceDictionaryHelper.SuccessImagePath);
        }

        /// <summary>
        /// The first attempt resolves iconPath against the application base directory; Path.Combine
        /// returns iconPath unchanged when it is already rooted. If the loaded image reports zero
        /// width, or the attempt throws, iconPath is used on its own as a relative-or-absolute URI.
        /// </summary>
        private ImageSource NewBitmapImage(string iconPath)
        {
            BitmapImage biSource = null;
            try
            {

                biSource = new BitmapImage(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iconPath), UriKind.RelativeOrAbsolute));//从工程文件加载图片源
                if (biSource.PixelWidth == 0)
                {
                    biSource.UriSource = new Uri(iconPath, UriKind.RelativeOrAbsolute);
                }
            }
            catch (Exception)
            {
                if (biSource == null)
                {
                    biSource = new BitmapImage(new Uri(iconPath, UriKind.RelativeOrAbsolute));//从工程文件加载图片源
                }
                else
                {
                    biSource.UriSource = new Uri(iconPath, UriKind.RelativeOrAbsolute);//从工程文件加载图片源
                }

            }
            // The return value can be null only if the fallback constructor in the catch block
            // also throws, in which case that exception propagates instead of reaching this line.
            return biSource;
        }
    }
}
