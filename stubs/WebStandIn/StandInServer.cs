// Stand-in for the web hosts the program calls (Program.cs lists them): the listener. It takes
// HTTP/1.1 requests in proxy form ("GET http://host/path HTTP/1.1") or origin form with a Host
// header, hands each to the site group that serves the host, and answers with Content-Length and
// "Connection: close". A new group of hosts is one more ISiteGroup passed to the constructor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebStandIn
{
    /// <summary>
    /// Each connection is served on its own background thread, which reads one request, parses its
    /// target, body, parameters and cookies into a StandInRequest, and hands it to the first site
    /// group whose ServesHost accepts the host; hosts that no group accepts get 404.
    /// </summary>
    internal interface ISiteGroup
    {
        bool ServesHost(string host);

        StandInResponse Handle(StandInRequest request);
    }

    internal class StandInRequest
    {
        public string Method;
        public string Host;
        public string Path;
        public string Body = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Cookies = new Dictionary<string, string>();
        // Query and form-encoded body parameters together, query first.
        public Dictionary<string, List<string>> Parameters = new Dictionary<string, List<string>>();

        public string[] Segments
        {
            get { return Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public string Param(string name)
        {
            List<string> values;
            return Parameters.TryGetValue(name, out values) ? values[0] : null;
        }

        public List<string> Params(string name)
        {
            List<string> values;
            return Parameters.TryGetValue(name, out values) ? values : new List<string>();
        }

        public int PageParam(string name)
        {
            return Catalogue.PageNumber(Param(name));
        }

        public string Cookie(string name)
        {
            string value;
            return Cookies.TryGetValue(name, out value) ? value : null;
        }

        public void AddParameters(string encoded)
        {
            foreach (var pair in (encoded ?? "").Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                var equals = pair.IndexOf('=');
                var name = Decode(equals > -1 ? pair.Substring(0, equals) : pair);
                var value = equals > -1 ? Decode(pair.Substring(equals + 1)) : "";
                if (!Parameters.ContainsKey(name))
                {
                    Parameters[name] = new List<string>();
                }
                Parameters[name].Add(value);
            }
        }

        public static string Decode(string text)
        {
            try
            {
                return Uri.UnescapeDataString(text.Replace('+', ' '));
            }
            catch (UriFormatException)
            {
                return text;
            }
        }
    }

    internal class StandInResponse
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public byte[] Body = new byte[0];
        public List<string> SetCookies = new List<string>();

        public static StandInResponse Text(string contentType, string text)
        {
            return new StandInResponse { ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
        }

        public static StandInResponse Html(string html)
        {
            return Text("text/html; charset=utf-8", html);
        }

        public static StandInResponse Json(string json)
        {
            return Text("application/json; charset=utf-8", json);
        }

        public static StandInResponse Bytes(string contentType, byte[] body)
        {
            return new StandInResponse { ContentType = contentType, Body = body };
        }

        public static StandInResponse NotFound(string what)
        {
            var response = Text("text/plain; charset=utf-8", "not found: " + what + "\n");
            response.Status = 404;
            return response;
        }
    }

    internal class StandInServer
    {
        private readonly List<ISiteGroup> _siteGroups;

        public StandInServer(IEnumerable<ISiteGroup> siteGroups)
        {
            _siteGroups = siteGroups.ToList();
        }

        public void Run(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on " + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var input = new BufferedStream(stream);
                    var requestLine = ReadLine(input);
                    if (string.IsNullOrEmpty(requestLine))
                    {
                        return;
                    }
                    var parts = requestLine.Split(' ');
                    var request = new StandInRequest { Method = parts[0].ToUpperInvariant() };
                    string line;
                    while (!string.IsNullOrEmpty(line = ReadLine(input)))
                    {
                        var colon = line.IndexOf(':');
                        if (colon > 0)
                        {
                            // A repeated header name keeps only its last value, whereas HTTP lets
                            // a receiver join repeated values into one list.
                            request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                        }
                    }
                    StandInResponse response;
                    if (request.Method == "CONNECT" || parts.Length < 2)
                    {
                        // No TLS here: an https:// URL sent through this proxy is refused at once.
                        response = StandInResponse.Text("text/plain", "tunnels (https) are not served by this stand-in\n");
                        response.Status = 501;
                        Console.WriteLine(requestLine + " -> 501");
                    }
                    else
                    {
                        ReadBody(request, input, stream);
                        ParseTarget(request, parts[1]);
                        var siteGroup = _siteGroups.FirstOrDefault(s => s.ServesHost(request.Host));
                        response = siteGroup != null ? siteGroup.Handle(request) : StandInResponse.NotFound("host " + request.Host);
                        Console.WriteLine(request.Method + " " + parts[1] + " -> " + response.Status);
                    }
                    Write(stream, request.Method == "HEAD", response);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("error: " + exception.Message);
                }
            }
        }

        private static void ParseTarget(StandInRequest request, string target)
        {
            string hostAndPort;
            string pathAndQuery;
            var scheme = target.IndexOf("://", StringComparison.Ordinal);
            if (scheme > -1)
            {
                var pathStart = target.IndexOf('/', scheme + 3);
                hostAndPort = pathStart > -1 ? target.Substring(scheme + 3, pathStart - scheme - 3) : target.Substring(scheme + 3);
                pathAndQuery = pathStart > -1 ? target.Substring(pathStart) : "/";
            }
            else
            {
                string host;
                hostAndPort = request.Headers.TryGetValue("Host", out host) ? host : "";
                pathAndQuery = target;
            }
            request.Host = hostAndPort.Split(':')[0].ToLowerInvariant();
            var query = pathAndQuery.IndexOf('?');
            request.Path = StandInRequest.Decode(query > -1 ? pathAndQuery.Substring(0, query) : pathAndQuery);
            request.AddParameters(query > -1 ? pathAndQuery.Substring(query + 1) : "");
            string contentType;
            if (request.Headers.TryGetValue("Content-Type", out contentType) && contentType.Contains("application/x-www-form-urlencoded"))
            {
                request.AddParameters(request.Body);
            }
            string cookies;
            if (request.Headers.TryGetValue("Cookie", out cookies))
            {
                foreach (var cookie in cookies.Split(';'))
                {
                    var equals = cookie.IndexOf('=');
                    if (equals > 0)
                    {
                        request.Cookies[cookie.Substring(0, equals).Trim()] = StandInRequest.Decode(cookie.Substring(equals + 1).Trim());
                    }
                }
            }
        }

        private static void ReadBody(StandInRequest request, Stream input, Stream output)
        {
            string value;
            if (request.Headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var interim = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                output.Write(interim, 0, interim.Length);
                output.Flush();
            }
            var body = new MemoryStream();
            if (request.Headers.TryGetValue("Transfer-Encoding", out value) && value.ToLowerInvariant().Contains("chunked"))
            {
                int size;
                while ((size = Convert.ToInt32(ReadLine(input).Split(';')[0].Trim(), 16)) > 0)
                {
                    Copy(input, body, size);
                    ReadLine(input);
                }
                while (!string.IsNullOrEmpty(ReadLine(input)))
                {
                }
            }
            else if (request.Headers.TryGetValue("Content-Length", out value))
            {
                Copy(input, body, int.Parse(value));
            }
            request.Body = Encoding.UTF8.GetString(body.ToArray());
        }

        private static void Copy(Stream input, Stream output, int count)
        {
            var buffer = new byte[8192];
            while (count > 0)
            {
                var read = input.Read(buffer, 0, Math.Min(count, buffer.Length));
                if (read <= 0)
                {
                    throw new IOException("connection closed inside the request body");
                }
                output.Write(buffer, 0, read);
                count -= read;
            }
        }

        private static string ReadLine(Stream input)
        {
            var line = new MemoryStream();
            int next;
            while ((next = input.ReadByte()) > -1 && next != '\n')
            {
                if (next != '\r')
                {
                    line.WriteByte((byte)next);
                }
            }
            if (next == -1 && line.Length == 0)
            {
                return null;
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }

        private static void Write(Stream stream, bool headOnly, StandInResponse response)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(Reason(response.Status)).Append("\r\n");
            head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
            foreach (var cookie in response.SetCookies)
            {
                head.Append("Set-Cookie: ").Append(cookie).Append("\r\n");
            }
            // Each connection carries exactly one request and is then closed, unlike the HTTP/1.1
            // default of keeping the connection open for further requests.
            head.Append("Connection: close\r\n\r\n");
            var headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            if (!headOnly)
            {
                stream.Write(response.Body, 0, response.Body.Length);
            }
            stream.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200:
                    return "OK";
                case 404:
                    return "Not Found";
                case 501:
                    return "Not Implemented";
                default:
                    // Any status other than 200, 404 and 501 goes out with the reason phrase
                    // "Status" instead of its standard HTTP phrase.
                    return "Status";
            }
        }
    }
}
