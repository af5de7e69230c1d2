/*
 * Handles each FastCGI request by building a nested dictionary context, running the configured
 * Caltafen controller script on it and writing back what the script leaves in the response part of
 * that context. RequestHandler fills context["request"] with environment variables and FastCGI
 * parameters as headers, plus parsed cookies, query, post fields and uploaded files. It also seeds
 * context["response"] with defaults the script may overwrite. HostAllowed gates the script run on
 * the license held in Program, re-reading it when it has expired. After the response ends,
 * temporary upload files recorded by http.parseMultipart are deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using AsyncFastCGI;
using System.IO;
using Caltafen;
using Caltafen.Serialize;


namespace CaltafenFastCGI
{
    public class ProcHandler
    {
        /// <summary>
        /// Returns true when there is no license, when the license lists no hosts or "*", or when
        /// the request carries no http_host header; otherwise License.HostAllowed decides. An
        /// expired license is re-read once through Program.readLicense, and the request passes only
        /// if the reloaded expiry lies in the future; in that case the host list is not consulted
        /// for this request.
        /// </summary>
        private static bool HostAllowed(IDictionary<string, object> context)
        {
            if (Program.LicenseInfo == null) return true;
            if (Program.LicenseInfo.Expires < DateTime.Now)
            {
                Program.readLicense();
                if (Program.LicenseInfo != null)
                {
                    if (Program.LicenseInfo.Expires > DateTime.Now) return true;
                }
                // Reached when the re-read left no license or one that is still expired, so the
                // request is refused.
                return false;
            }
            if (string.IsNullOrWhiteSpace(Program.LicenseInfo.Hosts)) return true;
            if (Program.LicenseInfo.Hosts.Trim() == "*") return true;
            if (context.ContainsKey("request"))
            {
                IDictionary<string, object> http_request = (IDictionary<string, object>)context["request"];
                if (http_request != null)
                {
                    if (http_request.ContainsKey("headers"))
                    {
                        // The headers dictionary is built case-insensitive in RequestHandler, so
                        // the FastCGI parameter HTTP_HOST is found under "http_host".
                        IDictionary<string, object> headers = (IDictionary<string, object>)http_request["headers"];
                        if (headers.ContainsKey("http_host"))
                        {
                            string Host = (headers["http_host"] ?? "").ToString();
                            return License.HostAllowed(Host, Program.LicenseInfo.Hosts);
                        }
                    }
                }
            }
            return true;
        }

        public static async Task RequestHandler(Input input, Output output)
        {
            bool ended = false;
            try
            {
                // Every dictionary uses a case-insensitive comparer, so lookups such as
                // "QUERY_STRING", "http_host" or "post" match whatever case the parameter or
                // script uses.
                Dictionary<string, object> http_context = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, object> http_request = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, object> http_request_headers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, object> http_request_cookies = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, object> http_request_get = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, object> http_request_post = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                Dictionary<string, object> http_response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, object> http_response_headers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                http_request["headers"] = http_request_headers;
                http_request["cookies"] = http_request_cookies;
                http_request["get"] = http_request_get;
                // "files" stays null unless parseMultipart replaces it with a list; the cleanup
                // after the response keys off this value.
                http_request["files"] = null;

                http_context["request"] = http_request;

                http_response["headers"] = http_response_headers;

                http_context["response"] = http_response;

                IDictionary environmentVariables = Environment.GetEnvironmentVariables();
                if (environmentVariables != null)
                {
                    foreach (DictionaryEntry entry in environmentVariables)
                    {
                        // Environment variables go in first and FastCGI parameters second, so a
                        // parameter with the same name, compared case-insensitively, overwrites
                        // the environment value.
                        http_request_headers[(entry.Key ?? "").ToString()] = (entry.Value ?? "").ToString();
                    }
                }

                Dictionary<string, string> parameters = input.GetAllParameters();
                if (parameters != null)
                {
                    foreach (KeyValuePair<String, String> field in parameters)
                    {
                        http_request_headers[field.Key] = field.Value;
                    }
                }

                if (http_request_headers.ContainsKey("HTTP_COOKIE")) http.parseCookies((http_request_headers["HTTP_COOKIE"] ?? "").ToString(), http_request_cookies);
                if (http_request_headers.ContainsKey("QUERY_STRING")) http.ParseQueryString((http_request_headers["QUERY_STRING"] ?? "").ToString(), http_request_get);

                if (http_request_headers.ContainsKey("CONTENT_TYPE"))
                {
                    // Only the media type is compared: "Multipart/Form-Data; boundary=x" becomes
                    // "multipart/form-data".
                    string contentType = (http_request_headers["CONTENT_TYPE"] ?? "").ToString().ToLower().Split(';')[0];
                    switch (contentType)
                    {
                        case "application/x-www-form-urlencoded":
                            try
                            {
                                // The body is read whatever the method, but it is parsed into
                                // "post" only for POST, PUT or PATCH. A missing REQUEST_METHOD
                                // header throws on lookup, and the surrounding catch then leaves
                                // just POST_STRING.
                                http_request["POST_STRING"] = await input.GetContentAsync();
                                //parse post
                                string method = (http_request_headers["REQUEST_METHOD"] ?? "").ToString().ToUpper();
                                switch (method)
                                {
                                    case "POST":
                                    case "PUT":
                                    case "PATCH":
                                        try
                                        {
                                            http.ParseQueryString((http_request["POST_STRING"] ?? "").ToString(), http_request_post);
                                            http_request["post"] = http_request_post;
                                        }
                                        catch { }
                                        break;
                                }
                            }
                            catch { }
                            break;
                        case "multipart/form-data":
                            // Any failure is swallowed; because parseMultipart assigns "files"
                            // last, "files" then stays null and no cleanup runs.
                            try { http.parseMultipart(http_request, await input.GetBinaryContentAsync()); } catch { }
                            break;
                        default:
                            // Other content types keep the raw body as POST_STRING for
                            // body-carrying methods, without parsing it into "post".
                            if (http_request_headers.ContainsKey("REQUEST_METHOD"))
                            {
                                string method = (http_request_headers["REQUEST_METHOD"] ?? "").ToString().ToUpper();
                                switch (method)
                                {
                                    case "POST":
                                    case "PUT":
                                    case "PATCH":
                                        try { http_request["POST_STRING"] = await input.GetContentAsync(); } catch { }
                                        break;
                                }
                            }
                            break;
                    }
                }

                //defaults
                http_response_headers["Content-Type"] = "text/html;charset=utf-8";
                http_response_headers["X-Powered-By"] = "Caltafen";

                // These defaults are set before the script runs, so the script can replace any of
                // them; "standard" keeps the script's return value as the body.
                http_response["output"] = "standard"; //standard,text,binary
                http_response["text"] = "";
                http_response["binary"] = null;
                http_response["http_status"] = 200;

                //process request
                byte[] buffer;
                if (HostAllowed(http_context))
                {
                    // Task.Run moves the synchronous script run off the request's async flow. The
                    // controller gets http_context under the name "http_context", and the string
                    // it returns is encoded as UTF-8 to form the default body.
                    buffer = await Task.Run(() => Encoding.UTF8.GetBytes(Caltafen.Program.Run(Program.configs["controller"].ToString(), "http_context", http_context)));
                    if (Program.LicenseInfo != null)
                    {
                        // Written after the script, so these license headers overwrite any the
                        // script set under the same names.
                        if (!String.IsNullOrEmpty(Program.LicenseInfo.OwnerName)) http_response_headers["Caltafen-lic"] = Program.LicenseInfo.OwnerName;
                        if (!String.IsNullOrEmpty(Program.LicenseInfo.LicensePID)) http_response_headers["Caltafen-lic-pid"] = Program.LicenseInfo.LicensePID;
                    }
                }
                else
                {
                    // A refused host skips the script entirely and answers 503 with a fixed UTF-8
                    // message as the body.
                    http_response["http_status"] = 503;
                    http_response_headers["status"] = 503;
                    http_response_headers["Caltafen-lic-error"] = "Host no admitido, se requiere una licencia.";
                    http_response_headers["Caltafen-lic"] = "Invalid";
                    http_response_headers["Caltafen-lic-pid"] = "Invalid";
                    buffer = Encoding.UTF8.GetBytes("Host no admitido por el servidor, se requiere una licencia.");
                }
                //output
                if (http_response.ContainsKey("http_status")) output.SetHttpStatus(Convert.ToInt32(http_response["http_status"]));

                // Convert.ToInt32 above accepts the status as a number or a numeric string. Header
                // values are stringified, and a null becomes an empty value.
                foreach (KeyValuePair<string, object> header in http_response_headers)
                    output.SetHeader(header.Key, (header.Value ?? "").ToString());

                if (http_response.ContainsKey("cookies"))
                {
                    if (http_response["cookies"] != null)
                    {
                        // The script may set response["cookies"] to a dictionary of name to value;
                        // each value is passed to SetCookie as a string.
                        IDictionary<string, object> cookies = (IDictionary<string, object>)http_response["cookies"];
                        foreach (KeyValuePair<string, object> cookie in cookies)
                            output.SetCookie(cookie.Key, (cookie.Value ?? "").ToString());
                    }
                }

                // If the script removes "output", no Content-Length or body is written and the
                // response just ends.
                if (http_response.ContainsKey("output"))
                {
                    string outputMode = http_response["output"].ToString().Trim().ToLower();
                    // Any mode other than text or binary, including standard, keeps the buffer
                    // from the script's return value or from the 503 message.
                    switch (outputMode)
                    {
                        case "text":
                            buffer = Encoding.UTF8.GetBytes(http_response["text"].ToString());
                            break;
                        case "binary":
                            // In binary mode a null "binary" value makes Length throw; the outer
                            // catch then logs it and answers 500.
                            buffer = (byte[])http_response["binary"];
                            break;
                    }
                    output.SetHeader("Content-Length", buffer.Length.ToString());
                    await output.writeBinaryAsync(buffer);
                }
                
                await output.EndAsync();
                // ended is set once the response is complete, so a later exception, for example
                // from the upload cleanup, is only logged and the catch does not try to end the
                // response a second time with 500.
                ended = true;

                //delete temporary files
                if (http_request.ContainsKey("files"))
                    if (http_request["files"] != null)
                    {
                        IList<object> files = (IList<object>)http_request["files"];
                        foreach (IDictionary<string, object> file in files)
                        {
                            // A failed deletion is logged and does not stop the remaining ones.
                            try { File.Delete(file["temp_file"].ToString()); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                        }
                    }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                // A request that fails before its response has ended is answered with 500.
                if (!ended) { output.SetHttpStatus(500); await output.EndAsync(); }
            }
        }
    }
}
