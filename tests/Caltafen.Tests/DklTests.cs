/*
 * Tests start the dkl executable as a child process through the Run helpers and check its console
 * output, and they also call License and CaltafenFastCGI.http members directly. The FastCGI test
 * writes a config file and starts dkl as a server on a free loopback port. It then sends GET, POST
 * and multipart requests through the FastCgi client at the end of the file. That client encodes
 * parameters and body as FastCGI records and collects the STDOUT stream until the end-request
 * record arrives. The server process is killed in a finally block, so a failing assertion still
 * stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Caltafen.Tests
{
    /// <summary>
    /// The main program dkl: usage, runs, licence modes and the FastCGI server.
    /// </summary>
    public class DklTests
    {
        [Fact]
        public void UsageWithoutArguments()
        {
            // With no command-line arguments, dkl prints a Spanish usage message that includes the
            // FastCGI invocation form.
            var output = Run.Program(Run.Dkl, Run.Folder(), null);
            Assert.Contains("Debe indicar al menos un argumento en la línea de comando.", output);
            Assert.Contains("dkl -fastcgi archivo_configuracion.json", output);
        }

        [Fact]
        public void RunsScriptPrintsOutputThenDocumentWithLog()
        {
            // The code between #! and #$ runs first, and the #<...> placeholders are then
            // evaluated. With n = 6 * 7 = 42, value becomes 42 and double becomes 84. The -id:dk1
            // option sets the run id echoed in the log.
            var output = Run.DklScript("page { #!\nlet n = 6 * 7\ncall print(\"hola\")\n#$\nanswer(value=\"#<n>\" double=\"#<n*2>\") }", "-id:dk1");
            Assert.Contains("ID de ejecución: dk1", output);
            // Text printed by the script must come before the rendered document's root element.
            Assert.True(output.IndexOf("hola") < output.IndexOf("<page>"));
            Assert.Contains("<answer value=\"42\" double=\"84\" />", output);
            Assert.Contains("Terminado", output);
        }

        [Fact]
        public void ShowsNoLicenceWithoutOne()
        {
            var folder = Run.Folder();
            Assert.Contains("Ninguna licencia instalada.", Run.Program(Run.Dkl, folder, null, "-license"));
            // A licence file whose content does not read back as a licence is reported the same as
            // having no file at all.
            File.WriteAllText(Path.Combine(folder, License.LicenseFile), "LIC9|bm90IGEgbGljZW5jZQ==");
            Assert.Contains("Ninguna licencia instalada.", Run.Program(Run.Dkl, folder, null, "-license"));
        }

        [Fact]
        public void WritesALicenceThatReadsBackWithItsKey()
        {
            var folder = Run.Folder();
            File.WriteAllText(Path.Combine(folder, "data.txt"), "owner_name=Test Owner;hosts=*.example.test;license=LIC7");
            // -gen takes a key, a licence id and a data file of semicolon-separated name=value
            // pairs, and prints text that starts with the id followed by a bar.
            var text = Run.Program(Run.Dkl, folder, null, "-gen", "TEST-KEY", "LIC7", "data.txt").Trim();
            Assert.StartsWith("LIC7|", text);
            var data = License.Read("TEST-KEY", text);
            Assert.Equal("Test Owner", data["owner_name"]);
            // Reading with a different key gives null rather than throwing.
            Assert.Null(License.Read("OTHER-KEY", text));
            // When the id and data file arguments are missing, -gen prints only "Error".
            Assert.Equal("Error", Run.Program(Run.Dkl, folder, null, "-gen", "TEST-KEY").Trim());
        }

        [Fact]
        public void Licence_HostRules()
        {
            // Matching ignores case and accepts a comma-separated list, a leading "*." for
            // subdomains, and a lone "*" surrounded by spaces that matches any host.
            Assert.True(License.HostAllowed("LocalHost", "localhost,127.0.0.1"));
            Assert.True(License.HostAllowed("shop.example.test", "*.example.test"));
            Assert.True(License.HostAllowed("any", " * "));
            Assert.False(License.HostAllowed("other.test", "localhost,*.example.test"));
            // Values that cannot be parsed fall back: connections to DefaultMaxConnections, and
            // expires to a moment already in the past.
            var license = new License(new Dictionary<string, object> { { "connections", "x" }, { "expires", "never" } });
            Assert.Equal(License.DefaultMaxConnections, license.Connections);
            Assert.True(license.Expires < DateTime.Now);
        }

        [Fact]
        public void SerializeThroughAScript()
        {
            // The script loads CaltafenSerialize.dll and maps four of its methods to script
            // functions. It serialises a record to JSON, reads a field from parsed JSON, and
            // parses XML into a record that it rebuilds with the same tags map. -hide-log leaves
            // only the printed lines.
            var output = Run.DklScript(@"root
{
  #!
  ref lib = _import_library(""CaltafenSerialize.dll"")
  call _map_function(lib, ""Caltafen.Serialize.JSON"", ""To"", ""json_to"", ""*System.Object"", ""$"")
  call _map_function(lib, ""Caltafen.Serialize.JSON"", ""From"", ""json_from"", ""System.String"", ""*"")
  call _map_function(lib, ""Caltafen.Serialize.Parse"", ""xmlStr"", ""xml_to_rec"", ""*System.Object,System.String"", ""*"")
  call _map_function(lib, ""Caltafen.Serialize.Parse"", ""buildXml"", ""rec_to_xml"", ""*System.Object,*System.Object"", ""$"")
  new person
  {
    set ""name"" = ""Ana""
    set ""age"" = 30
  }
  call print(json_to(person))
  ref back = json_from(""{\""name\"":\""Luis\"",\""n\"":[1,2]}"")
  get nm = back ""$name""
  call print(nm)
  new tags
  {
    set ""name"" = ""n""
    set ""attributes"" = ""a""
    set ""nodes"" = ""c""
    set ""meta"" = ""m""
    set ""type"" = ""t""
    set ""data"" = ""d""
  }
  ref tree = xml_to_rec(tags, ""<a x=\""1\""><b>hi</b><![CDATA[raw]]></a>"")
  call print(rec_to_xml(tags, tree))
  #$
}", "-hide-log");
            // Each print ends with a newline, and the rebuilt XML keeps the attribute, the child
            // element and the CDATA section unchanged.
            Assert.Contains("{\"name\":\"Ana\",\"age\":30}\nLuis\n<a x=\"1\"><b>hi</b><![CDATA[raw]]></a>\n", output);
        }

        [Fact]
        public void FastCgiServer()
        {
            var folder = Run.Folder();
            int port;
            // Binding to port 0 lets the OS choose a free port, and the listener is stopped so
            // that dkl can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var controller = Path.Combine(Run.Root, "examples", "http.dkl");
            // The config names the examples/http.dkl controller, the loopback address, the chosen
            // port and the -ninja option passed on to the run.
            File.WriteAllText(Path.Combine(folder, "fastcgi.json"), "{\"controller\":\"" + controller + "\",\"address\":\"127.0.0.1\",\"port\":" + port + ",\"caltafen_args\":\"-ninja\"}");
            var info = new System.Diagnostics.ProcessStartInfo(Run.Dkl) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add("-fastcgi");
            info.ArgumentList.Add("fastcgi.json");
            using (var server = System.Diagnostics.Process.Start(info))
            {
                try
                {
                    // The encoded "=" inside x and the "=" inside the session cookie check that
                    // names and values are split only at the first "=".
                    var get = FastCgi.Request(port, new Dictionary<string, string> { { "REQUEST_METHOD", "GET" }, { "QUERY_STRING", "name=Ana&x=a%3Db=c" }, { "HTTP_COOKIE", "session=abc=1; other=2" } }, null);
                    Assert.StartsWith("Status: 201 Created\r\n", get);
                    Assert.Contains("X-Method: GET\r\n", get);
                    Assert.Contains("Set-Cookie: seen=1\r\n", get);
                    // The query attribute is XML-escaped ("&" becomes "&amp;"), followed by the
                    // decoded query and the cookies, each as JSON.
                    Assert.Contains("<request method=\"GET\" query=\"name=Ana&amp;x=a%3Db=c\">{\"name\":\"Ana\",\"x\":\"a=b=c\"}{\"session\":\"abc=1\",\"other\":\"2\"}</request>", get);

                    var post = FastCgi.Request(port, new Dictionary<string, string> { { "REQUEST_METHOD", "POST" }, { "QUERY_STRING", "" }, { "CONTENT_TYPE", "application/x-www-form-urlencoded" } }, Encoding.UTF8.GetBytes("a=1&b=x%20y"));
                    // For a url-encoded POST the response ends with two empty objects, then the
                    // form fields with %20 decoded to a space, then null.
                    Assert.EndsWith("\r\n\r\n{}{}{\"a\":\"1\",\"b\":\"x y\"}null", post);

                    var failed = FastCgi.Request(port, new Dictionary<string, string> { { "REQUEST_METHOD", "POST" }, { "QUERY_STRING", "" }, { "CONTENT_TYPE", "text/plain" } }, Encoding.UTF8.GetBytes("x"));
                    // A text/plain body makes the request fail with status 500.
                    Assert.StartsWith("Status: 500 Internal Server Error\r\n", failed);

                    // The multipart body, with boundary XyZ, holds one text field and one file
                    // part whose content "file body" is 9 bytes, matching the size asserted below.
                    var body = "--XyZ\r\nContent-Disposition: form-data; name=\"title\"\r\n\r\nhola\r\n--XyZ\r\nContent-Disposition: form-data; name=\"up\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\nfile body\r\n--XyZ--\r\n";
                    var upload = FastCgi.Request(port, new Dictionary<string, string> { { "REQUEST_METHOD", "POST" }, { "QUERY_STRING", "" }, { "CONTENT_TYPE", "multipart/form-data; boundary=XyZ" } }, Encoding.UTF8.GetBytes(body));
                    Assert.Contains("{\"title\":\"hola\"}[{\"headers_string\":", upload);
                    Assert.Contains("\"filename\":\"a.txt\"", upload);
                    Assert.Contains("\"size\":9,\"field\":\"up\"", upload);
                    // 13 is the length of "temp_file":" including its quotes and colon, so the
                    // substring starts at the path.
                    var temp = upload.Substring(upload.IndexOf("\"temp_file\":\"") + 13);
                    temp = temp.Substring(0, temp.IndexOf('"'));
                    // Polls up to 50 times at 100 ms, about 5 seconds, for the server to delete
                    // the uploaded temp file after answering.
                    for (int i = 0; i < 50 && File.Exists(temp); i++) Thread.Sleep(100);
                    Assert.False(File.Exists(temp));
                }
                finally { server.Kill(true); server.WaitForExit(); }
            }
        }

        [Fact]
        public void Http_QueryCookiesAndMultipartParsing()
        {
            var get = new Dictionary<string, object>();
            // For a repeated key the last value wins (a is "2"). A value is split at the first
            // "=", so x%3D%3D= decodes to x===. A key with no "=" is dropped.
            CaltafenFastCGI.http.ParseQueryString("a=1&token=x%3D%3D=&bad&a=2", get);
            Assert.Equal("2", get["a"]);
            Assert.Equal("x===", get["token"]);
            Assert.False(get.ContainsKey("bad"));

            var cookies = new Dictionary<string, object>();
            // The part "flag" has no "=" and is ignored, so only s and t remain.
            CaltafenFastCGI.http.parseCookies("s=abc==; flag; t=1", cookies);
            Assert.Equal("abc==", cookies["s"]);
            Assert.Equal(2, cookies.Count);

            var request = new Dictionary<string, object>();
            // A body with only a file part adds no "post" entry. The file's content goes to a temp
            // file that the test deletes afterwards.
            CaltafenFastCGI.http.parseMultipart(request, Encoding.UTF8.GetBytes("--b1\r\nContent-Disposition: form-data; name=\"f\"; filename=\"x.bin\"\r\nContent-Type: application/octet-stream\r\n\r\nABC\r\n--b1--\r\n"));
            Assert.False(request.ContainsKey("post"));
            var file = (IDictionary<string, object>)((IList<object>)request["files"])[0];
            Assert.Equal("ABC", File.ReadAllText(file["temp_file"].ToString()));
            Assert.Equal("x.bin", file["filename"]);
            File.Delete(file["temp_file"].ToString());
        }
    }

    /// <summary>
    /// A minimal FastCGI client: one request per connection, returns the STDOUT stream.
    /// </summary>
    static class FastCgi
    {
        /// <summary>
        /// Builds a FastCGI record: version 1, the type, request id 1 in bytes 2-3, and the content
        /// length big-endian in bytes 4-5, with no padding. The content must stay under 65536 bytes
        /// because the length field has two bytes.
        /// </summary>
        static byte[] Record(byte type, byte[] content)
        {
            var r = new byte[8 + content.Length];
            r[0] = 1; r[1] = type; r[3] = 1; r[4] = (byte)(content.Length >> 8); r[5] = (byte)content.Length;
            content.CopyTo(r, 8);
            return r;
        }

        /// <summary>
        /// FastCGI name-value lengths take one byte below 128. Otherwise they take four big-endian
        /// bytes with the top bit set, so 200 is written as 0x80 0x00 0x00 0xC8.
        /// </summary>
        static void Length(MemoryStream m, int n)
        {
            if (n < 128) m.WriteByte((byte)n);
            else { m.WriteByte((byte)(n >> 24 | 0x80)); m.WriteByte((byte)(n >> 16)); m.WriteByte((byte)(n >> 8)); m.WriteByte((byte)n); }
        }

        /// <summary>
        /// Sends one request and returns the STDOUT stream as UTF-8 text.
        /// </summary>
        public static string Request(int port, Dictionary<string, string> parameters, byte[] body)
        {
            TcpClient client = null;
            // The server may not be listening yet, so a refused connection is retried every 100
            // ms. The exception is rethrown when attempt 102 fails, after about 10 seconds.
            for (int i = 0; client == null; i++)
            {
                try { client = new TcpClient("127.0.0.1", port); }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(100); }
            }
            using (client)
            {
                var stream = client.GetStream();
                var p = new MemoryStream();
                foreach (var kv in parameters)
                {
                    var k = Encoding.UTF8.GetBytes(kv.Key); var v = Encoding.UTF8.GetBytes(kv.Value);
                    Length(p, k.Length); Length(p, v.Length); p.Write(k); p.Write(v);
                }
                // BEGIN_REQUEST (type 1) with role 1 (responder) in the first two content bytes
                // and flags 0, so the server does not keep the connection for another request.
                stream.Write(Record(1, new byte[] { 0, 1, 0, 0, 0, 0, 0, 0 }));
                stream.Write(Record(4, p.ToArray()));
                // An empty PARAMS record (type 4) ends the parameter stream.
                stream.Write(Record(4, new byte[0]));
                if (body != null) stream.Write(Record(5, body));
                // An empty STDIN record (type 5) ends the body, and it is sent even when there is
                // no body.
                stream.Write(Record(5, new byte[0]));
                var output = new MemoryStream();
                var header = new byte[8];
                while (true)
                {
                    stream.ReadExactly(header, 0, 8);
                    // The content length plus the padding count in byte 6 are read together, so
                    // the next header starts at the right place.
                    var content = new byte[(header[4] << 8 | header[5]) + header[6]];
                    stream.ReadExactly(content, 0, content.Length);
                    // Only STDOUT records (type 6) are kept, without their padding; other stream
                    // types are read and dropped.
                    if (header[1] == 6) output.Write(content, 0, header[4] << 8 | header[5]);
                    // END_REQUEST (type 3) ends the response.
                    if (header[1] == 3) return Encoding.UTF8.GetString(output.ToArray());
                }
            }
        }
    }
}
