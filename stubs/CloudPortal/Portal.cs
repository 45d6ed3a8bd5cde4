// Stand-in for the cloud portal (accounts, sign-in, billing plans and the analysis service), which
// can't be had here: an HttpListener server on this machine that answers what CloudService sends,
// keeping accounts and tasks in memory. Billing answers unpaid: every account starts unpaid, and
// only an in-process caller's SetPaid marks one paid.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace CloudPortal
{
    public class Portal : IDisposable
    {
        private const int AnalysisDelayMs = 1000;

        private class Account
        {
            public int Id;
            public string Email;
            public string PasswordMD5;
            public bool Paid;
        }

        private class AnalysisTask
        {
            public int Id;
            public Account Owner;
            public byte[] Pdf;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly string _prefixPath;
        private readonly List<Account> _accounts = new List<Account>();
        private readonly List<AnalysisTask> _tasks = new List<AnalysisTask>();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly Encoding _latin1 = Encoding.GetEncoding(28591);

        public Portal(string prefix)
        {
            _prefix = prefix;
            _prefixPath = new Uri(prefix).AbsolutePath;
            _listener.Prefixes.Add(prefix);
        }

        public string AccountsUrl => _prefix + "portal/servlet/UserAccounts";

        public string ApiUrl => _prefix + "portal/servlet/AlgoServiceApi";

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "Cloud portal" }.Start();
        }

        public void SetPaid(string email)
        {
            lock (_accounts)
            {
                _accounts.Single(a => a.Email == email).Paid = true;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var files = new Dictionary<string, Tuple<string, int>>();
                var form = ReadForm(context.Request, files);
                var path = context.Request.Url.AbsolutePath.Substring(_prefixPath.Length);
                if (path == "portal/servlet/UserAccounts")
                {
                    UserAccounts(response, context.Request.HttpMethod == "POST" ? form : context.Request.QueryString);
                }
                else if (path == "portal/email_pass_status.jsp")
                {
                    var ok = Authenticate(form["authToken"]) != null;
                    Json(response, ok ? 200 : 401, new { status = ok ? "userexists_ok" : "user_not_created" });
                }
                else if (path == "portal/servlet/AlgoServiceApi" || path.StartsWith("portal/dicomTasks/upload"))
                {
                    AlgoService(response, path.StartsWith("portal/dicomTasks") ? "dicomTasks" : form["action"], form, files);
                }
                else if (path.StartsWith("portal/analysis/"))
                {
                    var task = FindTask(null, path.Substring("portal/analysis/".Length).Replace(".pdf", ""));
                    if (task?.Pdf == null)
                    {
                        Json(response, 404, new { message = "No such analysis" });
                        return;
                    }
                    response.ContentType = "application/pdf";
                    response.OutputStream.Write(task.Pdf, 0, task.Pdf.Length);
                    response.Close();
                }
                else
                {
                    Json(response, 404, new { message = "Not found" });
                }
            }
            catch (Exception ex)
            {
                Json(response, 500, new { message = ex.Message });
            }
        }

        private void UserAccounts(HttpListenerResponse response, NameValueCollection values)
        {
            var account = FindAccount(values["email"] ?? values["user"]);
            if (values["action"] == "insertNewDoc")
            {
                if (account != null)
                {
                    Json(response, 200, new { user_already_exists = true });
                    return;
                }
                lock (_accounts)
                {
                    account = new Account { Id = _accounts.Count + 1, Email = values["email"], PasswordMD5 = values["password"] };
                    _accounts.Add(account);
                }
                Json(response, 200, new { brilavoId = account.Id });
            }
            else if (values["action"] == "login" && account != null && account.PasswordMD5 == values["password"])
            {
                Json(response, 200, new { brilavoId = account.Id });
            }
            else
            {
                Json(response, 401, new { message = "Wrong user or password" });
            }
        }

        private void AlgoService(HttpListenerResponse response, string action, NameValueCollection form, Dictionary<string, Tuple<string, int>> files)
        {
            var account = Authenticate(form["authToken"]);
            if (account == null)
            {
                Json(response, 401, new { message = "The authToken is not valid" });
                return;
            }

            if (action == "doAlgoCephV2" || action == "dicomTasks")
            {
                if (!account.Paid)
                {
                    Json(response, 402, new { plan_update_url = _prefix + "portal/plans?email=" + Uri.EscapeDataString(account.Email) });
                    return;
                }
                var file = files.Values.FirstOrDefault();
                if (file == null)
                {
                    Json(response, 400, new { message = "No file was uploaded" });
                    return;
                }
                var task = new AnalysisTask { Owner = account };
                lock (_tasks)
                {
                    task.Id = _tasks.Count + 1;
                    _tasks.Add(task);
                }
                var lines = new[] { "Cephalometric analysis", "Patient: " + (form["firstName"] + " " + form["lastName"]).Trim(), string.Format("File: {0}, {1} bytes", file.Item1, file.Item2) };
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(AnalysisDelayMs);
                    task.Pdf = AnalysisPdf.Create(lines);
                });
                Json(response, 200, action == "dicomTasks"
                    ? (object)new { dicomTaskId = task.Id, isCreated = false }
                    : new { transactionId = task.Id, isCreated = false });
                return;
            }

            var found = FindTask(account, form["transactionId"]);
            if (found == null)
            {
                Json(response, 404, new { message = "No such task" });
            }
            else if (action == "isCephReady")
            {
                Json(response, 200, new { isCreated = found.Pdf != null });
            }
            else if (action == "getCeph")
            {
                response.Redirect(_prefix + "portal/analysis/" + found.Id + ".pdf");
                response.Close();
            }
            else
            {
                Json(response, 400, new { message = "Unknown action" });
            }
        }

        private Account FindAccount(string email)
        {
            lock (_accounts)
            {
                return _accounts.FirstOrDefault(a => a.Email == email);
            }
        }

        /// <summary>
        /// The task of that id, when the account owns it; a null account matches any owner.
        /// </summary>
        private AnalysisTask FindTask(Account owner, string id)
        {
            lock (_tasks)
            {
                return _tasks.FirstOrDefault(t => t.Id.ToString() == id && (owner == null || t.Owner == owner));
            }
        }

        /// <summary>
        /// The token is Base64 of e-mail, "+" and the plain password, whose MD5 the account keeps.
        /// </summary>
        private Account Authenticate(string token)
        {
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(token ?? string.Empty));
            }
            catch (FormatException)
            {
                return null;
            }

            lock (_accounts)
            {
                return _accounts.FirstOrDefault(a => decoded.StartsWith(a.Email + "+") && MD5Hex(decoded.Substring(a.Email.Length + 1)) == a.PasswordMD5);
            }
        }

        private static string MD5Hex(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Fields of a url-encoded or multipart/form-data body; a multipart file part goes into
        /// files as its file name and byte count.
        /// </summary>
        private NameValueCollection ReadForm(HttpListenerRequest request, Dictionary<string, Tuple<string, int>> files)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, _latin1))
            {
                body = reader.ReadToEnd();
            }

            var contentType = request.ContentType ?? string.Empty;
            if (!contentType.StartsWith("multipart/form-data"))
            {
                return HttpUtility.ParseQueryString(body, Encoding.UTF8);
            }

            var form = new NameValueCollection();
            var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length).Trim('"');
            foreach (var part in body.Split(new[] { boundary }, StringSplitOptions.None).Skip(1))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0)
                {
                    continue;
                }
                var headers = part.Substring(0, headerEnd);
                var content = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                var name = Regex.Match(headers, "[; ]name=\"([^\"]*)\"").Groups[1].Value;
                var fileName = Regex.Match(headers, "filename=\"([^\"]*)\"");
                if (fileName.Success)
                {
                    files[name] = Tuple.Create(fileName.Groups[1].Value, content.Length);
                }
                else
                {
                    form[name] = Encoding.UTF8.GetString(_latin1.GetBytes(content));
                }
            }
            return form;
        }

        private void Json(HttpListenerResponse response, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
