/*
 * Code-behind for the registration window that is bound to the shared MainViewModel. On load it
 * picks the registered or unregistered display from the native register state and a click flag on
 * the view model. After a click it also restores the email and code fields. On unload it detaches
 * the view model's register-valid handler. The close button either takes the form back from the
 * offline state to the registration form or closes the window. Size changes move the window so it
 * grows around its centre. Closing turns hit testing back on for the owner; RegisterHelper's
 * automatic check turns it off while the window is open.
 */
using CommonRegister.Helpers;
using CommonRegister.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CommonRegister
{
    /// <summary>
    /// MainWin.xaml 的交互逻辑
    /// </summary>
    public partial class MainWin : Window
    {
        /// <summary>
        /// 注册窗体
        /// </summary>
        public MainWin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 窗口区域鼠标左键拖动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TitleBarGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is pressed. This
            // handler also fires for other buttons, so the exception is swallowed.
            try
            {
                this.DragMove();
            }
            catch
            { }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // RegisterHelper's automatic check shows this window non-modally and sets
            // IsHitTestVisible to false on the owner. This restores it whichever way the window
            // was opened.
            if (Owner != null)
            {
                Owner.IsHitTestVisible = true;
            }
        }

        private void Win_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as MainViewModel;
            // When registered, the window still opens in the unregistered state if
            // IsHasClickRegister is set. When not registered it always opens in the unregistered
            // state.
            if (DllWrapper.Weblog.Register.Instance().IsRegsitered())
            {
                if (viewModel.IsHasClickRegister)
                {
                    viewModel.SetUnRegisterState();
                }
                else
                {
                    viewModel.SetRegisterState();
                }
            }
            else
            {
                viewModel.SetUnRegisterState();
            }
            viewModel.RgErrorVisible = Visibility.Collapsed;

            // The flag is reset after the fields are restored, so it affects only one load. The
            // next load follows the registered status alone.
            if (viewModel.IsHasClickRegister)
            {
                //刷新邮箱和激活码的内容
                viewModel.EmailAddress = viewModel.InitEmailAddress;
                viewModel.RegisterCode = viewModel.InitRegisterCode;
                viewModel.IsHasClickRegister = false;
            }
        }

        private void Win_Unloaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as MainViewModel;
            // Removing a newly built delegate works because delegate removal matches on target and
            // method, not on the delegate instance.
            DllWrapper.Weblog.Register.Instance().CheckRegisterValidEvent -= new DllWrapper.Register.CheckRegisterValidEventHandler(viewModel.RegisterEvent);
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as MainViewModel;
            // From the offline state the button returns to the registration form instead of
            // closing the window.
            if (viewModel.RgState == RegisterState.RegisterOutOffNetWork)
            {
                viewModel.RgState = RegisterState.CanRegister;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // The startup location applies only when a window is first shown, so the open
                // window is centred on its owner here; Win_SizeChanged keeps that centre when the
                // form's size differs.
                if (Owner != null)
                {
                    // Example: owner at Left 100 with width 800 and this window 400 wide gives
                    // Left = 100 + (800 - 400) / 2 = 300.
                    Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
                    Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
                }
            }
            else
            {
                Close();
            }
        }


        private void Win_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Moves the window back by half of each size change, so it grows around its centre.
            // Example: width 400 to 500 moves Left 50 to the left.
            Left -= (e.NewSize.Width - e.PreviousSize.Width) / 2;
            Top -= (e.NewSize.Height - e.PreviousSize.Height) / 2;
            // Only Top is clamped, so a height increase never pushes the top edge above zero. Left
            // can still go negative.
            if (Top < 0)
            {
                Top = 0;
            }
        }
    }
}
