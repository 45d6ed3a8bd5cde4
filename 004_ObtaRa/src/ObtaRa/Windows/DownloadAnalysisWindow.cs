/*
 * Lets the user save or view an analysis PDF that is downloaded on demand from a cloud service.
 * Both buttons share one path. If _analysisData is still null, DownloadAnalysis fetches it on a
 * background thread and then queues the save or view action on the UI dispatcher. Otherwise the
 * action is queued at once. The downloaded bytes are cached in _analysisData, so later clicks skip
 * the download. The file written for viewing is remembered in _viewPath, so it is written only
 * once. A waiter is shown while the download runs and hidden when the thread finishes.
 */
using WelneVia;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace ObtaRa.Windows
{
    /// <summary>
    /// Interaction logic for DownloadAnalysisWindow.xaml
    /// </summary>
    public partial class DownloadAnalysisWindow : Window
    {
        private CloudService _cloudService;
        private string _analysisUrl;
        private string _saveDir;
        private IUploadImage _uploadImage;
        /// <summary>
        /// Set only when an upload image is given. The save dialog uses it only in that case.
        /// </summary>
        private string _defaultName;
        private byte[] _analysisData;
        private string _viewPath;

        public DownloadAnalysisWindow(CloudService cloudService, IUploadImage image, string analysisUrl)
        {
            InitializeComponent();
            _cloudService = cloudService;
            _uploadImage = image;
            _analysisUrl = analysisUrl;

            if (_uploadImage != null)
            {
                Title = _defaultName = $"{_uploadImage?.FirstName} {_uploadImage?.LastName} Analysis";
            }

            _saveDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments, Environment.SpecialFolderOption.None);
            // Yields the common documents folder plus BrilaVo\Analysis. Files opened for viewing
            // are written here.
            _saveDir = Path.Combine(_saveDir, "BrilaVo", "Analysis");

            if (!Directory.Exists(_saveDir))
                Directory.CreateDirectory(_saveDir);
        }

        private void Hyperlink_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                WelneVia.TrayHelper.Instance.OpenAccountSettingsInBrowser();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Action saveAnalysis = () =>
            {
                // Re-checked because the action does nothing when no data has been cached.
                if (_analysisData != null)
                {
                    try
                    {
                        var save = new Microsoft.Win32.SaveFileDialog()
                        {
                            Filter = "PDF Files | *.pdf",
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                        };

                        if (_uploadImage != null)
                        {
                            // Suggests "<first> <last> Analysis.pdf" in the user's personal
                            // documents folder.
                            save.FileName = Path.Combine(save.InitialDirectory, _defaultName + ".pdf");
                        }

                        if (save.ShowDialog() == true)
                        {
                            // Writes the whole PDF, replacing any existing file at the chosen
                            // path.
                            File.WriteAllBytes(save.FileName, _analysisData);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            };

            // The first click downloads the data. Later clicks reuse the cached bytes.
            if (_analysisData == null)
            {
                DownloadAnalysis(saveAnalysis);
            }
            else
            {
                this.Dispatcher.BeginInvoke(saveAnalysis);
            }
        }

        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            Action viewAnalysis = () =>
            {
                if (_analysisData != null)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(_viewPath))
                        {
                            // The Guid makes each name unique. With no upload image the name
                            // becomes "_<guid>.pdf".
                            _viewPath = Path.Combine(_saveDir, $"{_uploadImage?.FirstName}_{_uploadImage?.LastName}_{Guid.NewGuid()}.pdf");
                            File.WriteAllBytes(_viewPath, _analysisData);
                        }

                        // Opens the PDF with the application associated with .pdf files.
                        Process.Start(_viewPath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            };

            if (_analysisData == null)
            {
                DownloadAnalysis(viewAnalysis);
            }
            else
            {
                this.Dispatcher.BeginInvoke(viewAnalysis);
            }
        }

        private void DownloadAnalysis(Action action)
        {
            // With no service or URL, nothing happens and no waiter is shown.
            if (_cloudService != null && !string.IsNullOrWhiteSpace(_analysisUrl))
            {
                string message = string.Empty;

                Thread thread = new Thread(() =>
                {
                    // Runs on the worker thread and fills the shared cache that both button
                    // handlers check.
                    _analysisData = _cloudService.DownloadAnalysis(_analysisUrl, out message);

                    if (_analysisData != null)
                    {
                        if (action != null)
                        {
                            // Marshals the save or view action back onto the UI thread, because it
                            // shows dialogs.
                            this.Dispatcher.BeginInvoke(action);
                        }
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // On failure the service's out message is shown instead, and the
                            // action is not run.
                            MessageBox.Show(this, message, SettingsHelper.Localized("info"), MessageBoxButton.OK, MessageBoxImage.Information);
                        }));
                    }

                    // Reached on both the success and the failure path, so the waiter is dismissed
                    // either way.
                    WelneVia.Waiter.HideWaiter();
                })
                {
                    // A background thread does not keep the process alive if the app exits
                    // mid-download.
                    IsBackground = true,
                    Name = "Download Thread"
                };

                thread.Start();

                WelneVia.Waiter.ShowWaiter();
            }
        }
    }
}
