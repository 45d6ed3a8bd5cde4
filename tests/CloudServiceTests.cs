/*
 * Exercises CloudService against a Portal started on a free loopback port for each test. Register
 * creates a doctor through CreateNewDoctor, and the other calls then drive login, upload, polling
 * and download. The upload token is the base64 of email, "+" and password. A paid flow needs
 * SetPaid on the portal before uploading: UploadCase gives a transaction id, CheckIfReady is
 * polled with it until ready, GetCeph then yields the analysis URL, and DownloadAnalysis fetches
 * that URL. xUnit builds a new instance for each test, so each test gets its own portal, which
 * Dispose shuts down.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CloudPortal;
using ValneNixZenvirio;
using WelneVia;
using Xunit;

namespace TelvaVia.Tests
{
    public class CloudServiceTests : IDisposable
    {
        private const string Email = "doc@example.com";
        private const string Password = "s3cret";
        private readonly Portal _portal;
        private readonly CloudService _cloudService;
        /// <summary>
        /// Per-test folder under the shared Workspace root, where Image writes its small upload
        /// files.
        /// </summary>
        private readonly string _folder = Workspace.NewFolder();

        public CloudServiceTests()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped right away so
            // that the Portal can listen on that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _portal = new Portal("http://127.0.0.1:" + port + "/");
            _portal.Start();
            // The client is given both of the portal's addresses, the accounts one and the API
            // one.
            _cloudService = new CloudService(_portal.AccountsUrl, _portal.ApiUrl);
        }

        public void Dispose()
        {
            _portal.Dispose();
        }

        private string Register(string email = Email)
        {
            int id;
            bool exists;
            _cloudService.CreateNewDoctor("Ann", "Lee", "123", email, Password, 0, out id, out exists);
            return (email + "+" + Password).CreateBase64();
        }

        /// <summary>
        /// Writes a seven-byte file and wraps it with a fixed patient, Jane Doe; those seven bytes
        /// are what the PDF check "7 bytes" later expects.
        /// </summary>
        private ZenvirioImage Image(string fileName)
        {
            var path = Path.Combine(_folder, fileName);
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
            return new ZenvirioImage { FileName = path, FirstName = "Jane", LastName = "Doe", DateOfBirth = "16.12.1979", Sex = "F" };
        }

        [Fact]
        public void CreateNewDoctor_NewEmailGetsANumberThenExists()
        {
            int id;
            bool exists;
            // A new email yields a positive id, exists false and a message naming that id.
            var message = _cloudService.CreateNewDoctor("Ann", "Lee", "123", Email, Password, 5, out id, out exists);
            Assert.True(id > 0);
            Assert.False(exists);
            Assert.Equal("User created with number " + id, message);

            // Same email with a different password still counts as existing: id -1 and a fixed
            // message, so the match is on the email.
            message = _cloudService.CreateNewDoctor("Ann", "Lee", "123", Email, "other", 0, out id, out exists);
            Assert.True(exists);
            Assert.Equal(-1, id);
            Assert.Equal("User already exists", message);
        }

        [Fact]
        public void Login_TrueOnlyForTheRightPassword()
        {
            // An address containing "+", the same character Register uses between email and
            // password in the token.
            const string email = "anna+work@clinic.test";
            Register(email);
            bool result;

            _cloudService.Login(email, Password, out result);
            Assert.True(result);

            var message = _cloudService.Login(email, "wrong", out result);
            Assert.False(result);
            // A wrong password gives false and a message that carries the 401 status code.
            Assert.Contains("401", message);
        }

        [Fact]
        public void Login2_KnownUserIsOkUnknownIsNotCreated()
        {
            Register();
            bool result;

            // Login2 maps the outcome to LoginStatus: a registered user gives userexists_ok with
            // result true, an unknown email gives user_not_created with false.
            Assert.Equal(LoginStatus.userexists_ok, _cloudService.Login2(Email, Password, out result));
            Assert.True(result);
            Assert.Equal(LoginStatus.user_not_created, _cloudService.Login2("nobody@example.com", Password, out result));
            Assert.False(result);
        }

        [Fact]
        public void UploadCase_UnpaidAccountGetsTheActivationUrl()
        {
            var token = Register();
            HttpWebResponse response;
            bool? isReady;
            string redirectUrl, transactionId, pdfUrl, activateUrl;

            // Without SetPaid the upload is answered 402, and activateUrl points at the plans
            // page, derived from AccountsUrl by replacing servlet/UserAccounts with plans?.
            _cloudService.UploadCase(token, Image("ceph.jpg"), out response, out isReady, out redirectUrl, out transactionId, out pdfUrl, out activateUrl);

            Assert.Equal(HttpStatusCode.PaymentRequired, response.StatusCode);
            Assert.StartsWith(_portal.AccountsUrl.Replace("servlet/UserAccounts", "plans?"), activateUrl);
            Assert.Null(transactionId);

            // An unknown token gets 401 and no activation URL, so activateUrl is only filled in
            // the payment case.
            _cloudService.UploadCase("bad-token", Image("ceph.jpg"), out response, out isReady, out redirectUrl, out transactionId, out pdfUrl, out activateUrl);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Null(activateUrl);
        }

        [Fact]
        public void PaidAccount_UploadCaseWaitsForAndFetchesTheAnalysis()
        {
            var token = Register();
            _portal.SetPaid(Email);
            HttpWebResponse response;
            bool? isReady;
            string redirectUrl, transactionId, pdfUrl, activateUrl;

            _cloudService.UploadCase(token, Image("ceph.jpg"), out response, out isReady, out redirectUrl, out transactionId, out pdfUrl, out activateUrl);
            Assert.False(string.IsNullOrEmpty(transactionId));
            // Right after upload the analysis is not ready, so isReady is false rather than null.
            Assert.False(isReady);
            Assert.Null(activateUrl);

            bool? ready = false;
            // Polls every 200 ms up to 50 times, about 10 seconds, stopping as soon as
            // CheckIfReady reports true.
            for (var i = 0; i < 50 && ready != true; i++)
            {
                Thread.Sleep(200);
                _cloudService.CheckIfReady(token, transactionId, out ready);
            }
            Assert.True(ready);

            string analysisUrl;
            _cloudService.GetCeph(token, transactionId, out analysisUrl);
            // The analysis URL lies under the portal's analysis/ path, derived from AccountsUrl
            // the same way as activateUrl.
            Assert.StartsWith(_portal.AccountsUrl.Replace("servlet/UserAccounts", "analysis/"), analysisUrl);

            string message;
            // The bytes are read as ASCII and checked for the PDF header and for the patient name
            // and the file name and size taken from the uploaded image.
            var pdf = Encoding.ASCII.GetString(_cloudService.DownloadAnalysis(analysisUrl, out message));
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("Patient: Jane Doe", pdf);
            Assert.Contains("File: ceph.jpg, 7 bytes", pdf);
        }

        [Fact]
        public void UploadData_ZipOfADicomBatchGetsItsTaskId()
        {
            var token = Register();
            _portal.SetPaid(Email);
            var batch = Workspace.NewFolder();
            File.WriteAllText(Path.Combine(batch, "1.dcm"), "dicom");
            var zip = batch + ".zip";
            // CreateFromDirectory stores 1.dcm at the archive root; the zip sits beside the folder
            // as <folder>.zip.
            ZipFile.CreateFromDirectory(batch, zip);
            // No birth date or sex is set on this image.
            var image = new ZenvirioImage { FileName = zip, FirstName = "Jane", LastName = "Doe" };
            HttpWebResponse response;
            bool? isReady;
            string redirectUrl, taskId;

            _cloudService.UploadData(token, image, out response, out isReady, out redirectUrl, out taskId);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.False(string.IsNullOrEmpty(taskId));
            bool? ready;
            // Right after the upload CheckIfReady answers "Empty result" for the task id while
            // still giving ready a value.
            Assert.Equal("Empty result", _cloudService.CheckIfReady(token, taskId, out ready));
            Assert.NotNull(ready);
        }

        [Fact]
        public void NewDoctorModel_TokenIsTheOneThePortalAcceptsAndOnlyEmailAndPasswordAreRequired()
        {
            // Only email and password are set; the upload below is accepted with model.Token, so
            // it matches the token Register builds.
            var model = new NewDoctorModel { Email = Email, Password = Password };
            Register();
            _portal.SetPaid(Email);
            HttpWebResponse response;
            bool? isReady;
            string redirectUrl, transactionId, pdfUrl, activateUrl;

            _cloudService.UploadCase(model.Token, Image("ceph.jpg"), out response, out isReady, out redirectUrl, out transactionId, out pdfUrl, out activateUrl);

            Assert.NotNull(transactionId);
            Assert.Null(model.Error);
            // Indexing an unset field such as Fname gives no error, so the names are optional.
            Assert.Null(model["Fname"]);
            // "doc@example", with no dot after the @, fails Email validation, and a model without
            // a password has a non-null Error.
            Assert.NotNull(new NewDoctorModel { Email = "doc@example", Password = Password }["Email"]);
            Assert.NotNull(new NewDoctorModel { Email = Email }.Error);
        }

        [Fact]
        public void UploadCase_ReportsAMissingFile()
        {
            HttpWebResponse response;
            bool? isReady;
            string redirectUrl, transactionId, pdfUrl, activateUrl;
            var missing = Path.Combine(_folder, "gone.jpg");

            // The missing file is reported in the returned message and response is left null.
            var message = _cloudService.UploadCase(Register(), new ZenvirioImage { FileName = missing }, out response, out isReady, out redirectUrl, out transactionId, out pdfUrl, out activateUrl);

            Assert.Equal("File " + missing + " does not exist", message);
            Assert.Null(response);
        }
    }
}
