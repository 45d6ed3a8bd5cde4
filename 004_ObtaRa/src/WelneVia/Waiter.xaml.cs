/*
 * Shows a busy window that covers its owner with animated progress rings. It is used either as one
 * shared instance through the static methods or as separate instances through ShowWaiterNew and
 * HideWaiterNew. Each show method first moves onto the dispatcher thread, sizes the window over
 * its owner, fills mainGrid with progress bars and opens it modally. A 50 ms timer advances Value
 * and checks an optional deadline set by ResetLimitDuration, after which the window hides itself;
 * Escape hides it as well. The shared instance is hidden and reused, while other instances are
 * closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelneVia
{
    /// <summary>
    /// Waiter.xaml 的交互逻辑
    /// </summary>
    public partial class Waiter : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Raises PropertyChanged on every set; Timer_Tick cycles it upward from 0 in steps of 8.
        /// </summary>
        private double _value;
        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }

        public bool Disposed
        {
            get
            {
                // Starts as true, so if the non-public IsDisposed property cannot be found or
                // read, the window counts as unusable and the static methods create a new one.
                bool disposed = true;
                try
                {
                    disposed = (bool)typeof(Window).GetProperty("IsDisposed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .GetValue(this, null);
                }
                catch 
                {
                }
                return disposed;
            }
        }

        /// <summary>
        /// The instance shared by the static show and hide methods; they replace it when it is null
        /// or Disposed.
        /// </summary>
        private static Waiter _instance = null;
        public static Waiter Instance
        {
            get
            {
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        private static Dispatcher _dispatcher = null;
        /// <summary>
        /// The ring width, used to centre each ring horizontally on its point in
        /// ShowWaiterInPoints.
        /// </summary>
        private static double _ringSize = 80;

        static Waiter()
        {
            // Runs on the first use of the type, so Application.Current.MainWindow must exist by
            // then. Each static method marshals its work onto this dispatcher.
            _dispatcher = Application.Current.MainWindow.Dispatcher;
        }

        private DispatcherTimer _timer;
        private readonly object _autoHideCrossThreadSync = new object();
        private DateTime? _autoHideTime;

        public Waiter()
        {
            InitializeComponent();

            // The Owner is always the main window; UpdateToOwner only copies another window's size
            // and position.
            Owner = Application.Current.MainWindow;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50),
            };
            _timer.Tick += Timer_Tick;
            _timer.Start();
            // The timer keeps running while the window is only hidden, so the deadline check still
            // works. It stops only when the window is closed.
            Closed += (sender, e) => _timer.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Value runs 0, 8, …, 96, then 104, which is reset to 0 in the same tick. A full cycle
            // therefore takes 13 ticks, about 650 ms.
            Value += 8;
            if (Value > 100)
            {
                Value = 0;
            }

            bool exceeded = false;
            // The deadline is read and cleared under the lock so that it fires only once. The
            // window is hidden only after the lock is released.
            lock (_autoHideCrossThreadSync)
            {
                if (_autoHideTime.HasValue && _autoHideTime.Value < DateTime.Now)
                {
                    _autoHideTime = null;
                    exceeded = true;
                }
            }

            if (exceeded)
            {
                HideOwnWindow();
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // hide waiter
                HideOwnWindow();
                e.Handled = true;
            }
        }

        public static void ShowWaiterAsync(TimeSpan? limitDuration = null)
        {
            // The new background thread only hands ShowWaiter to the dispatcher and then ends, so
            // the caller is not blocked by the modal dialog. It carries the caller's cultures.
            new Thread(() => { ShowWaiter(limitDuration); })
            {
                IsBackground = true,
                Name = "ShowWaiterAsync",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
            }.Start();
        }

        public static void ShowWaiter(TimeSpan? limitDuration = null)
        {
            // Called off the dispatcher thread, this queues itself and returns at once. On the
            // dispatcher thread it blocks in ShowDialog until the waiter is hidden.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke((Action<TimeSpan?>)ShowWaiter, limitDuration);
                return;
            }

            if (_instance == null || _instance.Disposed)
            {
                _instance = new Waiter();
            }

            // Runs even when the waiter is already visible, so each call replaces the old
            // deadline; null removes it.
            _instance.ResetLimitDuration(limitDuration);

            // The content is rebuilt only when the waiter is not showing.
            if (!_instance.IsVisible)
            {
                _instance.UpdateToMainWindow();
                _instance.mainGrid.Children.Clear();
                _instance.mainGrid.Children.Add(new ProgressBar
                {
                    Style = _instance.Resources["CenterPointsProgressBarStyle"] as Style,
                });
                _instance.ShowDialog();
            }
        }

        public void ShowWaiterNew(Window owner = null, TimeSpan? limitDuration = null)
        {
            // Uses this window's own dispatcher, not the shared static one.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action<Window, TimeSpan?>)ShowWaiterNew, owner, limitDuration);
                return;
            }

            ResetLimitDuration(limitDuration);

            if (!this.IsVisible)
            {
                UpdateToOwner(owner);
                mainGrid.Children.Clear();
                mainGrid.Children.Add(new ProgressBar
                {
                    Style = this.Resources["CenterPointsProgressBarStyle"] as Style,
                });
                this.ShowDialog();
            }
        }

        public static void ShowWaiterInPoints(List<Point> points, TimeSpan? limitDuration = null)
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke((Action<List<Point>, TimeSpan?>)ShowWaiterInPoints, points, limitDuration);
                return;
            }

            if (_instance == null || _instance.Disposed)
            {
                _instance = new Waiter();
            }

            _instance.ResetLimitDuration(limitDuration);

            if (!_instance.IsVisible)
            {
                _instance.UpdateToMainWindow();
                _instance.mainGrid.Children.Clear();
                foreach (Point point in points)
                {
                    // Each ring is centred horizontally on its point and sits just below it; the
                    // point (200, 50) gives a left margin of 160 and a top margin of 50.
                    _instance.mainGrid.Children.Add(new ProgressBar
                    {
                        Margin = new Thickness(point.X - _ringSize / 2, point.Y, 0, 0),
                        Style = _instance.Resources["PointsProgressBarStyle"] as Style,
                    });
                }

                _instance.ShowDialog();
            }
        }

        public static void HideWaiter()
        {
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke((Action)HideWaiter);
                return;
            }

            if (_instance != null)
            {
                if (_instance.IsVisible)
                {
                    // Only hidden, so the same instance can be shown again later.
                    _instance.Hide();
                }
            }
        }

        public void HideWaiterNew()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)HideWaiterNew);
                return;
            }

            if (this.IsVisible)
            {
                // Closed rather than hidden, which also stops its timer; a closed window cannot be
                // shown again.
                this.Close();
            }
        }

        #region Helpers

        /// <summary>
        /// Hides the shared waiter through HideWaiter, and closes any other instance through
        /// HideWaiterNew.
        /// </summary>
        private void HideOwnWindow()
        {
            if (this == _instance)
            {
                HideWaiter();
            }
            else
            {
                HideWaiterNew();
            }
        }

        private void ResetLimitDuration(TimeSpan? limitDuration)
        {
            lock (_autoHideCrossThreadSync)
            {
                // For example, a limit of 5 s sets the deadline to now plus 5 s. The first tick
                // after that hides the window, so it can stay up to about 50 ms longer.
                _autoHideTime = limitDuration == null ? (DateTime?)null : DateTime.Now + limitDuration.Value;
            }
        }

        private void UpdateToMainWindow()
        {
            Window mainWindow = Application.Current.MainWindow;
            UpdateToOwner(mainWindow);
        }

        private void UpdateToOwner(Window owner)
        {
            if (owner == null)
            {
                owner = Application.Current.MainWindow;
            }

            // When there is neither an owner nor a main window, the size and position stay
            // unchanged.
            if (owner != null)
            {
                Width = owner.ActualWidth;
                Height = owner.ActualHeight;

                // For a maximized owner, the waiter is placed at the screen origin instead of at
                // the owner's Left and Top.
                if (owner.WindowState == WindowState.Maximized)
                {
                    Left = Top = 0;
                }
                else
                {
                    Left = owner.Left;
                    Top = owner.Top;
                }
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
