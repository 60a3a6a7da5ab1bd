// Stand-in for an InfluxDB 2.x server, for tests and the example only: it is not InfluxDB.
// It answers just what InfluxV2UploadService calls, POST /api/v2/write for one org, bucket and
// token, checks each line of line protocol and keeps the accepted points in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;

namespace InfluxV2Stub
{
    /// <summary>
    /// One accepted point; field values are kept as written, so 3i stays an integer field.
    /// </summary>
    public class LinePoint
    {
        public string Measurement { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public Dictionary<string, string> Fields { get; set; }
        public long? Timestamp { get; set; }
    }

    public class InfluxV2StubServer : IDisposable
    {
        // float, integer (i), unsigned (u), boolean or quoted string
        private static readonly Regex FieldValue = new Regex(
            @"^(-?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?|-?\d+i|\d+u|t|T|true|True|TRUE|f|F|false|False|FALSE|""([^""\\]|\\.)*"")$");

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _org, _bucket, _token;
        private readonly List<LinePoint> _points = new List<LinePoint>();

        public InfluxV2StubServer(string url, string org, string bucket, string token)
        {
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _org = org;
            _bucket = bucket;
            _token = token;
        }

        /// <summary>Points accepted so far, in the order written.</summary>
        public List<LinePoint> Points
        {
            get { lock (_points) return _points.ToList(); }
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        public void Dispose() => _listener.Close();

        private void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(ar);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            using (var response = context.Response)
                response.StatusCode = Handle(context.Request);
        }

        private int Handle(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/v2/write")
                return 404;
            if (request.Headers["Authorization"] != "Token " + _token)
                return 401;
            // Only org and bucket are read from the query. InfluxDB also reads a precision
            // parameter that sets the timestamp unit, nanoseconds by default; this stub ignores it
            // and keeps the number as sent.
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            if (query["org"] != _org || query["bucket"] != _bucket)
                return 404;

            string body;
            // The body is read as plain text, whereas InfluxDB also accepts a gzip body marked by
            // a Content-Encoding: gzip header.
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                body = reader.ReadToEnd();
            var points = new List<LinePoint>();
            foreach (var line in body.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                var point = Parse(line);
                if (point == null)
                    return 400;
                points.Add(point);
            }
            lock (_points)
                _points.AddRange(points);
            foreach (var point in points)
                Console.WriteLine($"{point.Measurement} {string.Join(",", point.Tags.Select(t => t.Key + "=" + t.Value))} " +
                                  $"{string.Join(",", point.Fields.Select(f => f.Key + "=" + f.Value))} {point.Timestamp}");
            return 204;
        }

        /// <summary>
        /// measurement[,tag=value...] field=value[,field=value...] [timestamp]; null when the line
        /// does not parse. Escaped characters are not supported.
        /// </summary>
        private static LinePoint Parse(string line)
        {
            var parts = SplitOutsideQuotes(line, ' ');
            if (parts.Count < 2 || parts.Count > 3)
                return null;
            var head = parts[0].Split(',');
            var tags = Pairs(head.Skip(1));
            var fields = Pairs(SplitOutsideQuotes(parts[1], ','));
            if (head[0].Length == 0 || tags == null || fields == null || fields.Count == 0
                || fields.Values.Any(v => !FieldValue.IsMatch(v)))
                return null;
            long timestamp = 0;
            if (parts.Count == 3 && !long.TryParse(parts[2], out timestamp))
                return null;
            return new LinePoint
            {
                Measurement = head[0],
                Tags = tags,
                Fields = fields,
                Timestamp = parts.Count == 3 ? timestamp : (long?)null
            };
        }

        private static Dictionary<string, string> Pairs(IEnumerable<string> items)
        {
            var pairs = new Dictionary<string, string>();
            foreach (var item in items)
            {
                int eq = item.IndexOf('=');
                if (eq <= 0 || eq == item.Length - 1 || !pairs.TryAdd(item.Substring(0, eq), item.Substring(eq + 1)))
                    return null;
            }
            return pairs;
        }

        private static List<string> SplitOutsideQuotes(string text, char separator)
        {
            var parts = new List<string>();
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '"' && (i == 0 || text[i - 1] != '\\'))
                    quoted = !quoted;
                else if (text[i] == separator && !quoted)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>
        /// InfluxV2Stub [url] [org] [bucket] [token]; defaults http://localhost:8086/ org bucket token.
        /// </summary>
        public static void Main(string[] args)
        {
            string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
            var url = Arg(0, "http://localhost:8086/");
            using var server = new InfluxV2StubServer(url, Arg(1, "org"), Arg(2, "bucket"), Arg(3, "token"));
            server.Start();
            Console.WriteLine($"InfluxDB 2.x stand-in listening on {url}; press Ctrl+C to stop.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
