// Stand-in for the AsyncFastCGI library, which no registry here serves: a small FastCGI
// responder over TCP with only the members that CaltafenFastCGI calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AsyncFastCGI
{
    /// <summary>
    /// Accepts FastCGI connections and hands each request to RequestHandler. Requests over the
    /// concurrency limit are answered with FCGI_OVERLOADED.
    /// </summary>
    public class Client
    {
        public delegate Task RequestHandlerDelegate(Input input, Output output);

        internal const byte BEGIN_REQUEST = 1, ABORT_REQUEST = 2, END_REQUEST = 3, PARAMS = 4, STDIN = 5, STDOUT = 6;
        const byte OVERLOADED = 2;

        int port = 9000;
        string bindAddress = "127.0.0.1";
        int maxConcurrentRequests = 256;
        int connectionTimeout = 5000;
        int maxHeaderSize = 16384;
        SemaphoreSlim slots;

        public RequestHandlerDelegate RequestHandler { get; set; }

        public void SetPort(int value) { port = value; }
        public void SetBindAddress(string value) { bindAddress = value; }
        public void SetMaxConcurrentRequests(int value) { maxConcurrentRequests = value; }
        public void SetConnectionTimeout(int value) { connectionTimeout = value; }
        public void SetMaxHeaderSize(int value) { maxHeaderSize = value; }

        public async Task StartAsync()
        {
            slots = new SemaphoreSlim(maxConcurrentRequests, maxConcurrentRequests);
            var listener = new TcpListener(IPAddress.Parse(bindAddress), port);
            listener.Start();
            while (true)
            {
                var socket = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(socket));
            }
        }

        async Task Serve(TcpClient socket)
        {
            using (socket)
            {
                var stream = socket.GetStream();
                try
                {
                    bool keep = true;
                    while (keep)
                    {
                        // One request at a time: BEGIN_REQUEST, PARAMS up to an empty record, then
                        // STDIN up to an empty record.
                        var begin = await ReadRecord(stream);
                        if (begin == null) return;
                        if (begin.Type != BEGIN_REQUEST) continue;
                        keep = (begin.Content[2] & 1) == 1;
                        var parameters = new MemoryStream();
                        var content = new MemoryStream();
                        bool paramsDone = false;
                        while (true)
                        {
                            var record = await ReadRecord(stream);
                            if (record == null || record.Type == ABORT_REQUEST) return;
                            if (record.Type == PARAMS)
                            {
                                if (record.Content.Length == 0) paramsDone = true;
                                parameters.Write(record.Content);
                                if (parameters.Length > maxHeaderSize) return;
                            }
                            else if (record.Type == STDIN)
                            {
                                if (record.Content.Length == 0 && paramsDone) break;
                                content.Write(record.Content);
                            }
                        }
                        var output = new Output(stream, begin.RequestId);
                        if (!slots.Wait(0))
                        {
                            await output.EndRequest(OVERLOADED);
                            continue;
                        }
                        try
                        {
                            await RequestHandler(new Input(ReadPairs(parameters.ToArray()), content.ToArray()), output);
                        }
                        finally { slots.Release(); }
                        if (!output.Ended) await output.EndAsync();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is TimeoutException || ex is OperationCanceledException) { }
            }
        }

        class Record
        {
            public byte Type;
            public int RequestId;
            public byte[] Content;
        }

        async Task<Record> ReadRecord(NetworkStream stream)
        {
            var header = await ReadExactly(stream, 8);
            if (header == null) return null;
            var record = new Record { Type = header[1], RequestId = header[2] << 8 | header[3] };
            int length = header[4] << 8 | header[5];
            record.Content = await ReadExactly(stream, length);
            if (record.Content == null || await ReadExactly(stream, header[6]) == null) return null;
            return record;
        }

        async Task<byte[]> ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            using (var timeout = new CancellationTokenSource(connectionTimeout))
                while (read < count)
                {
                    int n = await stream.ReadAsync(buffer, read, count - read, timeout.Token);
                    if (n == 0) return null;
                    read += n;
                }
            return buffer;
        }

        static Dictionary<string, string> ReadPairs(byte[] data)
        {
            var result = new Dictionary<string, string>();
            int i = 0;
            while (i < data.Length)
            {
                int nameLength = ReadLength(data, ref i), valueLength = ReadLength(data, ref i);
                string name = Encoding.UTF8.GetString(data, i, nameLength);
                result[name] = Encoding.UTF8.GetString(data, i + nameLength, valueLength);
                i += nameLength + valueLength;
            }
            return result;
        }

        static int ReadLength(byte[] data, ref int i)
        {
            if (data[i] < 128) return data[i++];
            int length = (data[i] & 0x7f) << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            i += 4;
            return length;
        }
    }

    /// <summary>
    /// The parameters and body of one request.
    /// </summary>
    public class Input
    {
        readonly Dictionary<string, string> parameters;
        readonly byte[] content;

        internal Input(Dictionary<string, string> parameters, byte[] content)
        {
            this.parameters = parameters;
            this.content = content;
        }

        public Dictionary<string, string> GetAllParameters() { return parameters; }
        public Task<string> GetContentAsync() { return Task.FromResult(Encoding.UTF8.GetString(content)); }
        public Task<byte[]> GetBinaryContentAsync() { return Task.FromResult(content); }
    }

    /// <summary>
    /// Writes a CGI response (status, headers, cookies, blank line, body) as STDOUT records,
    /// then END_REQUEST.
    /// </summary>
    public class Output
    {
        readonly Stream stream;
        readonly int requestId;
        int status = 200;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        bool headersSent;
        internal bool Ended { get; private set; }

        internal Output(Stream stream, int requestId)
        {
            this.stream = stream;
            this.requestId = requestId;
        }

        public void SetHttpStatus(int code) { status = code; }

        public void SetHeader(string name, string value)
        {
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public void SetCookie(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>("Set-Cookie", name + "=" + value));
        }

        public async Task writeBinaryAsync(byte[] data)
        {
            await SendHeaders();
            for (int i = 0; i < data.Length; i += 65535)
                await WriteRecord(Client.STDOUT, data, i, Math.Min(65535, data.Length - i));
        }

        public async Task EndAsync()
        {
            await SendHeaders();
            await WriteRecord(Client.STDOUT, new byte[0], 0, 0);
            await EndRequest(0);
        }

        internal async Task EndRequest(byte protocolStatus)
        {
            Ended = true;
            await WriteRecord(Client.END_REQUEST, new byte[] { 0, 0, 0, 0, protocolStatus, 0, 0, 0 }, 0, 8);
            await stream.FlushAsync();
        }

        async Task SendHeaders()
        {
            if (headersSent) return;
            headersSent = true;
            var text = new StringBuilder();
            text.Append("Status: ").Append(status).Append(' ').Append(Microsoft.AspNetCore.WebUtilities.ReasonPhrases.GetReasonPhrase(status)).Append("\r\n");
            foreach (var header in headers) text.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            text.Append("\r\n");
            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            await WriteRecord(Client.STDOUT, bytes, 0, bytes.Length);
        }

        async Task WriteRecord(byte type, byte[] data, int offset, int length)
        {
            int padding = (8 - length % 8) % 8;
            var record = new byte[8 + length + padding];
            record[0] = 1;
            record[1] = type;
            record[2] = (byte)(requestId >> 8);
            record[3] = (byte)requestId;
            record[4] = (byte)(length >> 8);
            record[5] = (byte)length;
            record[6] = (byte)padding;
            Array.Copy(data, offset, record, 8, length);
            await stream.WriteAsync(record, 0, record.Length);
        }
    }
}
