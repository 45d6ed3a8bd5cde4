/*
 * Hosts a WinForms web browser in a topmost WPF window, opens the given activation URL, and
 * watches each completed page for a success marker in its query string. When the marker appears,
 * the window closes with DialogResult true. The Cancel button closes it with false.
 */
using WelneVia;
using System;
using System.Collections.Specialized;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Web;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace ObtaRa.Windows
{
    /// <summary>
    /// Interaction logic for BrowserWindow.xaml
    /// </summary>
    public partial class BrowserWindow : Window
    {
        /// <summary>
        /// Docked to fill the host, and with script errors suppressed, so page script failures do
        /// not raise browser dialogs.
        /// </summary>
        private WinForms.WebBrowser webBrowser = new WinForms.WebBrowser() { ScriptErrorsSuppressed = true, Dock = WinForms.DockStyle.Fill };

        const string SUCCESS_KEY = "apiclientpayment";
        const string SUCCESS_VALUE = "success";

        public BrowserWindow(CloudService cloudService, string url)
        {
            InitializeComponent();

            Title = $"BrilaVo - {cloudService?.Source} Activation";
            Topmost = true;

            // The browser must be placed in the host before Navigate, so it renders inside this
            // window.
            winHost.Child = webBrowser;
            webBrowser.Navigating += WebBrowser_Navigating;
            webBrowser.Navigated += WebBrowser_Navigated;
            webBrowser.DocumentCompleted += WebBrowser_DocumentCompleted;
            webBrowser.Navigate(url);
        }

        private void WebBrowser_DocumentCompleted(object sender, WinForms.WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                NameValueCollection queryParams = HttpUtility.ParseQueryString(e.Url.Query);
                // Success needs the exact, case-sensitive pair, e.g. a URL ending in
                // "?apiclientpayment=success". Any other value leaves the window open.
                if (queryParams.AllKeys.Contains(SUCCESS_KEY) && queryParams[SUCCESS_KEY].Equals(SUCCESS_VALUE))
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private void WebBrowser_Navigated(object sender, WinForms.WebBrowserNavigatedEventArgs e)
        {
        }

        private void WebBrowser_Navigating(object sender, WinForms.WebBrowserNavigatingEventArgs e)
        {
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
