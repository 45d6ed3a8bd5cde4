/*
 * Wraps the remote analysis service's HTTP endpoints: creating an account, two kinds of login,
 * uploading an image case or a data file or zip, polling readiness, fetching a result redirect,
 * and downloading the finished analysis. The constructor fixes the endpoint URLs, partner id, api
 * key and source once, and every method reads them. Each call opens its own WebClient or multipart
 * POST and parses the JSON reply into a dictionary. Results come back as a message plus out
 * parameters. HTTP errors are caught, and their response bodies are appended to the message and
 * logged, so failures reach callers as text rather than exceptions. The transaction id that an
 * upload reports is the value that CheckIfReady and GetCeph take.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace WelneVia
{
    public class CloudService
    {
        public const string SERVICE_NAME = "BrilaVo";
        private string _accountsUrl = "https://cloud.analysis.example/portal/servlet/UserAccounts";
        private string _apiUrl = @"https://cloud.analysis.example/portal/servlet/AlgoServiceApi";
        /// <summary>
        /// Stays empty unless the constructor gets a non-blank key, and only CreateNewDoctor sends
        /// it.
        /// </summary>
        private string _api_key = "";
        /// <summary>
        /// Sent as partner_id by CreateNewDoctor and UploadCase; defaults to 1 when the constructor
        /// gets null.
        /// </summary>
        private int _partner_id = 1;
        private int _utype = 1;
        /// <summary>
        /// Only Login2 sends this value, as its "source" field.
        /// </summary>
        private string _source = string.Empty;
        /// <summary>
        /// These four defaults are rebuilt from the api URL whenever the constructor receives one,
        /// so they always share its base.
        /// </summary>
        private string _login2Url = @"https://cloud.analysis.example/portal/email_pass_status.jsp";
        private string _uploadFileUrl = "https://cloud.analysis.example/portal/dicomTasks/uploadFile";
        private string _uploadZipUrl = "https://cloud.analysis.example/portal/dicomTasks/uploadZip";
        private string _uploadDirUrl = "https://cloud.analysis.example/portal/dicomTasks/uploadDir";
        /// <summary>
        /// One serializer instance is reused by every parse on this object.
        /// </summary>
        private JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Each action constant is sent as the "action" form field, which tells the endpoint which
        /// operation to run.
        /// </summary>
        private const string _insertAction = "insertNewDoc";
        private const string _loginAction = "login";
        private const string _uploadAction = "doAlgoCephV2";
        private const string _isReadyAction = "isCephReady";
        private const string _getCephAction = "getCeph";
        /// <summary>
        /// Sent with every Login2 request as billingPlanId.
        /// </summary>
        private const string _billingPlanId = "trial_plan_bridge";
        public string AccountsUrl { get { return _accountsUrl; } }
        public int PartnerId { get { return _partner_id; } }
        public string Source { get { return _source; } }

        /// <summary>
        /// Each null or blank argument keeps its field default. partner_id is tested against null
        /// rather than blankness, so an explicit 0 replaces the default 1.
        /// </summary>
        public CloudService(string accountsUrl = null, string apiUrl = null, string api_key = null,
            int? partner_id = null, string source = null)
        {
            //for .NET4.5
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                    System.Net.SecurityProtocolType.Tls11 |
                    System.Net.SecurityProtocolType.Tls12;

            // Overriding accountsUrl only changes CreateNewDoctor and Login; the upload and login2
            // addresses follow apiUrl alone.
            if (!string.IsNullOrWhiteSpace(accountsUrl))
            {
                _accountsUrl = accountsUrl;
            }
            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                _apiUrl = apiUrl;
                // An api URL ending in /portal/servlet/AlgoServiceApi becomes one ending in
                // /portal after the Replace and Trim('/'), and the suffixes below are appended to
                // that. If the segment is absent, Replace changes nothing and the suffixes go onto
                // the full api URL.
                var urlPart = _apiUrl.Replace("servlet/AlgoServiceApi", "").Trim('/');
                _uploadFileUrl = urlPart + @"/dicomTasks/uploadFile";
                _uploadZipUrl = urlPart + @"/dicomTasks/uploadZip";
                _uploadDirUrl = urlPart + @"/dicomTasks/uploadDir";
                _login2Url = urlPart + @"/email_pass_status.jsp";
            }
            if (!string.IsNullOrWhiteSpace(api_key))
            {
                _api_key = api_key;
            }
            if (partner_id != null)
            {
                _partner_id = partner_id.Value;
            }
            if (!string.IsNullOrWhiteSpace(source))
            {
                _source = source;
            }
        }

        /// <summary>
        /// Registers an account by form POST to the accounts URL. The returned string summarises
        /// the outcome, while brilavoId and alreadyExists carry the parsed fields (-1 and false
        /// when absent or on any failure).
        /// </summary>
        public string CreateNewDoctor(string fname, string lname, string phone, string email,
            string password, int credits, out int brilavoId, out bool alreadyExists)
        {
            string message = "Empty result";
            brilavoId = -1;
            alreadyExists = false;
            try
            {
                using (var client = new WebClient())
                {
                    var collection = new System.Collections.Specialized.NameValueCollection();
                    collection.Add("fname", fname);
                    collection.Add("lname", lname);
                    collection.Add("phone", phone);
                    collection.Add("email", email);
                    // The password leaves this method only as the string that CreateMD5 returns
                    // for it.
                    var passwordMD5 = password.CreateMD5();
                    collection.Add("password", passwordMD5);
                    // Credits of 0 or less are omitted entirely rather than sent as a number.
                    if (credits > 0)
                    {
                        collection.Add("credits", credits.ToString());
                    }
                    collection.Add("partner_id", _partner_id.ToString());
                    collection.Add("utype", _utype.ToString());
                    collection.Add("api_key", _api_key);
                    collection.Add("action", _insertAction);

                    // UploadValues sends the fields form-url-encoded; an error status throws
                    // WebException, which is handled in the first catch.
                    var responseBytes = client.UploadValues(_accountsUrl, "POST", collection);
                    var responseMessage = System.Text.Encoding.UTF8.GetString(responseBytes);
                    var resultDictionary = _serializer.Deserialize<Dictionary<string, object>>(responseMessage);
                    if (resultDictionary != null)
                    {
                        // Convert.ToBoolean accepts either a JSON true/false or a "true"/"false"
                        // string here.
                        alreadyExists = resultDictionary.ContainsKey("user_already_exists") ?
                            Convert.ToBoolean(resultDictionary["user_already_exists"]) : false;
                        // A reply without brilavoId keeps -1, which the branch below reports as a
                        // failed creation unless the user already existed.
                        brilavoId = resultDictionary.ContainsKey("brilavoId") ?
                            Convert.ToInt32(resultDictionary["brilavoId"]) : -1;
                        if (alreadyExists)
                        {
                            message = "User already exists";
                        }
                        else if (brilavoId == -1)
                        {
                            message = "User was not created. Other failure.";
                        }
                        else
                        {
                            message = string.Format("User created with number {0}", brilavoId);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(responseMessage))
                    {
                        message = responseMessage;
                    }
                }
            }
            catch (WebException wex)
            {
                // The error response body usually explains the rejection, so it is read fully and
                // appended to the exception message.
                var webResponse = wex.Response;
                message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();
                        message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("CreateNewDoctor error: {0}\n{1}", message, wex));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LogHelper.LogMessageWithDate(string.Format("CreateNewDoctor error: \n{0}", ex));
            }
            return message;
        }

        /// <summary>
        /// Logs in by GET to the accounts URL. result becomes true whenever the request completes
        /// without an exception; the response body is only logged, never inspected.
        /// </summary>
        public string Login(string user, string password, out bool result)
        {
            result = false;
            string message = "Empty result";
            try
            {
                // CustomWebClient does not follow redirects, so a redirect answer counts as a
                // completed request here.
                using (var client = new CustomWebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    var passwordMD5 = password.CreateMD5();
                    // The user name is URI-escaped; the CreateMD5 output is appended as returned.
                    var getUrl = _accountsUrl + "?action=" + _loginAction + "&user=" + Uri.EscapeDataString(user) + "&password=" + passwordMD5;
                    var responseString = client.DownloadString(getUrl);

                    message = "User successfully logged in";
                    result = true;
                    LogHelper.LogMessageWithDate("Login response: \n" + responseString);
                }
            }
            catch (WebException wex)
            {
                var webResponse = wex.Response;
                message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();
                        message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("Login error: {0} \n{1}", message, wex));
            }
            catch (Exception ex)
            {
                LogHelper.LogMessageWithDate(string.Format("Login error: \n{0}", ex));
            }
            return message;
        }

        /// <summary>
        /// Posts an auth token to the login2 address and maps the reply's "status" text onto
        /// LoginStatus. A request that fails before any status is parsed returns user_not_created
        /// with result false.
        /// </summary>
        public LoginStatus Login2(string user, string password, out bool result)
        {
            result = false;
            LoginStatus status = LoginStatus.user_not_created;
            try
            {
                using (var client = new CustomWebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    // The token is the user and password joined with '+' and passed through
                    // CreateBase64.
                    var base64String = (user + "+" + password).CreateBase64();

                    var collection = new System.Collections.Specialized.NameValueCollection();
                    collection.Add("authToken", base64String);
                    collection.Add("billingPlanId", _billingPlanId);
                    collection.Add("source", _source);
                    var responseBytes = client.UploadValues(_login2Url, "POST", collection);
                    var responseMessage = System.Text.Encoding.UTF8.GetString(responseBytes);
                    LogHelper.LogMessageWithDate(string.Format("Login2 response: \n{0}\nStatus code: {1}", responseMessage, client.StatusCode));
                    // These are set before parsing, so a successful POST whose body lacks a
                    // "status" key still reports userexists_ok and true.
                    status = LoginStatus.userexists_ok;
                    result = true;
                    var resultDictionary = _serializer.Deserialize<Dictionary<string, object>>(responseMessage);
                    if (resultDictionary != null && resultDictionary.ContainsKey("status") && resultDictionary["status"] != null)
                    {
                        // The parse ignores case, so "USEREXISTS_OK" and "userexists_ok" map to
                        // the same member.
                        status = (LoginStatus)Enum.Parse(typeof(LoginStatus), resultDictionary["status"].ToString(), true);
                    }                    
                }
            }
            catch (WebException wex)
            {
                var webResponse = wex.Response;
                string message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();
                        // Error bodies may still carry a status such as a rejection code. Parse
                        // failures are swallowed so the status stays at its default and the body
                        // is still appended below.
                        try
                        {
                            var resultDictionary = _serializer.Deserialize<Dictionary<string, object>>(text);
                            if (resultDictionary != null && resultDictionary.ContainsKey("status") && resultDictionary["status"] != null)
                            {
                                status = (LoginStatus)Enum.Parse(typeof(LoginStatus), resultDictionary["status"].ToString(), true);
                            }
                        }
                        catch (Exception)
                        { }
                        message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("Login2 error: {0} \n{1}", message, wex));
            }
            catch (Exception ex)
            {
                LogHelper.LogMessageWithDate(string.Format("Login2 error: \n{0}", ex));
            }
            return status;
        }

        /// <summary>
        /// Sends one image with patient fields as a multipart POST to the api URL. On a parsed
        /// reply the returned message keeps its initial text, so callers read the outcome from the
        /// out parameters: pdfUrl, redirectUrl, transactionId, and isReady. When an error reply
        /// names an upgrade page, it comes back through activateUrl.
        /// </summary>
        public string UploadCase(string authToken, IUploadImage uploadImage,
            out HttpWebResponse response, out bool? isReady, out string redirectUrl, out string transactionId, out string pdfUrl, out string activateUrl)
        {
            string message = "Empty response. Unknown result.";
            response = null;
            redirectUrl = transactionId = pdfUrl = null;
            isReady = null;
            activateUrl = null;
            // A null uploadImage also lands here, and the message then shows an empty file name.
            if (string.IsNullOrWhiteSpace(uploadImage?.FileName) || !File.Exists(uploadImage.FileName))
            {
                return string.Format("File {0} does not exist", uploadImage?.FileName);
            }
            try
            {
                byte[] file_data = null;
                var fileName = Path.GetFileName(uploadImage.FileName);
                var ext = Path.GetExtension(uploadImage?.FileName);
                // The whole file is read into memory with a single Read call sized to the stream
                // length.
                using (FileStream fs = new FileStream(uploadImage?.FileName, FileMode.Open, FileAccess.Read))
                {
                    file_data = new byte[fs.Length];
                    fs.Read(file_data, 0, file_data.Length);
                    fs.Close();
                }
                // Dates with a year of 1900 or earlier, such as an unset DateTime with year 1,
                // fall back to the current time.
                var cephDate = uploadImage.CephDate.Year > 1900 ? uploadImage.CephDate : DateTime.Now;
                var formData = new Dictionary<string, object>
                {
                    { "action", _uploadAction },
                    { "firstName", uploadImage.FirstName ?? "" },
                    { "lastName", uploadImage.LastName ?? "" },
                    { "age", uploadImage.Age },
                    { "gender", uploadImage.Gender },
                    { "cephDate", cephDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) },
                    { "authToken", authToken},
                    { "partner_id", _partner_id},
                    { "name", uploadImage.FullName ?? ""},
            };
                if (!string.IsNullOrWhiteSpace(uploadImage.ID))
                {
                    formData.Add("ext_patient_id", uploadImage.ID);
                }
                // The content type comes from the extension: "scan.PNG" gives "image/PNG", and a
                // file without an extension gives "image/".
                formData.Add("cephFile", new FileUploader.FileParameter(file_data,
                    fileName, "image/" + ext.TrimStart('.')));

                var userAgent = CustomWebClient.DefaultUserAgent;
                response = FileUploader.MultipartFormDataPost(_apiUrl, userAgent, formData);
                LogHelper.LogMessageWithDate(string.Format("UploadCase response status code: {0}", response.StatusCode));
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseString = reader.ReadToEnd();
                    // The response is closed once its body is read; the HttpWebResponse handed
                    // back through the out parameter is only useful for status and headers.
                    response.Close();
                    try
                    {
                        var resultDictionary = _serializer.Deserialize<Dictionary<string, object>>(responseString);
                        if (resultDictionary != null)
                        {
                            // The keys are checked in a fixed order, pdf_url before url before
                            // transactionId, so a reply carrying several only sets the outputs for
                            // the first.
                            if (resultDictionary.ContainsKey("pdf_url") && resultDictionary["pdf_url"] != null)
                            {
                                pdfUrl = resultDictionary["pdf_url"].ToString();
                                isReady = true;
                            }
                            else if (resultDictionary.ContainsKey("url") && resultDictionary["url"] != null)
                            {
                                redirectUrl = resultDictionary["url"].ToString();
                                var uri = new Uri(redirectUrl);
                                // For a redirect such as …?algo_transaction_id=42, the transaction
                                // id becomes "42". It is null when the query lacks that key.
                                transactionId = HttpUtility.ParseQueryString(uri.Query).Get("algo_transaction_id");
                                isReady = true;
                            }                            
                            else if (resultDictionary.ContainsKey("transactionId") && resultDictionary["transactionId"] != null)
                            {
                                transactionId = resultDictionary["transactionId"].ToString();
                                // A transactionId reply without isCreated leaves isReady null,
                                // meaning unknown.
                                if (resultDictionary != null && resultDictionary.ContainsKey("isCreated"))
                                {
                                    isReady = Convert.ToBoolean(resultDictionary["isCreated"]);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A body that is not JSON becomes the returned message instead of the
                        // placeholder text.
                        message = responseString;
                    }
                }
            }
            catch (WebException wex)
            {
                var webResponse = wex.Response;
                // On an HTTP error the caller receives the error response, so its status code is
                // available. A failure without a response leaves this null.
                response = webResponse as HttpWebResponse;
                message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();

                        try
                        {
                            var resultDictionary = _serializer.Deserialize<Dictionary<string, object>>(text);
                            if (resultDictionary != null)
                            {
                                if (resultDictionary.ContainsKey("plan_update_url") && resultDictionary["plan_update_url"] != null)
                                {
                                    activateUrl = resultDictionary["plan_update_url"].ToString();
                                }
                                else if (resultDictionary.ContainsKey("message") && resultDictionary["message"] != null)
                                {
                                    // Without plan_update_url, any text from the first "http" to
                                    // the end of the message is taken as the activation link. Text
                                    // before it is dropped.
                                    var indexOfUrl = resultDictionary["message"].ToString().IndexOf("http");
                                    if (indexOfUrl >= 0)
                                    {
                                        activateUrl = resultDictionary["message"].ToString().Substring(indexOfUrl);
                                    }
                                }
                            }
                        }
                        catch
                        {}

                            message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("UploadCase error: {0}\n{1}", message, wex));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LogHelper.LogMessageWithDate(string.Format("UploadCase error: \n{0}", ex));
            }
            return message;
        }

        /// <summary>
        /// Uploads a data file to the file or zip upload address as multipart form data. Its
        /// outputs mirror UploadCase, but it has no pdf or activation results and adds a
        /// dicomTaskId fallback. A missing file returns "Empty result" before any request.
        /// </summary>
        public string UploadData(string authToken, IUploadImage uploadImage,
            out HttpWebResponse response, out bool? isReady, out string redirectUrl, out string transactionId)
        {
            string message = "Empty result";
            response = null;
            redirectUrl = transactionId = null;
            isReady = null;
            if (string.IsNullOrWhiteSpace(uploadImage?.FileName) || !File.Exists(uploadImage.FileName))
            {
                return message;
            }
            try
            {
                var uploadUrl = _uploadFileUrl;
                byte[] file_data = null;
                var fileName = Path.GetFileName(uploadImage.FileName);
                // Contains rather than equality is used, so any extension containing "zip", in any
                // case, picks the zip endpoint.
                if (Path.GetExtension(uploadImage.FileName).ToLowerInvariant().Contains("zip"))
                {
                    uploadUrl = _uploadZipUrl;
                }
                using (FileStream fs = new FileStream(uploadImage.FileName, FileMode.Open, FileAccess.Read))
                {
                    file_data = new byte[fs.Length];
                    fs.Read(file_data, 0, file_data.Length);
                    fs.Close();
                }

                // Unlike UploadCase, null names and the cephDate are sent as they are, with no
                // substitution.
                var formData = new Dictionary<string, object>
            {
                { "authToken", authToken },
                { "firstName", uploadImage.FirstName },
                { "lastName", uploadImage.LastName },
                { "age", uploadImage.Age },
                { "gender", uploadImage.Gender },
                { "IsNew", true },
                { "cephDate", uploadImage.CephDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) },
                { "txN", "null" },
                { "txGn", "null" },
                { "MODEL_DISK", "null" },
                { "C_OF_SPEE", "null" },
                { "owner", 1 },
            };
                if (!string.IsNullOrWhiteSpace(uploadImage.ID))
                {
                    formData.Add("ext_patient_id", uploadImage.ID);
                }

                formData.Add("file_data", new FileUploader.FileParameter(file_data,
                    fileName));

                var userAgent = CustomWebClient.DefaultUserAgent;
                response = FileUploader.MultipartFormDataPost(uploadUrl, userAgent, formData);
                LogHelper.LogMessageWithDate(string.Format("UploadData response status code: {0}", response.StatusCode));
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseString = reader.ReadToEnd();
                    response.Close();
                    // There is no inner try here, so a non-JSON body goes to the general catch and
                    // the returned message becomes the exception text.
                    var resultDictionary = _serializer.Deserialize<Dictionary<string, object>>(responseString);
                    if (resultDictionary != null)
                    {
                        // The precedence is url, then transactionId, then dicomTaskId. Whichever
                        // is found first fills transactionId.
                        if (resultDictionary.ContainsKey("url") && resultDictionary["url"] != null)
                        {
                            redirectUrl = resultDictionary["url"].ToString();
                            var uri = new Uri(redirectUrl);
                            transactionId = HttpUtility.ParseQueryString(uri.Query).Get("algo_transaction_id");
                            isReady = true;
                        }
                        else if (resultDictionary.ContainsKey("transactionId") && resultDictionary["transactionId"] != null)
                        {
                            transactionId = resultDictionary["transactionId"].ToString();
                            if (resultDictionary != null && resultDictionary.ContainsKey("isCreated"))
                            {
                                isReady = Convert.ToBoolean(resultDictionary["isCreated"]);
                            }
                        }
                        else if (resultDictionary.ContainsKey("dicomTaskId") && resultDictionary["dicomTaskId"] != null)
                        {
                            transactionId = resultDictionary["dicomTaskId"].ToString();
                            if (resultDictionary != null && resultDictionary.ContainsKey("isCreated"))
                            {
                                isReady = Convert.ToBoolean(resultDictionary["isCreated"]);
                            }
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                var webResponse = wex.Response;
                response = webResponse as HttpWebResponse;
                message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();
                        message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("UploadData error: {0}\n{1}", message, wex));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LogHelper.LogMessageWithDate(string.Format("UploadData error: \n{0}", ex));
            }
            return message;
        }

        /// <summary>
        /// Polls the api URL with the isCreated action for a transaction id. isReady reflects
        /// isCreated when present, and otherwise stays null with the raw reply returned as the
        /// message.
        /// </summary>
        public string CheckIfReady(string authToken, string transactionId, out bool? isReady)
        {
            isReady = null;
            string message = "Empty result";
            try
            {
                using (var client = new CustomWebClient())
                {
                    var collection = new System.Collections.Specialized.NameValueCollection();
                    collection.Add("authToken", authToken);
                    collection.Add("transactionId", transactionId);
                    collection.Add("action", _isReadyAction);
                    var responseBytes = client.UploadValues(_apiUrl, "POST", collection);
                    var responseMessage = System.Text.Encoding.UTF8.GetString(responseBytes);
                    LogHelper.LogMessageWithDate(string.Format("CheckIfReady response status code: {0}", client.StatusCode));
                    var resultDictionary = _serializer.Deserialize<Dictionary<string, object>>(responseMessage);
                    if (resultDictionary != null && resultDictionary.ContainsKey("isCreated"))
                    {
                        isReady = Convert.ToBoolean(resultDictionary["isCreated"]);
                    }
                    else if (!string.IsNullOrWhiteSpace(responseMessage))
                    {
                        message = responseMessage;
                    }
                }
            }
            catch (WebException wex)
            {
                var webResponse = wex.Response;
                message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();
                        message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("CheckIfReady error: {0} \n{1}", message, wex));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LogHelper.LogMessageWithDate(string.Format("CheckIfReady error: \n{0}", ex));
            }
            return message;
        }

        /// <summary>
        /// Asks the api URL for a result and returns its address through redirectUrl. The address
        /// is taken from the Location header, which CustomWebClient exposes because it does not
        /// follow redirects.
        /// </summary>
        public string GetCeph(string authToken, string transactionId, out string redirectUrl)
        {
            redirectUrl = null;
            string message = "Empty result";
            try
            {
                using (var client = new CustomWebClient())
                {
                    var collection = new System.Collections.Specialized.NameValueCollection();
                    collection.Add("authToken", authToken);
                    collection.Add("transactionId", transactionId);
                    collection.Add("action", _getCephAction);
                    var responseBytes = client.UploadValues(_apiUrl, "POST", collection);
                    var responseString = System.Text.Encoding.UTF8.GetString(responseBytes);
                    LogHelper.LogMessageWithDate(string.Format("GetCeph response status code: {0}", client.StatusCode));
                    redirectUrl = client.RedirectUrl;
                    // Without a Location header, the body is the only information, so it becomes
                    // the message.
                    if (string.IsNullOrWhiteSpace(redirectUrl))
                    {
                        message = responseString;
                    }
                }
            }
            catch (WebException wex)
            {
                var webResponse = wex.Response;
                message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();
                        message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("GetCeph error: {0}\n{1}", message, wex));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LogHelper.LogMessageWithDate(string.Format("GetCeph error: \n{0}", ex));
            }
            return message;
        }

        /// <summary>
        /// Downloads the bytes at analysisUrl. On failure it returns null and explains why in
        /// message, and on success message is empty.
        /// </summary>
        public byte[] DownloadAnalysis(string analysisUrl, out string message)
        {
            byte[] result = null;
            message = string.Empty;
            try
            {
                using (var client = new CustomWebClient())
                {
                    result = client.DownloadData(analysisUrl);
                    LogHelper.LogMessageWithDate(string.Format("DownloadAnalysis from url {0} response status code: {1}", analysisUrl, client.StatusCode));

                }
            }
            catch (WebException wex)
            {
                var webResponse = wex.Response;
                message = wex.Message;
                if (webResponse != null)
                {
                    using (var data = webResponse.GetResponseStream())
                    {
                        var text = new StreamReader(data, Encoding.GetEncoding("utf-8")).ReadToEnd();
                        message += "\n " + text;
                    }
                }
                LogHelper.LogMessageWithDate(string.Format("DownloadAnalysis from url {0} error: {1}\n{2}", analysisUrl, message, wex));
            }
            catch (Exception ex)
            {
                message = ex.Message;
                LogHelper.LogMessageWithDate(string.Format("DownloadAnalysis from url {0} error: \n{1}", analysisUrl, ex));
            }
            return result;
        }
    }
}
