/*
 * Keeps login data in a registry key under HKLM and switches the WPF interface language at run
 * time. The static constructor adds the profile folder name to the key path before any member uses
 * it. GetAuthToken creates the key if it is missing and grants the current user full control.
 * SetUserData only opens the key, so it relies on GetAuthToken having created it first. The
 * Language setter replaces the localization dictionary in the application resources and raises
 * LanguageChanged, and Localized looks up strings from the dictionary that is loaded.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace ObtaRa
{
    public static class SettingsHelper
    {
        public const string AuthTokenKey = "authToken";
        public const string UserEmailKey = "userEmail";
        public const string PasswordKey = "password";
        public static readonly string BridgeKeyPath = @"Software\BrilaVo\Bridge";
        public static bool LanguageUiEnabled { get; set; } = false;
        public static bool IsCustomWindowStyle { get; set; } = false;
        public static string NoteMessage { get; set; } = string.Empty;

        static SettingsHelper()
        {
            try
            {
                System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                if (info.Exists && info.Parent != null)
                {
                    // The path gets the name of the Documents folder's parent, so each Windows
                    // profile uses its own subkey, e.g. "...\Users\<profile>\Documents" gives
                    // "Software\BrilaVo\Bridge\<profile>". If this fails, the path stays the
                    // shared base.
                    BridgeKeyPath += "\\" + info.Parent.Name;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        public static string GetAuthToken()
        {
            string authToken = null;
            try
            {
                // Opened writable under HKLM; the call returns null when the key does not exist
                // yet, which leads to the creation branch.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(BridgeKeyPath, true);
                if (key == null)
                {
                    System.Security.Principal.SecurityIdentifier currentUser;
                    // The current user's SID is read here so the new key can grant that account
                    // access.
                    using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                    {
                        currentUser = identity.User;
                    }
                    // The rule gives the current user full control and passes it to subkeys, so
                    // SetUserData can later open the key for writing.
                    key = Registry.LocalMachine.CreateSubKey(BridgeKeyPath);
                    var security = key.GetAccessControl();
                    var rule = new System.Security.AccessControl.RegistryAccessRule(
                        currentUser,
                        System.Security.AccessControl.RegistryRights.FullControl,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow);

                    security.AddAccessRule(rule);
                    key.SetAccessControl(security);
                }
                using (key)
                {
                    // A missing authToken value gives an empty string rather than null. A stored
                    // value that is not a string makes the cast throw.
                    authToken = (string)key.GetValue(AuthTokenKey, string.Empty);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return authToken;
        }

        public static void SetUserData(string token, string email, string md5Password)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BridgeKeyPath, true))
                {
                    key.SetValue(AuthTokenKey, token);
                    key.SetValue(UserEmailKey, email);
                    // The UTF-8 bytes are encrypted with DPAPI for the current user and stored as
                    // Base64, so only the same Windows account can decrypt them.
                    key.SetValue(PasswordKey, Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                        System.Text.Encoding.UTF8.GetBytes(md5Password), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Raised after the new dictionary is in place, with Application.Current as the sender.
        /// </summary>
        public static event EventHandler LanguageChanged;

        public static System.Globalization.CultureInfo Language
        {
            get
            {
                return System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                // CultureInfo does not overload ==, so this is a reference check. Assigning the
                // same object skips the reload and does not raise the event.
                if (value == System.Threading.Thread.CurrentThread.CurrentUICulture) return;

                //1. Меняем язык приложения:
                try
                {
                    // Only the calling thread's formatting culture and UI culture change.
                    System.Threading.Thread.CurrentThread.CurrentCulture =
                        System.Threading.Thread.CurrentThread.CurrentUICulture = value;

                    //2. Создаём ResourceDictionary для новой культуры
                    ResourceDictionary dict = new ResourceDictionary();
                    try
                    {
                        // Setting Source loads the file at once. For example, "de-DE" loads
                        // lang.de-DE.xaml, and if that file cannot be loaded, the neutral
                        // lang.xaml is used instead.
                        dict.Source = new Uri(@"pack://application:,,,/ObtaRa;Component/Localization/lang." +
                                      value.Name + ".xaml", UriKind.Absolute);
                    }
                    catch (Exception)
                    {
                        dict.Source = new Uri(@"pack://application:,,,/ObtaRa;Component/Localization/lang.xaml",
                                    UriKind.Absolute);
                    }

                    //3. Находим старую ResourceDictionary и удаляем его и добавляем новую ResourceDictionary
                    var oldDict = (from d in Application.Current.Resources.MergedDictionaries
                                   where d.Source != null && d.Source.OriginalString.Contains("Localization")
                                   select d).FirstOrDefault();
                    if (oldDict != null)
                    {
                        // The new dictionary goes back to the old index because later merged
                        // dictionaries win key lookups. Keeping the position keeps its precedence.
                        int ind = Application.Current.Resources.MergedDictionaries.IndexOf(oldDict);
                        Application.Current.Resources.MergedDictionaries.Remove(oldDict);
                        Application.Current.Resources.MergedDictionaries.Insert(ind, dict);
                    }
                    else
                    {
                        // On the first switch there is no localization dictionary yet, so the new
                        // one is added at the end.
                        Application.Current.Resources.MergedDictionaries.Add(dict);
                    }

                    // Генерируем своё событие
                    LanguageChanged?.Invoke(Application.Current, new EventArgs());
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Extension on string. "Save".Localized() returns the resource's text, or "Save" itself
        /// when no resource has that key.
        /// </summary>
        public static string Localized(this string resourceName)
        {
            return Application.Current.TryFindResource(resourceName)?.ToString() ?? resourceName;
        }
    }
}
