/*
 * Gives a custom-templated window working title-bar controls. The window's template calls these
 * handlers. Each one finds the hosting Window through the sender's TemplatedParent and runs a
 * SystemCommands call on it: close, minimize, maximize or restore, or show the system menu. Once
 * the window has loaded, WindowStateChanged adjusts the padding of the template's PART_Container
 * border whenever the window's state changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Windows.Forms;

namespace ObtaRa
{
    /// <summary>
    /// VS2012WindowStyle
    /// </summary>
    public partial class VS2012WindowStyle : System.Windows.ResourceDictionary
    {
        void IconMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click on the icon closes the window. A single click is handled by
            // IconMouseUp.
            if (e.ClickCount > 1)
            {
                sender.ForWindowFromTemplate(w =>
                {
                    SystemCommands.CloseWindow(w);
                });
            }
        }

        void IconMouseUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // Takes the bottom-centre of the icon in screen coordinates, so the system menu opens
            // just below the icon.
            Point p = fe.PointToScreen(new Point(fe.ActualWidth / 2, fe.ActualHeight));

            sender.ForWindowFromTemplate(w =>
            {
                SystemCommands.ShowSystemMenu(w, p);
            });
        }

        void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Window w = sender as Window;
            // The handler is attached at load time, so padding is only adjusted on later state
            // changes.
            w.StateChanged += WindowStateChanged;
        }

        void WindowStateChanged(object sender, EventArgs e)
        {
            Window w = sender as Window;
            var handle = w.GetWindowHandle(); Border b = w.Template.FindName("PART_Container", w) as Border;

            if (w.WindowState == WindowState.Maximized)
            {
                // Screen.FromHandle finds the monitor that holds the window. Padding is computed
                // from the work area only on the primary screen.
                if (Screen.FromHandle(handle).Primary)
                {
                    // Insets the content by the area the taskbar takes up, plus a margin. For
                    // example, on a 1920x1080 screen with work area 0,0,1920,1040: Left 7, Top 7,
                    // Right 7, Bottom 40+5=45.
                    b.Padding = new Thickness()
                    {
                        Left = SystemParameters.WorkArea.Left + 7,
                        Top = SystemParameters.WorkArea.Top + 7,
                        Right = SystemParameters.PrimaryScreenWidth - SystemParameters.WorkArea.Right + 7,
                        Bottom = SystemParameters.PrimaryScreenHeight - SystemParameters.WorkArea.Bottom + 5
                    };
                }
            }

            else b.Padding = new Thickness(7, 7, 7, 5);
        }


        void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            sender.ForWindowFromTemplate(w => SystemCommands.CloseWindow(w));
        }

        void MinButtonClick(object sender, RoutedEventArgs e)
        {
            sender.ForWindowFromTemplate(w => SystemCommands.MinimizeWindow(w));
        }

        void MaxButtonClick(object sender, RoutedEventArgs e)
        {
            sender.ForWindowFromTemplate(w =>
            {
                if (w.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(w);
                else SystemCommands.MaximizeWindow(w);
            });
        }
    }

    static class LocalExtensions
    {
        /// <summary>
        /// Throws InvalidCastException if the sender is not a FrameworkElement. The action runs
        /// only when the element's TemplatedParent is a Window, so elements nested in other
        /// templates do nothing.
        /// </summary>
        public static void ForWindowFromTemplate(this object templateFrameworkElement, Action<Window> action)
        {
            FrameworkElement element = (FrameworkElement)templateFrameworkElement;
            Window window = element.TemplatedParent as Window;
            if (window != null)
            {
                action(window);
            }
        }

        public static IntPtr GetWindowHandle(this Window window)
        {
            System.Windows.Interop.WindowInteropHelper w = new System.Windows.Interop.WindowInteropHelper(window);
            return w.Handle;
        }
    }

   
}
