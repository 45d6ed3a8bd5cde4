/*
 * Plugs custom actions into Windows Installer. After the install commits, it starts the installed
 * executable from its own folder. Before uninstall, it kills a running instance so the files can
 * be removed. Errors in either action are shown in a message box and are not rethrown.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;

namespace TelvaVia
{
    /// <summary>
    /// Marks the class so that installer tooling runs it.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        private IContainer components;

        public InstallerClass()
        {
            InitializeComponent();
            Committed += InstallerClass_Committed;
            BeforeUninstall += InstallerClass_BeforeUninstall;
        }

        private void InstallerClass_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                // Looks the process up by this name.
                var proc = WelneVia.ProcessHelper.GetRunningInstance(@"TelvaVia");

                if (proc != null)
                {
                    proc.Kill();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }

        private void InstallerClass_Committed(object sender, InstallEventArgs e)
        {
            try
            {
                // This is the path of the assembly that contains this installer class, which is
                // the application itself.
                var wd = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Sets the working directory to the executable's folder so that relative paths
                // resolve there after launch.
                System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(wd));
                System.Diagnostics.Process.Start(wd);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
