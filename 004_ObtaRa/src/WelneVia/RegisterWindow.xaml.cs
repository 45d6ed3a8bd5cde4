/*
 * Lets a user either register a new account or sign in to an existing one through the given cloud
 * service, using the same form for both. Clicking the sign-in link hides the name fields, prompt
 * and agreement and sets the sign-in flag. Close then switches back to register mode instead of
 * closing. Submit runs the network calls on a background thread and marshals every UI update back
 * through the dispatcher. After a successful login or registration, the user data is stored and
 * the window closes with a true dialog result. Closing without success and without a stored auth
 * token shuts the application down.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using WelneVia;
using ObtaRa;
using Microsoft.Win32;

namespace WelneVia
{
    public partial class RegisterWindow
    {
        /// <summary>
        /// Bound as the data context, so the form fields edit this instance that submit reads.
        /// </summary>
        private readonly NewDoctorModel _model = new NewDoctorModel();
        CloudService _cloudService;
        /// <summary>
        /// Written on the worker thread, then read by the dispatcher callback and by OnClosing to
        /// decide whether the app keeps running.
        /// </summary>
        private bool _loginResult;
        /// <summary>
        /// True while the form is in sign-in mode, set by the sign-in link and cleared by Close.
        /// </summary>
        private bool _isSignIn;

        public RegisterWindow(CloudService cloudService)
        {
            InitializeComponent();

            _cloudService = cloudService;
            DataContext = _model;

            passwordBox.Password = _model.Password;

        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsValid())
                {
                    string message = "";
                    int brilavoId = -1;
                    bool alreadyExists = false;
                    // These locals are captured by the worker lambda and read later in the
                    // dispatcher callback, which carries results back to the UI.
                    var thr = new Thread(() =>
                        {
                            try
                            {
                                // A login is always tried first, even in register mode, so an
                                // existing account is signed in rather than created again.
                                message = _cloudService.Login(_model.Email, _model.Password, out _loginResult);

                                if (!_loginResult)
                                {
                                    if (_isSignIn)
                                    {
                                        message = "Wrong email or password. Please try again.";
                                    }
                                    else
                                    {
                                        // Registration counts as successful when the returned id
                                        // is greater than -1. For example, an id of 42 sets the
                                        // result to true, while -1 leaves it false and shows the
                                        // service's message.
                                        message = _cloudService.CreateNewDoctor(_model.Fname, _model.Lname, _model.Phone, _model.Email, _model.Password, _model.Credits, out brilavoId, out alreadyExists);
                                        _loginResult = (brilavoId>-1);
                                    }
                                }

                                Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        progessBar.Visibility = Visibility.Collapsed;
                                        if (_loginResult)
                                        {
                                            // The password is stored only as its MD5 hash,
                                            // together with the model's token and email.
                                            SettingsHelper.SetUserData(_model.Token, _model.Email, WelneVia.Extensions.CreateMD5(_model.Password));
                                        }

                                        // The id stays -1 after a plain login, so only a new
                                        // registration shows the activation notice. Every other
                                        // outcome shows the returned message.
                                        if (brilavoId>-1)
                                        {
                                            MessageBox.Show(this, "Your new account is now active. Login with your email as the username at portal.example, or right-click the BrilaVo-Bridge application from the task bar, and select \"Go to my account\". If you ever change your password, select \"Account settings\" and update the BrilaVo-Bridge too.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                                        }
                                        else
                                        {
                                            MessageBox.Show(this, message, SettingsHelper.Localized("info"), MessageBoxButton.OK, MessageBoxImage.Information);
                                        }

                                        // On failure the window stays open so the user can correct
                                        // the input and submit again.
                                        if (_loginResult)
                                        {
                                            DialogResult = true;
                                            Close();
                                        }
                                    }));

                                Waiter.HideWaiter();
                            }
                            catch (Exception ex)
                            {
                                Waiter.HideWaiter();
                                Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(ex.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error)));
                            }
                        })
                        {
                            // A background thread does not keep the process alive if the
                            // application exits mid-request.
                            IsBackground = true,
                            Name = "Register Thread"
                        };
                    thr.Start();

                    Waiter.ShowWaiter();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // In sign-in mode, Close returns the form to register mode and restores the hidden
            // fields instead of closing the window.
            if (_isSignIn)
            {
                Title = "BrilaVo Service Register";
                lbSecondName.Visibility = lbFirstName.Visibility = rtbLicenseAgreement.Visibility = txtSecondName.Visibility = txtFirstName.Visibility = txtPrompt.Visibility = Visibility.Visible;
                _isSignIn = false;

                return;
            }

            Close();
            
        }

        private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var pass = sender as PasswordBox;
            if (pass != null)
            {
                // Copies the typed password into the Tag property, since the control's Password
                // property cannot be data-bound.
                pass.Tag = pass.Password;
            }
        }

        private void Hyperlink_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            try
            {
                BrowserHelper.OpenUrlWithDefaultBrowser(((Hyperlink) sender).NavigateUri.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), SettingsHelper.Localized("error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SignIn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Title = "BrilaVo Service Sign In";
            lbSecondName.Visibility = lbFirstName.Visibility = rtbLicenseAgreement.Visibility = txtSecondName.Visibility = txtFirstName.Visibility = txtPrompt.Visibility = Visibility.Collapsed;
            _isSignIn = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            // Shuts the app down when neither this dialog succeeded nor an earlier session left an
            // auth token.
            if (!_loginResult && string.IsNullOrWhiteSpace(SettingsHelper.GetAuthToken()))
            {
                Application.Current.Shutdown();
            }
        }
    }
}
