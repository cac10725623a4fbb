using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CommonRegister.Web
{
    /// <summary>
    /// A WebBrowser that tells whether a navigation failed (NavigateError) or its page loaded
    /// (NavigateSuccess), from the browser's DWebBrowserEvents2 events.
    /// </summary>
    public class ExtendedWebBrowser : WebBrowser
    {
        private AxHost.ConnectionPointCookie _cookie;
        private bool _navigateFailed;

        public event EventHandler<WebBrowserNavigateErrorEventArgs> NavigateError;
        public event EventHandler<DocumentCompleteEventArgs> NavigateSuccess;

        /// <summary>
        /// Forgets the last error before a new navigation. After an error the browser still
        /// completes its own error page, which is then not reported as a success.
        /// </summary>
        public void Reset()
        {
            _navigateFailed = false;
        }

        protected override void CreateSink()
        {
            base.CreateSink();
            _cookie = new AxHost.ConnectionPointCookie(ActiveXInstance, new BrowserEvents(this), typeof(DWebBrowserEvents2));
        }

        protected override void DetachSink()
        {
            if (_cookie != null)
            {
                _cookie.Disconnect();
                _cookie = null;
            }
            base.DetachSink();
        }

        private void OnNavigateError(string url, int statusCode)
        {
            _navigateFailed = true;
            NavigateError?.Invoke(this, new WebBrowserNavigateErrorEventArgs(url, statusCode));
        }

        private void OnDocumentComplete(object frame, string url)
        {
            // Frames complete too; only the top-level document ends the navigation.
            if (frame == ActiveXInstance && !_navigateFailed)
            {
                NavigateSuccess?.Invoke(this, new DocumentCompleteEventArgs(url));
            }
        }

        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.None)]
        public class BrowserEvents : StandardOleMarshalObject, DWebBrowserEvents2
        {
            private readonly ExtendedWebBrowser _browser;

            public BrowserEvents(ExtendedWebBrowser browser)
            {
                _browser = browser;
            }

            public void NavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
            {
                _browser.OnNavigateError(url as string, statusCode is int code ? code : 0);
            }

            public void DocumentComplete(object pDisp, ref object url)
            {
                _browser.OnDocumentComplete(pDisp, url as string);
            }
        }
    }

    /// <summary>
    /// The browser's event interface, with the two events used here.
    /// </summary>
    [ComImport, ComVisible(true)]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public interface DWebBrowserEvents2
    {
        [DispId(271)]
        void NavigateError([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object url, [In] ref object frame, [In] ref object statusCode, [In, Out] ref bool cancel);

        [DispId(259)]
        void DocumentComplete([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object url);
    }

    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {
        public WebBrowserNavigateErrorEventArgs(string url, int statusCode)
        {
            Url = url;
            StatusCode = statusCode;
        }

        public string Url { get; }
        public int StatusCode { get; }
    }

    public class DocumentCompleteEventArgs : EventArgs
    {
        public DocumentCompleteEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
