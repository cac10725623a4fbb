/*
 * Shows one modal feedback message box on the UI thread and lets other code change the state shown
 * in that box while it is open. ShowDialogMessageBoxWin loads the language resources, then builds
 * the box through the dispatcher, binds it to the shared MainViewModel and keeps it in the static
 * dialogMessageBox field until ShowDialog returns. ChangeState reads that field and forwards a new
 * state to the open box. The static constructor loads the resource dictionaries before any member
 * is used.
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
    /// 意见反馈对话框帮助类
    /// </summary>
    internal class FeedBackDialogHelpers
    {
        private static bool IsAutoCheck = false;

        /// <summary>
        /// owner是为了模式化对话框的时候使用。
        /// </summary>
        private static Window owner=null;

        private static FeedBackDialogHelpers _instance;

        static FeedBackDialogHelpers()
        {
            ResourceDictionaryHelper.Init();
        }

        public string viewBackground { get; set; }

        /// <summary>
        /// 创建帮助类的单一实例
        /// </summary>
        public static FeedBackDialogHelpers Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        // The second null check inside the lock stops two threads that both saw
                        // null from each creating an instance.
                        if (_instance == null)
                        {
                            _instance = new FeedBackDialogHelpers();
                        }
                    }
                }
                return _instance;
            }
        }

        public static DependencyProperty DialogIconConfigProperty;

        internal static void WriteLog(string log)
        {
            LogHelper.WriteLog("FeedBackDialogHelper Log:" + log);
        }

        /// <summary>
        /// 弹出显示MessageBox
        /// </summary>
        /// <param name="culture"></param>
        /// <param name="feedBackState">更改成功还是失败 返回空表示不改变</param>
        /// <param name="owner"></param>
        public static void ShowDialogMessageBoxWin(CultureInfo culture, FeedBackState feedBackState, Window owner = null)
        {
            // Runs on the calling thread before the dispatcher call, so the language resources for
            // culture are set up before the box is built.
            ResourceDictionaryHelper.InitLanguageResource(culture);
            IsAutoCheck = false;
            // Invoke is synchronous, so the caller blocks until the box closes. The window must be
            // created on the dispatcher thread because a WPF window belongs to the thread that
            // creates it.
            Application.Current.Dispatcher.Invoke(
                new Action(
                    delegate
                    {
                        try
                        {
                            dialogMessageBox = new DialogMessageBox(feedBackState);
                            dialogMessageBox.DataContext = MainViewModel.Instance;
                            // MainViewModel.Instance is one shared object, so the language and
                            // images set here also apply to any other view bound to it.
                            MainViewModel.Instance.CurrentLanguage = culture;
                            MainViewModel.Instance.InitImages();
                            // Only Arabic ("ar") switches to right-to-left layout. Every other
                            // culture keeps the default left-to-right layout.
                            if (culture.TwoLetterISOLanguageName == "ar")
                            {
                                dialogMessageBox.FlowDirection = FlowDirection.RightToLeft;
                            }
                            if (owner != null)
                            {
                                dialogMessageBox.Owner = owner;
                            }
                            dialogMessageBox.ShowDialog();
                            // Cleared once ShowDialog returns, so a later ChangeState call finds
                            // no box and does nothing.
                            dialogMessageBox = null;
                        }
                        catch (Exception ex)
                        {

                        }
                    }));
        }

        /// <summary>
        /// 改变状态
        /// </summary>
        /// <param name="feedBackState"></param>
        public static void ChangeState(FeedBackState feedBackState)
        {
            // While no box is open the field is null and the new state is dropped.
            if (dialogMessageBox != null)
            {
                dialogMessageBox.FeedBackMessageBox(feedBackState);
            }
        }

        private static object _lockObj = new object();

        /// <summary>
        /// 只保存一个窗口
        /// </summary>
        public static DialogMessageBox dialogMessageBox=null;
    }
}
