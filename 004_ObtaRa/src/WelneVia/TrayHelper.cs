/*
 * Runs the application's system-tray icon through one shared TrayHelper. ShowTrayIcon builds a
 * NotifyIcon and its context menu once; later calls only make it visible again, and HideTrayIcon
 * hides it. Menu clicks open the account dialog, open the accounts page in the default browser
 * with the user's email from the registry, switch the UI language, or shut the application down. A
 * double-click on the icon is passed on through TrayIconDoubleClick. Most handlers catch their
 * exceptions and show them in an error message box.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;

using WelneVia;
using ObtaRa;

namespace WelneVia
{
    public class TrayHelper
    {
        /// <summary>
        /// Created on the first ShowTrayIcon call and reused afterwards; it stays null until then,
        /// which HideTrayIcon checks for.
        /// </summary>
        private NotifyIcon notifyIcon;
        /// <summary>
        /// Kept as fields so SettingsHelper_LanguageChanged can rewrite their Text in place,
        /// without rebuilding the menu.
        /// </summary>
        private MenuItem manageAccountItem;
        private MenuItem goToAccountItem;
        private MenuItem languageItem;
        private MenuItem englishItem;
        private MenuItem japaneseItem;
        private MenuItem closeItem;

        /// <summary>
        /// The account actions need this; while it is null, both the account dialog and the browser
        /// action do nothing.
        /// </summary>
        public CloudService CloudService { get; set; }

        public event EventHandler TrayIconDoubleClick;

        private static TrayHelper _instance = null;
        public static TrayHelper Instance
        {
            get
            {
                // Created on the first access of Instance, so the constructor runs once and
                // subscribes to LanguageChanged; this class never removes that subscription.
                return _instance == null ? _instance = new TrayHelper() : _instance;
            }
        }
        private TrayHelper()
        {
            SettingsHelper.LanguageChanged += SettingsHelper_LanguageChanged;
        }

        /// <summary>
        /// Writes straight to the menu fields, so it expects ShowTrayIcon to have built them. It
        /// relabels the language items whether or not the language submenu is on the menu.
        /// </summary>
        private void SettingsHelper_LanguageChanged(object sender, EventArgs e)
        {
            manageAccountItem.Text = SettingsHelper.Localized("accountSettings");
            goToAccountItem.Text = SettingsHelper.Localized("goToAccount");

            languageItem.Text = SettingsHelper.Localized("language");
            englishItem.Text = SettingsHelper.Localized("english");
            japaneseItem.Text = SettingsHelper.Localized("japanese");

            closeItem.Text = SettingsHelper.Localized("close");

            notifyIcon.Text = SettingsHelper.Localized("bridge");
        }

        public void ShowTrayIcon()
        {
            try
            {
                // The menu is built only once. Later calls skip straight to setting Visible, so a
                // change to LanguageUiEnabled after the first call does not alter the menu.
                if (notifyIcon == null)
                {
                    ///tray menu
                    ///account settings launch menu item
                    manageAccountItem = new MenuItem(SettingsHelper.Localized("accountSettings"), ManageAccount_Click);
                    goToAccountItem = new MenuItem(SettingsHelper.Localized("goToAccount"), GoToAccount_Click);

                    languageItem = new MenuItem(SettingsHelper.Localized("language"));
                    // Tag holds the culture name that Language_Click turns into a CultureInfo.
                    // Checked marks the item that matches the current language's Name, so "ja"
                    // checks only the Japanese item.
                    englishItem = new MenuItem(SettingsHelper.Localized("english"), Language_Click)
                    {
                        Checked = SettingsHelper.Language.Name == "en",
                        Tag = "en",
                    };
                    japaneseItem = new MenuItem(SettingsHelper.Localized("japanese"), Language_Click)
                    {
                        Checked = SettingsHelper.Language.Name == "ja",
                        Tag = "ja",
                    };
                    languageItem.MenuItems.Add(englishItem);
                    languageItem.MenuItems.Add(japaneseItem);

                    closeItem = new MenuItem(SettingsHelper.Localized("close"), CloseItem_Click);

                    // The language submenu is included only when LanguageUiEnabled is true. A
                    // MenuItem with the text "-" is drawn as a separator line.
                    notifyIcon = new NotifyIcon
                    {
                        Icon = ObtaRa.Properties.Resources.BrilaVo,
                        Text = SettingsHelper.Localized("bridge"),
                        ContextMenu =
                            SettingsHelper.LanguageUiEnabled ?
                            new ContextMenu(new MenuItem[]
                            {
                                manageAccountItem,
                                goToAccountItem,
                                languageItem,
                                new MenuItem("-"),
                                closeItem
                            }) :
                            new ContextMenu(new MenuItem[]
                            {
                                manageAccountItem,
                                goToAccountItem,
                                new MenuItem("-"),
                                closeItem
                            })
                    };
                    notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
                }
                notifyIcon.Visible = true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(),
                    SettingsHelper.Localized("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void OpenAccountSettingsInBrowser()
        {
            try
            {
                // Reads the email from the HKLM key at BridgeKeyPath, and opens nothing if the key
                // is missing or CloudService is null. A value that is not a string makes the cast
                // throw, and the catch below reports it.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SettingsHelper.BridgeKeyPath))
                if (key != null && CloudService != null)
                {
                    string url = CloudService.AccountsUrl;

                    string userEmail = (string)key.GetValue("userEmail");

                    // The email is escaped for the query string, so "a b@c" becomes "a%20b%40c".
                    // When there is no value, user= is left empty.
                    url = url + "?action=login&user=" + Uri.EscapeDataString(userEmail ?? "");

                    BrowserHelper.OpenUrlWithDefaultBrowser(url);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(),
                    SettingsHelper.Localized("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CloseItem_Click(object sender, EventArgs e)
        {
            try
            {
                // The icon is hidden first so it does not stay in the tray after the process ends.
                // Kill then ends the process straight after Shutdown is requested, without waiting
                // for the shutdown to finish.
                HideTrayIcon();

                System.Windows.Application.Current.Shutdown();
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(),
                    SettingsHelper.Localized("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ManageAccount_Click(object sender, EventArgs e)
        {
            try
            {
                if (CloudService != null)
                {
                    RegisterWindow manageAccountWindow = new RegisterWindow(CloudService);
                    // ShowDialog is modal, so this handler returns only after the dialog closes.
                    manageAccountWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), 
                    SettingsHelper.Localized("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Raised with this helper as the sender, not the NotifyIcon.
            TrayIconDoubleClick?.Invoke(this, e);
        }

        private void GoToAccount_Click(object sender, EventArgs e)
        {
            OpenAccountSettingsInBrowser();
        }

        private void Language_Click(object sender, EventArgs e)
        {
            try
            {
                MenuItem item = sender as MenuItem;
                if (item?.Parent?.MenuItems != null)
                {
                    // Works like a radio group: every sibling in the parent menu is unchecked
                    // except the clicked item.
                    foreach (MenuItem eachItem in item?.Parent?.MenuItems)
                    {
                        eachItem.Checked = eachItem == item;
                    }
                }

                // The Tag ("en" or "ja") becomes the new SettingsHelper.Language. An item without
                // a Tag only changes the check marks.
                if (item?.Tag != null)
                {
                    SettingsHelper.Language = new System.Globalization.CultureInfo(item.Tag.ToString());
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(),
                    SettingsHelper.Localized("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Does nothing before ShowTrayIcon has created the icon. The icon is only hidden, so a
        /// later ShowTrayIcon shows it again.
        /// </summary>
        public void HideTrayIcon()
        {
            try
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(),
                    SettingsHelper.Localized("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
