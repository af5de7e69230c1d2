/*
 * Each test instance starts an HttpListener on a free loopback port and an SmtpSink, both held in
 * fields. Serve logs every request into received and answers with the method and body length, or
 * 404 for /missing. One test runs examples/webclient.dkl with both addresses passed in environment
 * variables; the others call HTTP, SMTP and Mail directly. Dispose closes the listener, which ends
 * Serve, and stops the sink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caltafen.WebClient;
using Xunit;

namespace Caltafen.Tests
{
    /// <summary>
    /// CaltafenWebClient against an HttpListener and an SMTP sink on loopback.
    /// </summary>
    public class WebClientTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// One entry per request: method, path and content type, then a newline and the body.
        /// </summary>
        readonly List<string> received = new List<string>();
        /// <summary>
        /// Base URL with a trailing slash, used as the listener prefix and for building request
        /// URLs.
        /// </summary>
        readonly string web;
        readonly SmtpSink smtp = new SmtpSink();

        public WebClientTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            web = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(web);
            listener.Start();
            // Serve runs in the background and is not awaited.
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // After Close, GetContextAsync throws, and the catch ends the loop.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Locked because Serve runs on a thread other than the tests.
                lock (received) received.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + ctx.Request.ContentType + "\n" + body);
                // The length is in characters: the form body "name=Ana&city=Lima" is 18, which
                // gives "page POST 18".
                var answer = Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/missing" ? "no such page" : "page " + ctx.Request.HttpMethod + " " + body.Length);
                if (ctx.Request.Url.AbsolutePath == "/missing") ctx.Response.StatusCode = 404;
                ctx.Response.OutputStream.Write(answer);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
            smtp.Dispose();
        }

        [Fact]
        public void ExampleFetchesPostsAndMails()
        {
            var info = new ProcessStartInfo(Run.Dkl) { WorkingDirectory = Path.Combine(Run.Root, "examples"), RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add("webclient.dkl");
            info.ArgumentList.Add("-hide-log");
            // The example script reads the web address and the SMTP port from these variables.
            info.Environment["CALTAFEN_WEB"] = web;
            info.Environment["CALTAFEN_SMTP_PORT"] = smtp.Port.ToString();
            using (var p = Process.Start(info))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Line endings are normalised before comparing, so CRLF output also matches.
                Assert.Contains("GET: page GET 0\nPOST: page POST 18\nPUT: page PUT 8\nMAIL: sent\n", output.Replace("\r\n", "\n"));
            }
            Assert.Contains("name=Ana&city=Lima", string.Join("|", received));
            Assert.Contains("Subject: Hola", smtp.Messages[0]);
            // Recipients appear in RCPT order with angle brackets kept.
            Assert.Equal(new[] { "<ana@example.test>", "<luis@example.test>" }, smtp.Recipients.ToArray());
        }

        [Fact]
        public void Http_BodiesAsReceivedAndErrors()
        {
            var file = Path.Combine(Run.Folder(), "up.txt");
            File.WriteAllText(file, "contenido");
            // Only the first 9 characters are compared, because the reported length includes the
            // multipart framing.
            Assert.Equal("page POST", HTTP.httpMultiPartUploadFile(file, web + "upload", null, null).Substring(0, 9));
            var upload = received.Find(r => r.StartsWith("POST /upload"));
            Assert.Contains("multipart/form-data", upload);
            // The part header carries name and filename without quotes.
            Assert.Contains("name=files; filename=up.txt", upload);
            Assert.Contains("contenido", upload);

            var headers = new Dictionary<string, object> { { "Content-Type", "application/json" }, { "X-Token", "t1" } };
            // The lowercase method "post" is still sent as POST, and the Content-Type from headers
            // is applied.
            Assert.Equal("page POST 7", HTTP.Request(web + "api", "post", headers, "{\"a\":1}"));
            Assert.Contains("POST /api application/json\n{\"a\":1}", received);
            // The body of the 404 response becomes the exception message.
            Assert.Equal("no such page", Assert.Throws<Exception>(() => HTTP.Request(web + "missing", "GET", null, null)).Message);

            // HTTP.OnCompletedAsyncCommand is static, so the handler is removed in finally to keep
            // other tests unaffected.
            var done = new TaskCompletionSource<CompletePOST>();
            EventHandler<CompletePOST> completed = (sender, args) => done.TrySetResult(args);
            HTTP.OnCompletedAsyncCommand += completed;
            try
            {
                // The async POST returns a token at once. The completion for the 404 carries the
                // same token, null Data and an error.
                var token = HTTP.Post(web + "missing", new Dictionary<string, object> { { "a", "1" } }, true);
                Assert.True(done.Task.Wait(10000));
                Assert.Equal(token, done.Task.Result.Token);
                Assert.Null(done.Task.Result.Data);
                Assert.NotNull(done.Task.Result.EventInfo.Error);
            }
            finally { HTTP.OnCompletedAsyncCommand -= completed; }

            var dest = Path.Combine(Run.Folder(), "page.txt");
            // The GET response body is written to the destination file.
            HTTP.DownloadFile(web + "file", dest);
            Assert.Equal("page GET 0", File.ReadAllText(dest));
        }

        [Fact]
        public void Smtp_HtmlMailWithAttachmentAndAddressParsing()
        {
            var attachment = Path.Combine(Run.Folder(), "note.txt");
            File.WriteAllText(attachment, "adjunto");
            SMTP.SendMail(new Dictionary<string, object>
            {
                { "server", "127.0.0.1" }, { "port", smtp.Port }, { "from", "robot@example.test" },
                { "to", "Ana <ana@example.test>, luis@example.test" }, { "cc", "[cc@example.test]" },
                { "subject", "Informe" }, { "body", "<p>Hola</p>" }, { "attatchments", new List<object> { attachment } }
            });
            // Opening with FileShare.None throws if SendMail still holds the attachment open.
            using (File.Open(attachment, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            var message = smtp.Messages[0];
            // Display names are quoted, and an address without one uses its local part as the
            // name.
            Assert.Contains("To: \"Ana\" <ana@example.test>, \"luis\" <luis@example.test>", message);
            Assert.Contains("Content-Type: text/html", message);
            Assert.Contains("name=note.txt", message);
            // Two To addresses plus the bracketed cc address give three RCPT commands.
            Assert.Equal(3, smtp.Recipients.Count);

            // ";" is also accepted as a separator between addresses.
            var parsed = Mail.ParseAddress("Ana <ana@x.test>; bob@y.test").address;
            Assert.Equal(new[] { "Ana", "ana@x.test", "bob@y.test" }, new[] { parsed[0].name, parsed[0].address, parsed[1].address });
            // Text without "@" throws.
            Assert.Contains("No define una dirección de correo válida", Assert.Throws<Exception>(() => Mail.ParseAddress("sin arroba")).Message);
        }
    }

    /// <summary>
    /// Accepts SMTP sessions on loopback and keeps each message and its recipients.
    /// </summary>
    class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a port, which Port reads after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public List<string> Messages { get; } = new List<string>();
        public List<string> Recipients { get; } = new List<string>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Serves one session at a time on a background task and answers 250 to every command
        /// except DATA and QUIT. After DATA it collects lines until a lone "." and stores them as
        /// one message.
        /// </summary>
        public SmtpSink()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch { return; }
                    using (client)
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 sink");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var command = line.ToUpperInvariant();
                            // 8 is the length of "RCPT TO:". The check uses an uppercase copy, so
                            // it ignores case, while the stored address keeps its original text.
                            if (command.StartsWith("RCPT TO:")) Recipients.Add(line.Substring(8).Trim());
                            if (command == "DATA")
                            {
                                writer.WriteLine("354 go");
                                var data = new StringBuilder();
                                while ((line = reader.ReadLine()) != ".") data.AppendLine(line);
                                Messages.Add(data.ToString());
                                writer.WriteLine("250 ok");
                            }
                            else if (command == "QUIT") { writer.WriteLine("221 bye"); break; }
                            else writer.WriteLine("250 ok");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stopping the listener makes AcceptTcpClient throw, which ends the accept loop.
        /// </summary>
        public void Dispose() { listener.Stop(); }
    }
}
