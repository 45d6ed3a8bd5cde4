/*
 * Shows an activation notice: the constructor loads an RTF resource string into the rich text box.
 * Clicking a hyperlink opens its target in the default browser, and any failure in either step
 * appears in an error message box.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using WelneVia;
using ObtaRa;

namespace WelneVia
{
    public partial class AccountActivationWindow
    {
        public AccountActivationWindow()
        {
            InitializeComponent();

            try
            {
                using (var stream = Extensions.GenerateStreamFromString(ObtaRa.Properties.Resources.AccountActivation))
                {
                    // Rewinds the stream so that the load reads the RTF from its first byte.
                    stream.Position = 0;
                    // Selecting everything and then loading into the selection replaces the whole
                    // existing document with the resource content.
                    rtbInfo.SelectAll();
                    rtbInfo.Selection.Load(stream, DataFormats.Rtf);
                    // Collapses the selection to its start so the loaded text is not left
                    // highlighted.
                    rtbInfo.Selection.Select(rtbInfo.Selection.Start, rtbInfo.Selection.Start);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Hyperlink_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            try
            {
                BrowserHelper.OpenUrlWithDefaultBrowser(((Hyperlink)sender).NavigateUri.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
