/*
 * Starts a WPF application whose one window opens the library's registration and feedback windows
 * from two buttons. The shared CommonUrlAction singleton is given its page addresses and
 * log-folder callback before the window exists. The window's Loaded handler then starts the
 * automatic registration check.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommonRegister;
using CommonRegister.Helpers;

namespace CommonRegisterExample
{
    /// <summary>
    /// A host window with the library's activation and feedback windows behind two buttons.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // Creating the Application sets Application.Current, which ResourceDictionaryHelper
            // reads for its dispatcher and merged resources.
            var app = new Application();
            var culture = new CultureInfo("en-US");
            const string productName = "Example";

            // CommonUrlAction opens a page only when its address is non-empty, so any address left
            // unset makes that action do nothing.
            CommonUrlAction.Instance.SupportUrl = "https://www.example.com/support";
            CommonUrlAction.Instance.BuyUrl = "https://www.example.com/buy";
            CommonUrlAction.Instance.RegisterQueryUrl = "https://www.example.com/account";
            CommonUrlAction.Instance.OrderProblemUrl = "https://www.example.com/order-problem";
            CommonUrlAction.Instance.RegisterSuccessUrl = "https://www.example.com/thanks";
            CommonUrlAction.CompressLog = () => LogHelper.LogFolder;

            var register = new Button { Content = "Register", Margin = new Thickness(16, 16, 16, 8) };
            var feedBack = new Button { Content = "Feedback", Margin = new Thickness(16, 0, 16, 16) };
            var window = new Window
            {
                Title = productName,
                Width = 300,
                SizeToContent = SizeToContent.Height,
                Content = new StackPanel { Children = { register, feedBack } },
            };
            register.Click += (s, e) => RegisterHelper.Instance.ShowReigster(culture, productName, window);
            feedBack.Click += (s, e) => FeedBackHelper.Instance.ShowFeedBackWin(culture, 1, productName, window);
            // The check waits for Loaded, so it starts only once app.Run is showing the window.
            window.Loaded += (s, e) => RegisterHelper.Instance.AutoCheckRegisterState(culture, productName, window);
            app.Run(window);
        }
    }
}
