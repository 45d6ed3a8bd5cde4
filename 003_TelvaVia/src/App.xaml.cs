/*
 * Starts a tray application and keeps it alive. It applies the saved language, quits if another
 * instance is already running, and shows a registration dialog when no auth token is stored. Once
 * registered, it shows the tray icon and starts a background thread that refreshes the Zenvirio
 * configuration and starts its watcher. Images reported by the watcher are moved onto the UI
 * thread and opened in an upload dialog that uses the shared cloud service. The two static
 * services are created in order: `_cloudService` before registration and `_zenvirioService` after
 * the tray icon is set up.
 */
using WelneVia;
using ValneNixZenvirio;
using WelneVia;
using TelvaVia.Properties;
using ObtaRa;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TelvaVia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static CloudService _cloudService;
        static ZenvirioService _zenvirioService;

        [STAThread]
        private static void Main()
        {
            try
            {
                // With explicit shutdown, closing the registration dialog or an upload window does
                // not end the process, so the app keeps running with no window open.
                var app = new App()
                {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown
                };


                // This must run before the first `Localized` call below, so that messages appear
                // in the saved language.
                SettingsHelper.Language = TelvaVia.Properties.Settings.Default.defaultLanguage;

                var running = ProcessHelper.GetRunningInstance();

                // If another instance is found, `Main` returns before `app.Run`, so this process
                // exits after the message.
                if (running != null)
                {
                    MessageBox.Show(SettingsHelper.Localized(@"alreadyRunning"), SettingsHelper.Localized(@"bridge"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                app.DispatcherUnhandledException += App_DispatcherUnhandledException;
                // The handler is attached only after the startup assignment, so that assignment is
                // not saved back to settings.
                SettingsHelper.LanguageChanged += SettingsHelper_LanguageChanged;
                SettingsHelper.NoteMessage = TelvaVia.Properties.Settings.Default.noteMessage;
                // Created before the registration check because `RegisterWindow` needs it.
                _cloudService = InitCloudService();

                var res = false;

                // A blank or whitespace token means not registered. `res` becomes true only if the
                // dialog returns true; a cancelled dialog skips `app.Run` and the process ends.
                if (string.IsNullOrWhiteSpace(SettingsHelper.GetAuthToken()))
                {
                    var w = new WelneVia.RegisterWindow(_cloudService);

                    var x = w.ShowDialog();

                    if (x.HasValue && x.Value)
                    {
                        BrowserHelper.OpenUrlWithDefaultBrowser(@"https://portal.example/partner");
                        res = true;
                    }
                }
                else
                {
                    res = true;
                }

                if (res)
                {
                    // The lambda reads `_zenvirioService` at click time, so it sees the instance
                    // assigned just below. Each double-click opens a new window.
                    TrayHelper.Instance.TrayIconDoubleClick += (sender, e) => new ZenvirioWindow(_zenvirioService).Show();
                    TrayHelper.Instance.ShowTrayIcon();

                    _zenvirioService = InitZenvirioService();

                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            // If `qty` is still -1 after the call, the returned text is shown and
                            // the watcher is not started. Any other value, for example 3, starts
                            // the watcher.
                            int qty = -1;
                            var result = _zenvirioService.UpdateConfiguration(out qty);
                            if (qty == -1)
                            {
                                MessageBox.Show(result ?? string.Empty, @"Info", MessageBoxButton.OK);
                            }
                            else
                            {
                                _zenvirioService.StartWatcher();
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.ToString());
                        }
                    });
                    // As a background thread, it cannot keep the process alive after shutdown.
                    t.IsBackground = true;
                    t.Name = "Register Thread";
                    t.Start();


                    // Blocks until `Shutdown` is called explicitly.
                    app.Run();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Saves the new language so that the next start picks it up.
        /// </summary>
        private static void SettingsHelper_LanguageChanged(object sender, EventArgs e)
        {
            try
            {
                TelvaVia.Properties.Settings.Default.defaultLanguage = SettingsHelper.Language;
                TelvaVia.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Marking the exception handled keeps UI-thread exceptions from ending the process.
        /// Exceptions on the register thread are caught there instead.
        /// </summary>
        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception != null)
            {
                MessageBox.Show(e.Exception.ToString());
            }
            e.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }

        /// <summary>
        /// Builds the service from five settings values.
        /// </summary>
        private static CloudService InitCloudService()
        {
            var host = TelvaVia.Properties.Settings.Default.accountsUrl;
            var api = TelvaVia.Properties.Settings.Default.apiUrl;
            var api_key = TelvaVia.Properties.Settings.Default.api_key;
            var partner_id = TelvaVia.Properties.Settings.Default.partner_id;
            var source = TelvaVia.Properties.Settings.Default.source;

            var cloudService = new CloudService(host, api, api_key, partner_id, source);
            // The tray helper gets the same instance that the dialogs use.
            TrayHelper.Instance.CloudService = cloudService;

            return cloudService;
        }

        private static ZenvirioService InitZenvirioService()
        {
            var result = new ZenvirioService();
            result.ZenvirioImageReceived += ZenvirioService_ZenvirioImageReceived;

            return result;
        }

        /// <summary>
        /// The event may arrive off the UI thread, and windows must be created on the dispatcher
        /// thread. `BeginInvoke` queues the work without waiting for it.
        /// </summary>
        private static void ZenvirioService_ZenvirioImageReceived(object sender, ZenvirioImageArgs e)
        {
            var image = e.Image;

            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<ZenvirioImage>(ProcessZenvirioImage), new object[] { image });
            }
            else
            {
                ProcessZenvirioImage(image);
            }
        }

        private static void ProcessZenvirioImage(ZenvirioImage image)
        {
            try
            {
                // A null image, a blank file name or a missing file is ignored without any
                // message.
                if (image != null && !string.IsNullOrWhiteSpace(image.FileName) && File.Exists(image.FileName))
                {
                    var w = new WelneVia.UploadImageWindow(_cloudService, image);
                    w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    w.Topmost = true;
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Application.Current.MainWindow, ex.ToString(), @"Error", MessageBoxButton.OK);
            }
        }
    }
}
