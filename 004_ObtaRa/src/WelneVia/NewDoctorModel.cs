using System.ComponentModel;
using System.Text.RegularExpressions;

namespace WelneVia
{
    /// <summary>
    /// The account form of RegisterWindow: sign-in needs the e-mail and password, registration also
    /// takes the names.
    /// </summary>
    public class NewDoctorModel : IDataErrorInfo
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string Fname { get; set; }
        public string Lname { get; set; }
        public string Phone { get; set; }
        public int Credits { get; set; }

        /// <summary>
        /// The token that the portal checks, in the form CloudService.Login2 builds.
        /// </summary>
        public string Token
        {
            get { return (Email + "+" + Password).CreateBase64(); }
        }

        public string Error
        {
            get { return this["Email"] ?? this["Password"]; }
        }

        public string this[string columnName]
        {
            get
            {
                if (columnName == "Email" && !Regex.IsMatch(Email ?? string.Empty, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                {
                    return "Enter your e-mail address";
                }
                if (columnName == "Password" && string.IsNullOrEmpty(Password))
                {
                    return "Enter your password";
                }
                return null;
            }
        }
    }
}
