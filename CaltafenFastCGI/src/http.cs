/*
 * Parses raw request parts into the case-insensitive dictionaries RequestHandler builds: cookie
 * headers, URL-encoded query or form strings, and multipart bodies. Uploaded files from multipart
 * bodies are copied to temporary files that RequestHandler deletes after responding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HttpMultipartParser;
using System.Web;

namespace CaltafenFastCGI
{
    public class http
    {
        //parse cookies header
        public static void parseCookies(string requestHeader, Dictionary<string, object> Cookies)
        {
            if (string.IsNullOrWhiteSpace(requestHeader)) return;
            foreach (String cookie in requestHeader.Split(';'))
            {
                try
                {
                    // The name is trimmed, and the value is everything after the first '=',
                    // neither trimmed nor URL-decoded: "a=1; b=x=y" gives a="1" and b="x=y". A
                    // pair without '=' throws and is skipped.
                    Cookies[cookie.Split('=')[0].Trim()] = cookie.Split('=', 2)[1];
                }
                catch { }
            }
        }

        /// <summary>
        /// Keys and values are URL-decoded, so "q=a%20b&amp;x=1" gives q="a b" and x="1".
        /// </summary>
        public static void ParseQueryString(string querystring, Dictionary<string, object> Get)
        {
            if (!string.IsNullOrWhiteSpace(querystring))
            {
                foreach (String field in querystring.Split('&'))
                {
                    try
                    {
                        string[] pair = field.Split('=', 2);
                        // Splits on the first '=' only, so a value holding '=' stays whole; a
                        // field with no '=' throws and is skipped. A repeated key keeps the last
                        // value.
                        Get[HttpUtility.UrlDecode(pair[0])] = HttpUtility.UrlDecode(pair[1]);
                    }
                    catch { }
                }
            }
        }

        //parse multi part form data
        public static void parseMultipart(Dictionary<string, object> http_request, byte[] data)
        {
            var form = MultipartFormDataParser.Parse(new MemoryStream(data));
            foreach (ParameterPart parameter in form.Parameters)
            {
                // "post" is created only when at least one plain field exists, and a repeated
                // field name keeps the last value.
                if (!http_request.ContainsKey("post")) http_request["post"] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (http_request["post"] == null) http_request["post"] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                ((IDictionary<string, object>)http_request["post"])[parameter.Name] = parameter.Data;
            }

            List<object> files = new List<object>();
            foreach (FilePart file in form.Files)
            {
                // A GUID name in the system temp folder gives each upload its own file.
                string temp_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
                Dictionary<string, object> http_file = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                using (FileStream fileStream = new FileStream(temp_file, FileMode.Create, FileAccess.Write))
                {
                    // The part's stream is rewound before copying, so its full contents reach the
                    // temp file.
                    file.Data.Seek(0, SeekOrigin.Begin);
                    file.Data.CopyTo(fileStream);
                    fileStream.Close();
                }
                http_file["headers_string"] = "Content-Disposition:" + file.ContentDisposition + "\r\nContent-Type:" + file.ContentType;
                http_file["filename"] = file.FileName;
                http_file["temp_file"] = temp_file;
                http_file["size"] = file.Data.Length;
                http_file["field"] = file.Name;
                files.Add(http_file);
            }
            // Assigned even when there are no uploads, as an empty list.
            http_request["files"] = files;
        }

    }
}
