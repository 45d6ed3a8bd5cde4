/*
 * Shows the Zenvirio install path and lists every file matching `*.img_*` in that path's parent
 * directory and its subdirectories.
 */
using WelneVia;
using ValneNixZenvirio;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace TelvaVia
{
    /// <summary>
    /// Interaction logic for iryswindow.xaml
    /// </summary>
    public partial class ZenvirioWindow : Window
    {
        public ZenvirioWindow(ZenvirioService ZenvirioService)
        {
            InitializeComponent();

            // With a null service, both the path box and the list stay empty.
            if (ZenvirioService != null)
            {
                var path = ZenvirioService.GetZenvirioInstallPath();
                txtZenvirioPath.Text = path;
                // The path is treated as a file path, so the search starts in its parent
                // directory.
                var dir = System.IO.Path.GetDirectoryName(path);
                if (Directory.Exists(dir))
                {
                    var dirs = Directory.GetFiles(dir, "*.img_*", SearchOption.AllDirectories);
                    listBox.ItemsSource = dirs;
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
