// Stand-in infrastructure: a small HTTP server on 127.0.0.1 that each stand-in for an outside
// service builds on. It is not part of the program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf.StandIns
{
    /// <summary>
    /// Binds 127.0.0.1 on a free port and hands each request to Handle on a pool thread, except a
    /// GET of a path given to Serve, which it answers itself. An exception in Handle answers 500
    /// with a JSON error body.
    /// </summary>
    public abstract class StandInServer
    {
        protected static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly ConcurrentDictionary<string, KeyValuePair<string, byte[]>> _served = new ConcurrentDictionary<string, KeyValuePair<string, byte[]>>();
        private HttpListener _listener;

        /// <summary>The address with no trailing slash, e.g. http://127.0.0.1:50123.</summary>
        public string BaseUrl { get; private set; }

        public void Start()
        {
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = GetType().Name }.Start();
        }

        protected abstract void Handle(HttpListenerContext context);

        /// <summary>Answers a GET of path with body from now on; returns the full address.</summary>
        protected string Serve(string path, string contentType, byte[] body)
        {
            _served[path] = new KeyValuePair<string, byte[]>(contentType, body);
            return BaseUrl + path;
        }

        private void Loop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    KeyValuePair<string, byte[]> file;
                    try
                    {
                        if (context.Request.HttpMethod == "GET" && _served.TryGetValue(context.Request.Url.AbsolutePath, out file)) Write(context, 200, file.Key, file.Value);
                        else Handle(context);
                    }
                    catch (Exception ex)
                    {
                        try { WriteJson(context, 500, new { error = ex.Message }); } catch { }
                    }
                });
            }
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The key of the Authorization header: what follows the auth scheme, whatever that scheme is named.</summary>
        protected static string AuthorizationKey(HttpListenerRequest request)
        {
            string authorization = (request.Headers["Authorization"] ?? "").Trim();
            return authorization.Substring(authorization.IndexOf(' ') + 1);
        }

        /// <summary>Answers 401 when the key check failed; returns whether it passed.</summary>
        protected static bool Allowed(HttpListenerContext context, bool allowed)
        {
            if (!allowed) WriteJson(context, 401, new { error = new { message = "invalid api key" } });
            return allowed;
        }

        /// <summary>The SHA-256 of data in lower-case hex.</summary>
        public static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(data)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        protected static byte[] ReadBody(HttpListenerContext context)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        protected static string ReadText(HttpListenerContext context)
        {
            return Encoding.UTF8.GetString(ReadBody(context));
        }

        /// <summary>The JSON object of the body; an empty object when the body is blank or no object.</summary>
        protected static Dictionary<string, object> ReadJson(HttpListenerContext context)
        {
            string text = ReadText(context);
            return (string.IsNullOrWhiteSpace(text) ? null : Json.DeserializeObject(text) as Dictionary<string, object>) ?? new Dictionary<string, object>();
        }

        /// <summary>The value under key when node is a JSON object that has it, else null.</summary>
        protected static object Field(object node, string key)
        {
            var dict = node as Dictionary<string, object>;
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Field as text; "" when it is missing or null.</summary>
        protected static string Str(object node, string key)
        {
            object value = Field(node, key);
            return value == null ? "" : Convert.ToString(value);
        }

        protected static void WriteJson(HttpListenerContext context, int status, object value)
        {
            Write(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(value)));
        }

        protected static void Write(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.OutputStream.Close();
        }
    }
}
