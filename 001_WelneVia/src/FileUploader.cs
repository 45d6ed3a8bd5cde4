/*
 * Builds a multipart/form-data body in memory, then sends it with HttpWebRequest and returns the
 * response. Each dictionary entry becomes one part. A FileParameter value supplies the bytes, file
 * name and content type of a file part, and any other value is turned into text. The whole body is
 * built before the request is created, so ContentLength can be set exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WelneVia
{
    /// <summary>
    /// Posts form fields and files as multipart/form-data.
    /// </summary>
    public static class FileUploader
    {
        public class FileParameter
        {
            public byte[] File { get; private set; }
            public string FileName { get; private set; }
            public string ContentType { get; private set; }

            public FileParameter(byte[] file, string fileName, string contentType = null)
            {
                File = file;
                FileName = fileName;
                // A null content type falls back to the generic binary type, so the file part
                // always has a Content-Type header.
                ContentType = contentType ?? "application/octet-stream";
            }
        }

        /// <summary>
        /// Each entry becomes a form field, or a file part when its value is a FileParameter. An
        /// HTTP error status throws WebException, with the response attached.
        /// </summary>
        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters)
        {
            // A new GUID in "N" format is 32 hex digits, so a clash with the data is unlikely. The
            // same string marks each part, the closing line and the request's Content-Type header.
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            byte[] body;
            using (var stream = new MemoryStream())
            {
                foreach (var parameter in postParameters)
                {
                    var file = parameter.Value as FileParameter;
                    // For a field "a" with value 1, the part reads "--B\r\nContent-Disposition:
                    // form-data; name=\"a\"\r\n\r\n1". A null value gives an empty string through
                    // Convert.ToString. A file header ends with the blank line, and the raw bytes
                    // follow it.
                    var header = file == null
                        ? string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", boundary, parameter.Key, Convert.ToString(parameter.Value))
                        : string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n", boundary, parameter.Key, file.FileName, file.ContentType);
                    Write(stream, header);
                    if (file != null)
                    {
                        stream.Write(file.File, 0, file.File.Length);
                    }
                    // This CRLF ends the part's content before the next delimiter.
                    Write(stream, "\r\n");
                }
                // A trailing "--" after the boundary marks the end of the body.
                Write(stream, "--" + boundary + "--\r\n");
                body = stream.ToArray();
            }

            var request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = userAgent;
            request.ContentLength = body.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            return (HttpWebResponse)request.GetResponse();
        }

        private static void Write(Stream stream, string text)
        {
            // Every header and value is sent as UTF-8, including non-ASCII names and file names.
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
