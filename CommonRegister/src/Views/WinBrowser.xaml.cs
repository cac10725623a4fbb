/*
 * Shows a web page in a window with its own title bar. OpenUrl hides the browser, shows a
 * navigating image and navigates the browser control. The success handler reveals the page, and
 * the error handler swaps in an error image instead. Refresh reloads the last URL, and two links
 * call CommonUrlAction to buy or open support. An optional object given to the constructor is
 * exposed to page script, and InvokeScript calls a function in the loaded page.
 */
using CommonRegister.Helpers;
using CommonRegister.Web;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace CommonRegister.Views
{
    /// <summary>
    /// WinBrowser.xaml 的交互逻辑
    /// </summary>
    public partial class WinBrowser : Window
    {
        private string _url;

        public WinBrowser(Object objForScript = null)
        {
            InitializeComponent();
            // The title text is copied once from the window's Title here.
            tb_WindowTitle.Text = this.Title;
            browser.ObjectForScripting = objForScript;
            browser.NavigateError += Browser_NavigateError;
            browser.NavigateSuccess += Browser_NavigateSuccess;

        }

        public void OpenUrl(string url)
        {
            // Kept so the refresh button can reload the same address.
            _url = url;
            browserHost.Visibility = Visibility.Collapsed;

            gridNavigating.Visibility = Visibility.Visible;
            gridNavigateError.Visibility = Visibility.Collapsed;
            img.Source = new BitmapImage(new Uri("pack://application:,,,/CommonRegister;component/Resources/Images/navigating.png"));
            browser.Reset();
            // RelativeOrAbsolute lets a relative string through without throwing here.
            browser.Url = new Uri(url, UriKind.RelativeOrAbsolute);
        }

        public void InvokeScript(string scriptName, params object[] param)
        {
            browser.Document.InvokeScript(scriptName, param);
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TitleBarGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try { this.DragMove(); }
            catch { }
        }

        private void Browser_NavigateSuccess(object sender, DocumentCompleteEventArgs e)
        {
            // Changed through the window's dispatcher. The navigating or error grid stays as
            // OpenUrl left it, with the page shown over it.
            Dispatcher.Invoke(new Action(() => { browserHost.Visibility = Visibility.Visible; }));
        }

        private void Browser_NavigateError(object sender, WebBrowserNavigateErrorEventArgs e)
        {
            browserHost.Visibility = Visibility.Collapsed;

            gridNavigating.Visibility = Visibility.Collapsed;
            gridNavigateError.Visibility = Visibility.Visible;
            img.Source = new BitmapImage(new Uri("pack://application:,,,/CommonRegister;component/Resources/Images/navigateError.png"));
        }



        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the whole OpenUrl sequence again, so the navigating image replaces the
            // error view.
            OpenUrl(_url);
        }

        private void TextBlock_Buy_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CommonUrlAction.Instance.BuyProduct();
        }

        private void TextBlock_Support_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CommonUrlAction.Instance.Support();
        }
    }
}
