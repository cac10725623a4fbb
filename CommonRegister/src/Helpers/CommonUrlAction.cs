using System;
using CommonRegister.Models;
using CommonRegister.Views;

namespace CommonRegister.Helpers
{
    /// <summary>
    /// The host's side of the library: the addresses of the pages the windows open, the log
    /// folder for feedback, and the registration news handed back to the host.
    /// </summary>
    public class CommonUrlAction
    {
        private static CommonUrlAction _instance;
        private static readonly object _lockObj = new object();

        public static CommonUrlAction Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new CommonUrlAction();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns the folder whose .log files go with feedback; set by the host.
        /// </summary>
        public static Func<string> CompressLog { get; set; }

        public string SupportUrl { get; set; }
        public string BuyUrl { get; set; }
        public string RegisterQueryUrl { get; set; }
        public string OrderProblemUrl { get; set; }
        public string RegisterSuccessUrl { get; set; }

        /// <summary>
        /// Raised when the stored registration has been removed.
        /// </summary>
        public event Action UnRegistered;

        /// <summary>
        /// Raised with each licence check's result and the registration info read after it.
        /// </summary>
        public event Action<DllWrapper.Register.RegisterResult, RegisterInfoModel> RegisterStateChanged;

        public void Support()
        {
            OpenPage(SupportUrl);
        }

        public void BuyProduct()
        {
            OpenPage(BuyUrl);
        }

        public void RegisterQuery()
        {
            OpenPage(RegisterQueryUrl);
        }

        public void OrderProblem()
        {
            OpenPage(OrderProblemUrl);
        }

        public void RegisterSuccessNaviWebUrl()
        {
            OpenPage(RegisterSuccessUrl);
        }

        public void UnRegisterSuccess()
        {
            UnRegistered?.Invoke();
        }

        public void OnRegisterStateChanged(DllWrapper.Register.RegisterResult result, RegisterInfoModel info)
        {
            RegisterStateChanged?.Invoke(result, info);
        }

        private static void OpenPage(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            var browser = new WinBrowser();
            browser.Show();
            browser.OpenUrl(url);
        }
    }
}
