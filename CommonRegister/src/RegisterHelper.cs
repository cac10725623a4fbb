/*
 * Entry point for registration: it queries and updates the native register wrapper and opens
 * MainWin in the state that fits the result. ShowReigster opens the info view when already
 * registered and the registration form otherwise; ShowDeviceLimitDialog opens the form with a
 * device-limit message. AutoCheckRegisterState subscribes a handler, starts a validity check and
 * stores the culture and owner for that handler. The handler updates MainViewModel and may open a
 * non-modal prompt window. For any result other than Success it clears the stored registration,
 * and it always unsubscribes itself at the end. The static fields IsAutoCheck, owner and
 * _autoCheckLanguage are shared: every direct show clears IsAutoCheck, which stops a pending
 * handler from opening its window.
 */
using CommonRegister.Helpers;
using CommonRegister.ViewModels;
using CommonRegister.Views;
using System;
using System.Globalization;
using System.Windows;

namespace CommonRegister
{
    /// <summary>
    /// 注册帮助类
    /// </summary>
    public class RegisterHelper
    {
        /// <summary>
        /// en-us until AutoCheckRegisterState stores the caller's culture. The handler reads this
        /// field because it runs later and receives no culture of its own.
        /// </summary>
        private static CultureInfo _autoCheckLanguage = new CultureInfo("en-us");

        /// <summary>
        /// Set only by AutoCheckRegisterState and read only by the handler. The show methods have
        /// parameters named owner that hide this field.
        /// </summary>
        private static Window owner = null;

        private static object _lockObj = new object();

        /// <summary>
        /// Created lazily under _lockObj by the Instance getter.
        /// </summary>
        private static RegisterHelper _instance;

        static RegisterHelper()
        {
            ResourceDictionaryHelper.Init();
        }

        /// <summary>
        /// 创建帮助类的单一实例
        /// </summary>
        public static RegisterHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new RegisterHelper();
                        }
                    }
                }
                return _instance;
            }
        }

        internal static void WriteLog(string log)
        {
            LogHelper.WriteLog("RegisterHelper Log:" + log);
        }
        /// <summary>
        /// 直接弹出设备激活上限的窗体
        /// </summary>
        /// <param name="deviceids"></param>
        /// <param name="productName"></param>
        /// <param name="culture"></param>
        /// <param name="owner"></param>
        public void ShowDeviceLimitDialog(string[] deviceids, string productName, CultureInfo culture, Window owner)
        {
            // SetInfos runs first, so the message below uses the new language and product name.
            SetInfos(culture, productName);
            // The message is the device-limit text, a space, then CommonRg_ContinueUsing formatted
            // with the product name.
            MainViewModel.Instance.RegisterErrorInfo = Application.Current.TryFindResource("CommonRg_register_exceeded_pc_device").ToString()
                + " " + string.Format(Application.Current.TryFindResource("CommonRg_ContinueUsing").ToString(), Application.Current.Resources["CommonRg_ProductName"]);
            // The form opens in the BlackOrWithOutAccount state. It goes through ShowRegisterWin,
            // which also clears IsAutoCheck.
            ShowRegisterWin(culture, productName, owner, RegisterState.BlackOrWithOutAccount);
        }

        /// <summary>
        /// 是否超过设备数量-此处设备是指本机上的设备，设备最大超过之后，不能注册成功
        /// </summary>
        /// <param name="deviceids"></param>
        /// <returns></returns>
        public bool IsExceedDeviceLimit(string[] deviceids)
        {
            DllWrapper.Register.RegisterWrapper register = DllWrapper.Weblog.Register.Instance();
            int newDeviceCount = 0;
            var licenceInfo = register.GetLicenceInfo();
            int limitCount = licenceInfo.DeviceLimit;

            // A limit of 0 means unlimited devices, so the device list is not checked.
            if (limitCount == 0)
            {
                //无限设备量
                return false;
            }
            int usedCount = register.GetUsedDeviceCount();
            RegisterHelper.WriteLog(string.Format("Get LicenceInfo, DeviceLimit={0},UsedCount={1}", limitCount, usedCount));

            // Only IDs the wrapper does not already know add to the count. An unknown ID listed
            // twice is counted twice, because nothing is added to the wrapper here.
            foreach (var itemID in deviceids)
            {
                if (!register.ExistDeviceID(itemID))
                {
                    newDeviceCount++;
                    WriteLog(string.Format("Device {0} is not used before. New Device count={1}", itemID, newDeviceCount));

                    // Example: limit 3, used 2, two new IDs. The first gives 2 + 1 = 3, which is
                    // within the limit; the second gives 2 + 2 = 4 > 3, so the method returns
                    // true. Later IDs are not checked or logged.
                    if ((usedCount + newDeviceCount) > limitCount)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 查询是否已经注册
        /// </summary>
        /// <returns></returns>
        public static bool IsRegsitered()
        {
            DllWrapper.Register.RegisterWrapper register = DllWrapper.Weblog.Register.Instance();
            return register.IsRegsitered();
        }

        /// <summary>
        /// Reads both values straight from the wrapper. The view model is not touched.
        /// </summary>
        public static void GetRegisterInfo(out string email,out string code)
        {
            DllWrapper.Register.RegisterWrapper register = DllWrapper.Weblog.Register.Instance();
            email = register.GetRegEmail();
            code = register.GetRegCode();
        }

        /// <summary>
        /// 设备激活添加
        /// </summary>
        /// <param name="deviceid"></param>
        public static void AddRegisterDevice(string deviceid)
        {
            DllWrapper.Register.RegisterWrapper register = DllWrapper.Weblog.Register.Instance();
            // The existence check means repeated calls with an ID the wrapper already knows add
            // nothing.
            if (!register.ExistDeviceID(deviceid))
            {
                register.AddDeviceID(deviceid);
            }

        }

        /// <summary>
        /// 设置资源文件显示内容
        /// </summary>
        /// <param name="culture"></param>
        public void SetInfos(CultureInfo culture,string productName)
        {
            ResourceDictionaryHelper.InitLanguageResource(culture);
            // A blank or whitespace productName keeps whatever product name an earlier call set.
            if (!string.IsNullOrWhiteSpace(productName))
            {
                Application.Current.Resources["CommonRg_ProductName"] = productName;
            }
            MainViewModel.Instance.CurrentLanguage = culture;
        }


        /// <summary>
        /// 弹出注册对话窗口
        /// </summary>
        /// <param name="culture"></param>
        ///<param name="owner">主窗体</param> 
        public void ShowReigster(CultureInfo culture, string productName, Window owner)
        {
            // Asks the native wrapper directly each time, so the view that opens reflects the
            // current stored registration.
            if (DllWrapper.Weblog.Register.Instance().IsRegsitered())
            {
                ShowRegisterInfoWin(culture, productName, owner);
            }
            else 
            {
                ShowRegisterWin(culture, productName, owner,RegisterState.CanRegister);
            }
        }

        /// <summary>
        /// 弹出注册窗口
        /// </summary>
        /// <param name="culture"></param>
        /// <param name="owner"></param>
        private void ShowRegisterWin(CultureInfo culture,string productName, Window owner,RegisterState state = RegisterState.CanRegister)
        {
            SetInfos(culture, productName);
            // A direct show clears IsAutoCheck, so a check result that arrives later does not open
            // a second window.
            IsAutoCheck = false;
            // Invoke with ShowDialog blocks the caller until the window closes. Exceptions while
            // building or showing the window are swallowed.
            Application.Current.Dispatcher.Invoke(
                new Action(
                    delegate
                    {
                        try
                        {
                            var win = new MainWin() {DataContext = MainViewModel.Instance };
                            MainViewModel.Instance.RgState = state;
                            MainViewModel.Instance.InitImages();
                            if (culture.TwoLetterISOLanguageName == "ar")
                            {
                                win.FlowDirection = FlowDirection.RightToLeft;
                            }
                            if (owner != null)
                            {
                                win.Owner = owner;
                            }

                            win.ShowDialog();
                        }
                        catch (Exception ex)
                        {

                        }
                    }));
        }


        /// <summary>
        /// True from AutoCheckRegisterState until the next direct show. The handler opens its
        /// prompt window only while this is true.
        /// </summary>
        private static bool IsAutoCheck = false;

        /// <summary>
        /// 自动检查注册状态
        /// </summary>
        /// <param name="culture"></param>
        public void AutoCheckRegisterState(CultureInfo culture,string productName, Window winOwner)
        {
            SetInfos(culture, productName);
            // Removing before adding keeps a single subscription when this method is called
            // repeatedly. Removal matches the same static method even with a new delegate
            // instance.
            DllWrapper.Weblog.Register.Instance().CheckRegisterValidEvent -= new DllWrapper.Register.CheckRegisterValidEventHandler(RegisterHelper_CheckRegisterValidEvent);
            DllWrapper.Weblog.Register.Instance().CheckRegisterValidEvent += new DllWrapper.Register.CheckRegisterValidEventHandler(RegisterHelper_CheckRegisterValidEvent);
            DllWrapper.Weblog.Register.Instance().CheckRegisterInfoValid(false);
            // The handler reads this flag, the culture and the owner when the check result
            // arrives.
            IsAutoCheck = true;
            _autoCheckLanguage = culture;
            owner = winOwner;
        }

        /// <summary>
        /// 显示注册信息窗口
        /// </summary>
        /// <param name="culture"></param>
        ///<param name="owner">主窗体</param> 
        private void ShowRegisterInfoWin(CultureInfo culture, string productName, Window owner)
        {
            try
            {
                SetInfos(culture, productName);
                IsAutoCheck = false;
                Application.Current.Dispatcher.Invoke(
                    new Action(
                        delegate
                        {
                            try
                            {
                                MainWin win = new MainWin() { DataContext = MainViewModel.Instance };
                                // Opens in the RegisterSuccess state. The welcome text is
                                // CommonRg_WelcomeUse formatted with the product name, and the
                                // stored email and code are loaded into the view model.
                                MainViewModel.Instance.RgState = RegisterState.RegisterSuccess;
                                MainViewModel.Instance.InitImages();
                                MainViewModel.Instance.WelcomeString = string.Format(Application.Current.TryFindResource("CommonRg_WelcomeUse").ToString(), Application.Current.TryFindResource("CommonRg_ProductName").ToString());
                                MainViewModel.Instance.GetRegisterInfo();
                                if (culture.TwoLetterISOLanguageName == "ar")
                                {
                                    win.FlowDirection = FlowDirection.RightToLeft;
                                }
                                if (owner != null)
                                {
                                    win.Owner = owner;
                                }
                                win.ShowDialog();
                            }
                            catch (Exception ex)
                            {

                            }
                        }));
            }
            catch
            {

            }
        }


        /// <summary>
        /// Handles the result of the check started by AutoCheckRegisterState. It loads the register
        /// info, runs the UI work through a synchronous Invoke, then clears the stored registration
        /// on failure and unsubscribes itself.
        /// </summary>
        private static void RegisterHelper_CheckRegisterValidEvent(object sender, DllWrapper.Register.RegisterResult state)
        {
            try
            {
                MainViewModel.Instance.GetRegisterInfo();
                Application.Current.Dispatcher.Invoke(
                    new Action(
                        delegate
                        {
                            try
                            {
                                string tempContent = string.Empty;

                                // Most failure results set AutoRgState to ShowPrompt and pick a
                                // message. All of these except CodeUnValid and CodeInValid also
                                // set RgState to BlackOrWithOutAccount. Success and Interneterror
                                // return from the delegate only, so the code after Invoke still
                                // runs.
                                switch (state)
                                {
                                    case DllWrapper.Register.RegisterResult.Success://验证通过
                                        return;
                                    case DllWrapper.Register.RegisterResult.CodeUnValid://验证不通过
                                    case DllWrapper.Register.RegisterResult.CodeInValid://激活码无效
                                        MainViewModel.Instance.AutoRgState = AutoCheckRgState.ShowPrompt;
                                        tempContent = Application.Current.TryFindResource("CommonRg_InvaliedCode").ToString();
                                        break;
                                    case DllWrapper.Register.RegisterResult.CodeDateInValid://激活码过期
                                        MainViewModel.Instance.AutoRgState = AutoCheckRgState.ShowPrompt;
                                        MainViewModel.Instance.RgState = RegisterState.BlackOrWithOutAccount;
                                        tempContent = Application.Current.TryFindResource("CommonRg_register_code_expired").ToString();
                                        break;
                                    case DllWrapper.Register.RegisterResult.DeviceCountInValid://超过可以激活次数
                                        MainViewModel.Instance.AutoRgState = AutoCheckRgState.ShowPrompt;
                                        MainViewModel.Instance.RgState = RegisterState.BlackOrWithOutAccount;
                                        tempContent = Application.Current.TryFindResource("CommonRg_register_exceeded_pc_count").ToString();
                                        break;
                                    case DllWrapper.Register.RegisterResult.Uncertificated://邮箱未验证
                                        MainViewModel.Instance.AutoRgState = AutoCheckRgState.ShowPrompt;
                                        MainViewModel.Instance.RgState = RegisterState.BlackOrWithOutAccount;
                                        tempContent = Application.Current.TryFindResource("CommonRg_InvaliedCode").ToString();
                                        break;
                                    case DllWrapper.Register.RegisterResult.NoExistCodeOrCodeNotActive://没有此激活码
                                        MainViewModel.Instance.AutoRgState = AutoCheckRgState.ShowPrompt;
                                        MainViewModel.Instance.RgState = RegisterState.BlackOrWithOutAccount;
                                        tempContent = Application.Current.TryFindResource("CommonRg_register_code_no_record").ToString();
                                        break;
                                    // Interneterror only sets the offline state and opens no
                                    // prompt. It is still not Success, so the stored registration
                                    // is removed below.
                                    case DllWrapper.Register.RegisterResult.Interneterror://无法连接外网
                                        MainViewModel.Instance.RgState = RegisterState.RegisterOutOffNetWork;
                                        return;
                                    case DllWrapper.Register.RegisterResult.DeviceExist://超过可以激活的设备数
                                        MainViewModel.Instance.AutoRgState = AutoCheckRgState.ShowPrompt;
                                        MainViewModel.Instance.RgState = RegisterState.BlackOrWithOutAccount;
                                        tempContent = Application.Current.TryFindResource("CommonRg_register_exceeded_pc_device").ToString();
                                        break;
                                    // NoValid sets neither state and leaves the message empty. A
                                    // window then opens only if AutoRgState already holds
                                    // ShowPrompt from an earlier result.
                                    case DllWrapper.Register.RegisterResult.NoValid://没有激活
                                        break;
                                }
                                // Example: for CodeDateInValid the message is the expired text, a
                                // space, then ContinueUsing formatted with the product name. For
                                // NoValid it starts with that space.
                                tempContent = tempContent + " " + string.Format(Application.Current.TryFindResource("CommonRg_ContinueUsing").ToString(), Application.Current.Resources["CommonRg_ProductName"]);
                                
                                //登陆的时候自动验证更新信息
                                if ((MainViewModel.Instance.AutoRgState == AutoCheckRgState.ShowPrompt) && IsAutoCheck)
                                {
                                    MainViewModel.Instance.RegisterErrorInfo = tempContent;
                                    MainWin win = new MainWin() { DataContext = MainViewModel.Instance };
                                    MainViewModel.Instance.InitImages();
                                    MainViewModel.Instance.CurrentLanguage = _autoCheckLanguage;
                                    if (_autoCheckLanguage.TwoLetterISOLanguageName == "ar")
                                    {
                                        win.FlowDirection = FlowDirection.RightToLeft;
                                    }
                                    if (owner != null)
                                    {
                                        win.Owner = owner;
                                        // Show is non-modal, so the owner stops taking input here.
                                        // MainWin.OnClosed turns hit testing back on.
                                        owner.IsHitTestVisible = false;
                                    }
                                    // Show rather than ShowDialog lets Invoke return without
                                    // waiting for the window, so the cleanup below runs at once.
                                    win.Show();
                                }

                            }
                            catch (Exception ex)
                            {
                                WriteLog("RegisterHelper_CheckRegisterValidEvent exception:" + ex.Message + " ");
                            }
                        }));

                // Any result other than Success clears the stored registration and notifies
                // CommonUrlAction with the result.
                if (state != DllWrapper.Register.RegisterResult.Success)
                {
                    DllWrapper.Weblog.Register.Instance().RemoveRegisterInfo();
                    CommonUrlAction.Instance.UnRegisterSuccess();
                    CommonUrlAction.Instance.OnRegisterStateChanged(state, null);
                }
                // The handler removes itself, so each AutoCheckRegisterState call handles one
                // result.
                DllWrapper.Weblog.Register.Instance().CheckRegisterValidEvent -= new DllWrapper.Register.CheckRegisterValidEventHandler(RegisterHelper_CheckRegisterValidEvent);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Passes straight through to the native wrapper, with no UI work and no state change here.
        /// </summary>
        public static DllWrapper.Register.WebPage CheckWebPageUrlOnStart()
        {
            return DllWrapper.Weblog.Register.Instance().CheckWebPageUrlOnStart();
        }
    }
}
