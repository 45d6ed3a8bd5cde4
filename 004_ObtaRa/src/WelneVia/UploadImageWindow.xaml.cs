/*
 * Fills the window from an IUploadImage. An upload runs the network calls on a background thread
 * while the waiter shows. That thread may poll CheckIfReady and then fetch the PDF link with
 * GetCeph. It passes the message and URLs back to the UI thread, where ShowResult acts on the
 * first URL that is set, in the order activation, PDF, redirect. When no URL is set, it shows the
 * message. After a successful activation, the whole upload runs again.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using ObtaRa;
using ObtaRa.Windows;

namespace WelneVia
{
    /// <summary>
    /// Shows a received image's patient and sends it for analysis: a .zip (the DICOM batch) through
    /// UploadData, anything else through UploadCase; then activates the account, waits for the
    /// analysis or opens what the service answered.
    /// </summary>
    public partial class UploadImageWindow
    {
        /// <summary>
        /// This is the pause before each readiness check.
        /// </summary>
        private const int PollIntervalMs = 3000;

        private readonly CloudService _cloudService;
        private readonly IUploadImage _image;

        public UploadImageWindow(CloudService cloudService, IUploadImage image)
        {
            InitializeComponent();

            _cloudService = cloudService;
            _image = image;

            txtName.Text = image.FullName;
            txtAge.Text = image.Age.ToString();
            // Only 0 shows as Male; every other value shows as Female.
            txtGender.Text = image.Gender == 0 ? "Male" : "Female";
            // A date at or before year 1900 is replaced by today's date. DateTime.MinValue, year
            // 1, is one such date.
            txtDate.Text = (image.CephDate.Year > 1900 ? image.CephDate : DateTime.Now).ToShortDateString();
            txtFile.Text = Path.GetFileName(image.FileName);
            txtNote.Text = SettingsHelper.NoteMessage;
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // As a background thread, it does not keep the process alive at exit. It also leaves
            // the UI thread free to show the waiter.
            var thread = new Thread(Upload)
            {
                IsBackground = true,
                Name = "Upload Thread"
            };
            thread.Start();

            Waiter.ShowWaiter();
        }

        private void Upload()
        {
            // The .zip path never sets pdfUrl or activateUrl, so they stay null there and only
            // redirectUrl decides.
            string message, redirectUrl = null, pdfUrl = null, activateUrl = null;
            try
            {
                var token = SettingsHelper.GetAuthToken();
                HttpWebResponse response;
                bool? isReady;
                string transactionId;

                // The comparison ignores case, so ".ZIP" also goes through UploadData.
                if (string.Equals(Path.GetExtension(_image.FileName), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    message = _cloudService.UploadData(token, _image, out response, out isReady, out redirectUrl, out transactionId);
                }
                else
                {
                    message = _cloudService.UploadCase(token, _image, out response, out isReady, out redirectUrl, out transactionId, out pdfUrl, out activateUrl);
                }

                // Polling happens only when the service named no page to open but gave a
                // transaction id. If the upload already reported isReady true, the loop is skipped
                // and GetCeph runs at once.
                if (activateUrl == null && pdfUrl == null && redirectUrl == null && transactionId != null)
                {
                    // Polls until the analysis exists; an error leaves isReady null, and its
                    // message is shown.
                    while (isReady != true)
                    {
                        // The pause comes before each check, so the first check is 3000 ms after
                        // the upload.
                        Thread.Sleep(PollIntervalMs);
                        message = _cloudService.CheckIfReady(token, transactionId, out isReady);
                        if (isReady == null)
                        {
                            break;
                        }
                    }

                    if (isReady == true)
                    {
                        // The message is replaced by GetCeph's answer. ShowResult opens the
                        // download window when pdfUrl is set.
                        message = _cloudService.GetCeph(token, transactionId, out pdfUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text becomes the message. It is shown only if no URL was set
                // before the throw.
                message = ex.ToString();
            }

            Waiter.HideWaiter();
            // BeginInvoke moves the result to the window's dispatcher thread, because the window
            // and its dialogs belong to that thread.
            Dispatcher.BeginInvoke(new Action(() => ShowResult(message, activateUrl, pdfUrl, redirectUrl)));
        }

        private void ShowResult(string message, string activateUrl, string pdfUrl, string redirectUrl)
        {
            if (activateUrl != null)
            {
                var browser = new BrowserWindow(_cloudService, activateUrl);
                if (browser.ShowDialog() == true)
                {
                    // A confirmed activation repeats the whole upload through the click handler,
                    // with null event args.
                    btnUpload_Click(this, null);
                }
                else
                {
                    new AccountActivationWindow().ShowDialog();
                }
            }
            else if (pdfUrl != null)
            {
                // The upload window closes before the download window for the same image opens.
                Close();
                new DownloadAnalysisWindow(_cloudService, _image, pdfUrl).Show();
            }
            else if (redirectUrl != null)
            {
                BrowserHelper.OpenUrlWithDefaultBrowser(redirectUrl);
                Close();
            }
            else
            {
                MessageBox.Show(this, message, SettingsHelper.Localized("info"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
