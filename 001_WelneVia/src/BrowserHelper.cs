/*
 * Opens a URL in a browser. It tries the executable registered for the signed-in user's http
 * association, then chrome, firefox and opera by name, and finally the URL itself as a shell
 * target. The path is found in two registry steps: GetDefaultBrowserProgId reads the Progid under
 * UserChoice, first in the HKEY_USERS hive matched to the user and otherwise in HKEY_CURRENT_USER,
 * and GetDefaultBrowserExePath maps that ProgId to its open command under HKEY_CLASSES_ROOT. The
 * hive match depends on a user name found by a chain of WMI and folder lookups. Every step appends
 * to one log file, which the static constructor deletes when the class is first used.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace WelneVia
{
    public static class BrowserHelper
    {
        private const string userChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

        private const string exeSuffix = ".exe";

        /// <summary>
        /// Starts as a bare file name, so if the constructor's folder setup throws, the name stays
        /// relative and resolves against the current working directory.
        /// </summary>
        private static readonly string openBrowserLogFile;

        static BrowserHelper()
        {
            openBrowserLogFile = "openBrowser.log";

            try
            {
                // CommonDocuments is shared by all users of the machine, so the log lands in one
                // place whichever account runs the code.
                var brilaVoDirPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments,
                    Environment.SpecialFolderOption.None);

                brilaVoDirPath = Path.Combine(brilaVoDirPath, "BrilaVo");

                if (!Directory.Exists(brilaVoDirPath))
                {
                    Directory.CreateDirectory(brilaVoDirPath);
                }

                openBrowserLogFile = Path.Combine(brilaVoDirPath, openBrowserLogFile);

                // The old log is removed so that each process start begins with a fresh file, and
                // the later appends build it up again.
                if (File.Exists(openBrowserLogFile))
                {
                    File.Delete(openBrowserLogFile);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void OpenUrlWithDefaultBrowser(string url)
        {
            // A null or blank URL does nothing. The log writes in this method are outside any try,
            // so a log file that cannot be written makes the call throw.
            if (!string.IsNullOrWhiteSpace(url))
            {
                File.AppendAllText(openBrowserLogFile, string.Format("{0} {1}\n", DateTime.Now, url));

                var browserPath = GetDefaultBrowserExePath();

                File.AppendAllText(openBrowserLogFile,
                    string.Format("Browser path: {0}, exists - {1}\n", browserPath, File.Exists(browserPath)));

                var isBrowserPathFound = false;

                // The registered path is used only when it is non-blank and the file exists on
                // disk; otherwise control goes straight to the named fallbacks.
                if (!string.IsNullOrWhiteSpace(browserPath) && File.Exists(browserPath))
                {
                    try
                    {
                        Process.Start(browserPath, url);
                        isBrowserPathFound = true;
                        File.AppendAllText(openBrowserLogFile, "Browser process started\n\n");
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(openBrowserLogFile,
                            string.Format("Browser process {0} err: {1}{2}", browserPath, ex, Environment.NewLine));
                    }
                }

                // Each name is handed to Process.Start, which lets the shell resolve it. The loop
                // stops at the first browser that starts without throwing.
                foreach (var browser in new[] { "chrome", "firefox", "opera" })
                {
                    // Checked at the top of the loop, so a successful start of the default browser
                    // skips every fallback.
                    if (isBrowserPathFound)
                    {
                        break;
                    }

                    try
                    {
                        Process.Start(browser, url);
                        isBrowserPathFound = true;
                        File.AppendAllText(openBrowserLogFile, browser + " process started\n\n");
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(openBrowserLogFile,
                            string.Format("{0} process err: {1}{2}", browser, ex, Environment.NewLine));
                    }
                }

                // Reached only when every earlier attempt threw. Starting the URL itself lets the
                // shell choose the handler, and this call is not wrapped, so its failure reaches
                // the caller.
                if (!isBrowserPathFound)
                {
                    Process.Start(url);
                    File.AppendAllText(openBrowserLogFile, "URL process started\n\n");
                }
            }
        }

        /// <summary>
        /// Returns null when no ProgId is found, the command key is missing, or any exception
        /// occurs; exceptions are logged, not thrown. Passing a progId skips the lookup of the
        /// user's choice.
        /// </summary>
        public static string GetDefaultBrowserExePath(string progId = null)
        {
            string result = null;

            try
            {
                if (string.IsNullOrWhiteSpace(progId))
                {
                    progId = GetDefaultBrowserProgId();
                }

                if (!string.IsNullOrWhiteSpace(progId))
                {
                    // The default value of this key holds the launch command line, which is
                    // reduced below to the executable path.
                    var key = $@"{progId}\shell\open\command";

                    using (var registryKey = Registry.ClassesRoot.OpenSubKey(key))
                    {
                        if (registryKey != null)
                        {
                            // Quotes are stripped and everything after the last ".exe", in any letter
                            // case, is cut off. For example, "C:\b\b.EXE" -- "%1" becomes C:\b\b.EXE.
                            // If ".exe" is absent, LastIndexOf returns -1 and the substring is the
                            // first 3 characters.
                            result = registryKey.GetValue(null).ToString().Replace("\"", "");

                            // The path is trimmed only when it does not already end in .exe, so a
                            // command with no arguments is kept as it is.
                            if (!result.EndsWith(exeSuffix, StringComparison.OrdinalIgnoreCase))
                            {
                                result = result.Substring(0, result.LastIndexOf(exeSuffix, StringComparison.OrdinalIgnoreCase) + exeSuffix.Length);
                            }

                            // Logs the key itself, which RegistryKey prints as its full name, not
                            // the command value.
                            File.AppendAllText(openBrowserLogFile,
                                string.Format("Browser path register key: {0}\n", registryKey));
                        }
                        else
                        {
                            File.AppendAllText(openBrowserLogFile, "Browser path register key not found\n");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(openBrowserLogFile, ex + Environment.NewLine);
            }

            return result;
        }

        public static string GetDefaultBrowserProgId()
        {
            string result = null;

            try
            {
                RegistryKey registryKey = null;

                // Disposing the hive key here does not close the UserChoice subkey opened from it,
                // which holds its own handle and is disposed further down.
                using (RegistryKey usersRegisterKey = GetUsersRegisterKey())
                {
                    if (usersRegisterKey != null)
                    {
                        registryKey = usersRegisterKey.OpenSubKey(userChoice);
                    }
                }

                // Falls back when the user cannot be matched to a hive or that hive has no
                // UserChoice key.
                if (registryKey == null)
                {
                    registryKey = Registry.CurrentUser.OpenSubKey(userChoice);
                }

                // A null key is allowed in using, and Dispose is then skipped.
                using (registryKey)
                {
                    if (registryKey != null)
                    {
                        // A missing Progid value yields null, not an exception.
                        result = registryKey.GetValue("Progid")?.ToString();

                        File.AppendAllText(openBrowserLogFile,
                            string.Format("ProgId register key: {0} : {1}\n", registryKey, result));
                    }
                    else
                    {
                        File.AppendAllText(openBrowserLogFile, "ProgId register key not found\n");
                    }
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(openBrowserLogFile, ex + Environment.NewLine);
            }

            return result;
        }

        /// <summary>
        /// Matches ProfileList entries whose ProfileImagePath ends with a folder of the user's name,
        /// and uses that subkey's last segment as the HKEY_USERS name. The last match wins. The
        /// subkey is opened writable.
        /// </summary>
        private static RegistryKey GetUsersRegisterKey()
        {
            RegistryKey result = null;

            var userName = GetUserName();
            File.AppendAllText(openBrowserLogFile, "User name: " + userName + Environment.NewLine);

            if (!string.IsNullOrWhiteSpace(userName))
            {
                // If ProfileList cannot be opened, GetSubKeyNames throws here, and the catch in
                // GetDefaultBrowserProgId logs it.
                using (var profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    foreach (var profileName in profileList.GetSubKeyNames())
                    {
                        using (var profile = profileList.OpenSubKey(profileName))
                        {
                            var profileImagePath = profile?.GetValue("ProfileImagePath")?.ToString();


                            if (profileImagePath != null && profileImagePath.EndsWith("\\" + userName))
                            {
                                // profile.Name is the full key path, so its last segment is the
                                // profile subkey's own name.
                                var userId = profile.Name.Substring(profile.Name.LastIndexOf('\\') + 1);


                                // Disposes the key from an earlier match before replacing it, so
                                // only the last match stays open.
                                result?.Dispose();
                                result = Registry.Users.OpenSubKey(userId, true);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Tries four sources in order and returns the first non-blank one: the WMI
        /// Win32_ComputerSystem UserName, the parent folder of the Personal folder, the owner of
        /// explorer.exe, and finally Environment.UserName.
        /// </summary>
        private static string GetUserName()
        {
            var result = string.Empty;

            try
            {
                var scope = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");

                // First throws when the query returns nothing, and the catch below moves on to the
                // next source. A null UserName leaves result null and also falls through.
                result = scope.Get().Cast<ManagementBaseObject>().First()["UserName"] as string;

                result = result?.Split('\\').LastOrDefault();

                if (!string.IsNullOrWhiteSpace(result))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(openBrowserLogFile,
                    string.Format("GetUserName GetUserNameFromExplorerProcess err: {0}{1}", ex, Environment.NewLine));
            }

            try
            {
                result = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal,
                    Environment.SpecialFolderOption.None))?.Parent?.Name;

                if (!string.IsNullOrWhiteSpace(result))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(openBrowserLogFile,
                    string.Format("GetUserName MyDocuments err: {0}{1}", ex, Environment.NewLine));
            }

            try
            {
                result = GetUserNameFromExplorerProcess();

                if (!string.IsNullOrWhiteSpace(result))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(openBrowserLogFile,
                    string.Format("GetUserName ManagementObjectSearcher err: {0}{1}", ex, Environment.NewLine));
            }

            // The last resort is the account running this process, which may differ from the
            // interactive user.
            result = Environment.UserName;

            return result;
        }

        /// <summary>
        /// Scans every process and takes the first whose executable is explorer.exe. Processes
        /// whose path cannot be read report null and are skipped. Returns an empty string when none
        /// is found.
        /// </summary>
        private static string GetUserNameFromExplorerProcess()
        {
            var query = new SelectQuery("Select * from Win32_Process");

            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject o in searcher.Get())
                {
                    if (o["ExecutablePath"] != null && string.Equals(Path.GetFileName(o["ExecutablePath"].ToString()), "explorer.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        var args = new string[2];

                        // GetOwner copies its out parameters into the array: the user name at
                        // index 0 and the domain at index 1.
                        o.InvokeMethod("GetOwner", args);

                        return args[0];
                    }
                }
            }

            return "";
        }
    }
}
