/*
 * Static helpers that send HTTP requests and return the response body as a string. A multipart
 * file upload goes through HttpClient, a general request goes through HttpWebRequest, and form
 * posts, GETs and file downloads go through WebClient. Request reads a header dictionary in which
 * the restricted headers become request properties and the control key "__securityprotocol"
 * changes the process-wide ServicePointManager.SecurityProtocol. An asynchronous Post returns a
 * token at once and later reports its result through the static OnCompletedAsyncCommand event,
 * which every caller shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Caltafen.WebClient {
    public class HTTP {

        /// <summary>
        /// Sends the file as one part named contentVarId, carrying the file's own name, and returns
        /// the body of a successful response; a failing status throws with only the reason phrase.
        /// </summary>
        public static string httpMultiPartUploadFile(string file, string url, string contentVarId, object hdrs) {
            if (String.IsNullOrWhiteSpace(contentVarId)) contentVarId = "files";
            IDictionary<string, Object> headers = null;

            if (hdrs != null) {
                // The is test accepts Dictionary<string, object> and its subclasses, such as
                // Record, but rejects any other IDictionary implementation.
                if (!(hdrs is Dictionary<string, object>)) throw new Exception("Encabezados no están indicados en un tipo esperado");
                headers = (IDictionary<string, Object>)hdrs;
            }

            // The whole file is read into memory before any connection is made, so a missing file
            // throws here.
            HttpContent fileContent = new ByteArrayContent(File.ReadAllBytes(file));
            using (var client = new HttpClient()) {
                using (var formData = new MultipartFormDataContent()) {
                    if (headers != null) {
                        // These go on the multipart content's headers, not on the request, so
                        // HttpContentHeaders.Add throws for names that are not content headers; a
                        // null value is sent as an empty string.
                        foreach (var p in headers) formData.Headers.Add(p.Key, (p.Value ?? "").ToString());
                    }



                    formData.Add(fileContent, contentVarId, Path.GetFileName(file));
                    // Result blocks the calling thread until the response arrives, and a network
                    // failure surfaces wrapped in an AggregateException.
                    var response = client.PostAsync(url, formData).Result;
                    if (!response.IsSuccessStatusCode) throw new Exception(response.ReasonPhrase);
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }


        public static string Request(string url, string method, Object headers, string body) {
            IDictionary<string, Object> dH = null;
            if (headers != null) {
                if (!(headers is IDictionary<string, Object>)) throw new Exception("Los encabezados de una solicitud HTTP deben ser un Record");
                dH = (IDictionary<string, Object>)headers;
            } else {
                // With no headers given, an empty case-insensitive dictionary lets the later
                // lookups run the same way.
                dH = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            var protocol = "";
            // The key's value is trimmed and lowercased, so " TLS12 " selects Tls12. The setting
            // is process-wide and stays in force for later requests; an absent or unknown value
            // leaves the current setting unchanged.
            if (dH.ContainsKey("__securityprotocol")) protocol = (dH["__securityprotocol"] ?? "").ToString();
            switch (protocol.Trim().ToLower()) {
                case "ssl3":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
                    break;
                case "tls":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    break;
                case "tls11":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                    break;
                case "tls12":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    break;
                default:
                    break;
            }

            // The cast requires an http or https URL, because other schemes give a different
            // WebRequest type and throw InvalidCastException.
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);


            // HttpWebRequest rejects these headers through Headers.Add, so they are set through
            // properties. The lookup uses exactly this casing unless the caller's dictionary
            // ignores case.
            setProtectedHeader(http, "Accept", dH);
            setProtectedHeader(http, "Connection", dH);
            setProtectedHeader(http, "Content-Length", dH);
            setProtectedHeader(http, "Content-Type", dH);
            setProtectedHeader(http, "Date", dH);
            setProtectedHeader(http, "Expect", dH);
            setProtectedHeader(http, "Host", dH);
            setProtectedHeader(http, "If-Modified-Since", dH);
            setProtectedHeader(http, "Referer", dH);
            setProtectedHeader(http, "Transfer-Encoding", dH);
            setProtectedHeader(http, "User-Agent", dH);



            http.Method = method.Trim().ToUpper();




            // A null value is skipped, and any error from Headers.Add is swallowed, so an invalid
            // header is dropped without notice.
            foreach (var p in dH) {
                try {
                    if (p.Value != null) {
                        // The match ignores case and surrounding spaces, so a protected header or
                        // the control key is never added here, even when setProtectedHeader did
                        // not find it.
                        if (!isAny(p.Key, new string[] {"Accept", "Connection", "Content-Length",
                                                        "__securityprotocol","Content-Type", "Date",
                                                        "Expect", "Host", "If-Modified-Since", "Referer", "Transfer-Encoding",
                                                        "User-Agent"})) {
                            http.Headers.Add(p.Key, p.Value.ToString());
                        }
                    }

                } catch (System.Exception) { }
            }


            // Only POST, PUT and PATCH send the body; other methods ignore it. For example, the
            // body "ñ" encodes to 2 UTF-8 bytes, and ContentLength becomes 2, replacing any
            // Content-Length header set earlier.
            if ((method.Trim().ToUpper() == "POST") || (method.Trim().ToUpper() == "PUT") || (method.Trim().ToUpper() == "PATCH")) {
                byte[] postBytes = Encoding.UTF8.GetBytes(body);
                http.ContentLength = postBytes.Length;
                using (var postStream = http.GetRequestStream())
                    postStream.Write(postBytes, 0, postBytes.Length);
            }

            try {
                // GetResponse throws a WebException for a non-success status, and the catch
                // handles it.
                using (var response = http.GetResponse())
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
            } catch (WebException ex) {
                HttpWebResponse response = (HttpWebResponse)ex.Response;
                // With no response, as on a DNS failure or timeout, the original WebException is
                // rethrown.
                if (response == null) throw;

                using (StreamReader stream = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    var s = stream.ReadToEnd();
                    // The server's error body, read as UTF-8 whatever its declared charset,
                    // becomes the message, and the WebException becomes the inner exception.
                    throw new Exception(s, ex);
                }
            }
        }
        /// <summary>
        /// Compares the trimmed, lowercased strings; a null value or null options gives false.
        /// </summary>
        static Boolean isAny(string val, string[] options) {
            if (options == null || val == null) return false;
            foreach (var s in options)
                if (s.Trim().ToLower() == val.Trim().ToLower())
                    return true;
            return false;
        }

        /// <summary>
        /// Any conversion or assignment failure is swallowed, so a non-numeric Content-Length or an
        /// unparsable date leaves the property unset rather than failing the request.
        /// </summary>
        static void setProtectedHeader(HttpWebRequest http, string header, IDictionary<string, Object> dic) {
            try {

                switch (header.ToLower()) {
                    case "accept": if (dic.ContainsKey(header)) if (dic[header] != null) http.Accept = dic[header].ToString(); break;
                    case "connection": if (dic.ContainsKey(header)) if (dic[header] != null) http.Connection = dic[header].ToString(); break;
                    case "content-length": if (dic.ContainsKey(header)) if (dic[header] != null) http.ContentLength = Convert.ToInt64(dic[header].ToString()); break;
                    case "content-type": if (dic.ContainsKey(header)) if (dic[header] != null) http.ContentType = dic[header].ToString(); break;
                    // The text is parsed with the invariant culture and taken as UTC when it names
                    // no zone.
                    case "date": if (dic.ContainsKey(header)) if (dic[header] != null) http.Date = DateTime.Parse(dic[header].ToString(),
                                                                                                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal); break;
                    case "expect": if (dic.ContainsKey(header)) if (dic[header] != null) http.Expect = dic[header].ToString(); break;
                    case "host": if (dic.ContainsKey(header)) if (dic[header] != null) http.Host = dic[header].ToString(); break;
                    case "if-modified-since": if (dic.ContainsKey(header)) if (dic[header] != null) http.IfModifiedSince = DateTime.Parse(dic[header].ToString(),
                                                                                                                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal); break;
                    case "referer": if (dic.ContainsKey(header)) if (dic[header] != null) http.Referer = dic[header].ToString(); break;
                    case "transfer-encoding": if (dic.ContainsKey(header)) if (dic[header] != null) http.TransferEncoding = dic[header].ToString(); break;
                    case "user-agent": if (dic.ContainsKey(header)) if (dic[header] != null) http.UserAgent = dic[header].ToString(); break;
                    default:
                        break;
                }
            } catch (System.Exception) { }

        }

        /// <summary>
        /// A null param returns an empty string without sending anything. The values go
        /// form-encoded, with null values sent as empty strings.
        /// </summary>
        public static String Post(String url, Object param, Boolean async) {
            if (param == null) return String.Empty;
            if (!(param is IDictionary<string, Object>)) throw new Exception("Los parámetros para la llamada POST debe ser un Record");
            IDictionary<string, Object> dParam = (IDictionary<string, Object>)param;

            System.Net.WebClient wcli = new System.Net.WebClient();
            NameValueCollection lstValues = new NameValueCollection();
            foreach (var p in dParam)
                lstValues.Add(p.Key, (p.Value ?? "").ToString());

            if (async) {
                // The token is the GUID as 32 uppercase hex digits. It travels as the user state,
                // so the completion handler can report it back.
                var t = Guid.NewGuid().ToString("N").ToUpper();

                // Each call uses a new WebClient, so this handler fires once for this upload only.
                wcli.UploadValuesCompleted += wcli_UploadValuesCompleted;
                wcli.UploadValuesAsync(new Uri(url), "POST", lstValues, t);
                
                
                return t;
            } else {
                // The response bytes are decoded with Encoding.Default, not with the charset the
                // server declares.
                return Encoding.Default.GetString(wcli.UploadValues(url, "POST", lstValues));
            }

        }

        /// <summary>
        /// When no one subscribes, the result is discarded.
        /// </summary>
        static void wcli_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e) {
            if (OnCompletedAsyncCommand == null) return;
            CompletePOST args = new CompletePOST();
            args.Token = e.UserState.ToString();
            args.EventInfo = e;
            // A failed POST has no result: its error is in EventInfo and Data stays null.
            if (e.Error == null) args.Data = System.Text.Encoding.Default.GetString(e.Result);

            // The sender is null, so subscribers identify the POST only through args.Token.
            OnCompletedAsyncCommand(null, args);



        }

        /// <summary>
        /// This event is static, so every subscriber receives the completion of every asynchronous
        /// Post and must match it by Token.
        /// </summary>
        public static event EventHandler<CompletePOST> OnCompletedAsyncCommand;

        /// <summary>
        /// DownloadString throws a WebException for a failing status.
        /// </summary>
        public static string Get(String url) {
            System.Net.WebClient wcli = new System.Net.WebClient();
            return wcli.DownloadString(url);
        }

        /// <summary>
        /// The response is written to dest, which is overwritten when it already exists.
        /// </summary>
        public static void DownloadFile(string url, string dest) {
            System.Net.WebClient wcli = new System.Net.WebClient();
            wcli.DownloadFile(url, dest);
        }


    }
}
