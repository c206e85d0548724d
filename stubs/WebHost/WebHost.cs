// Stand-in for the xsp4 web server: Debian's xsp4 does not start on Mono 6.8 (it needs TLS types
// that Mono.Security no longer has). It serves one ASP.NET application folder on 127.0.0.1 through
// System.Web's own hosting (ApplicationHost), as xsp4 does.
// Usage: mono WebHost.exe --port 8080 --root <site folder> [--shared _layouts,_vti_bin]   (the folder's bin/ must hold WebHost.exe)
// --shared names folders of the site that answer under every path, as SharePoint's _layouts and _vti_bin answer
// under each web: /sites/demo/_layouts/x.aspx runs <site folder>/_layouts/x.aspx, and the request's URL stays as asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string root = Directory.GetCurrentDirectory();
            string[] shared = new string[0];
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--root") root = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--shared") shared = args[i + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            // As IIS, a site's files are found whatever their case: System.Web compares paths without case under MONO_IOMAP
            // case or all, and MapPath (below) finds the file.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_IOMAP"))) Environment.SetEnvironmentVariable("MONO_IOMAP", "case");
            var app = (Application)ApplicationHost.CreateApplicationHost(typeof(Application), "/", root);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ serving " + root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // Each request on its own thread, so a page may call a service of the same site.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Serve(app, context, shared);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        try { context.Response.StatusCode = 500; context.Response.Close(); } catch { }
                    }
                });
            }
        }

        static void Serve(Application app, HttpListenerContext context, string[] shared)
        {
            HttpListenerRequest request = context.Request;
            var headers = new List<string>();
            foreach (string name in request.Headers.AllKeys)
                headers.Add(name + ": " + request.Headers[name]);
            byte[] body = new byte[0];
            if (request.HasEntityBody)
                using (var buffer = new MemoryStream()) { request.InputStream.CopyTo(buffer); body = buffer.ToArray(); }
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string query = request.Url.Query.TrimStart('?');
            string served = path;
            foreach (string folder in shared)
            {
                int i = path.IndexOf("/" + folder + "/", StringComparison.OrdinalIgnoreCase);
                if (i > 0) served = path.Substring(i);
            }
            Answer answer = app.Process(request.HttpMethod, path, served, query, headers.ToArray(), body);
            HttpListenerResponse response = context.Response;
            response.StatusCode = answer.Status;
            foreach (string header in answer.Headers)
            {
                int colon = header.IndexOf(':');
                string name = header.Substring(0, colon), value = header.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = value;
                else if (name.Equals("Location", StringComparison.OrdinalIgnoreCase)) response.RedirectLocation = value;
                else response.Headers.Add(name, value);
            }
            response.ContentLength64 = answer.Body.Length;
            response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
            response.Close();
        }
    }

    [Serializable]
    public class Answer
    {
        public int Status = 200;
        public List<string> Headers = new List<string>();
        public byte[] Body;
    }

    /// <summary>The ASP.NET application, living in its own application domain.</summary>
    public class Application : MarshalByRefObject
    {
        public Application() { HttpApplication.RegisterModule(typeof(UserModule)); }

        public override object InitializeLifetimeService() { return null; }

        public Answer Process(string verb, string path, string served, string query, string[] headers, byte[] body)
        {
            var output = new MemoryStream();
            var request = new WorkerRequest(verb, path, served, query, headers, body, output);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            request.Answer.Body = output.ToArray();
            return request.Answer;
        }
    }

    /// <summary>As IIS with Windows authentication, a request runs as a user: the account WebHost runs as.</summary>
    public class UserModule : IHttpModule
    {
        static readonly string Login = (string.IsNullOrEmpty(Environment.UserDomainName) ? "" : Environment.UserDomainName + "\\") + Environment.UserName;

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                if (context.User == null)
                    context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(Login, "Negotiate"), new string[0]);
            };
        }

        public void Dispose() { }
    }

    class WorkerRequest : SimpleWorkerRequest
    {
        readonly string verb, path, served, query;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly byte[] body;
        readonly Stream output;
        public readonly Answer Answer = new Answer();
        public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);

        /// <param name="path">the path asked for (the request's URL)</param>
        /// <param name="served">the path of the file that answers it (path info included)</param>
        public WorkerRequest(string verb, string path, string served, string query, string[] headerLines, byte[] body, Stream output)
            : base(served.TrimStart('/'), query, null)
        {
            this.verb = verb; this.path = path; this.served = served; this.query = query; this.body = body; this.output = output;
            foreach (string line in headerLines)
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
            }
        }

        public override string GetHttpVerbName() { return verb; }
        public override string GetUriPath() { return path; }
        public override string GetRawUrl() { return string.IsNullOrEmpty(query) ? path : path + "?" + query; }
        public override string GetFilePath()
        {
            // The path up to and including the file name of a page or service (.aspx, .asmx, ...); the rest is path info.
            string[] parts = served.Split('/');
            var file = new StringBuilder();
            foreach (string part in parts)
            {
                if (part.Length == 0) continue;
                file.Append('/').Append(part);
                if (part.IndexOf('.') > 0) break;
            }
            return file.Length == 0 ? "/" : file.ToString();
        }
        public override string GetPathInfo() { return served.Substring(GetFilePath().Length == 1 ? served.Length : GetFilePath().Length); }
        // IIS finds a site's files whatever their case (a view named by an action written in lower case, ...).
        public override string MapPath(string virtualPath) { return IgnoringCase(base.MapPath(virtualPath)); }
        static string IgnoringCase(string path)
        {
            string parent = Path.GetDirectoryName(path);
            if (parent == null || File.Exists(path) || Directory.Exists(path)) return path;
            parent = IgnoringCase(parent);
            if (Directory.Exists(parent))
                foreach (string entry in Directory.GetFileSystemEntries(parent))
                    if (string.Equals(Path.GetFileName(entry), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) return entry;
            return Path.Combine(parent, Path.GetFileName(path));
        }
        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }
        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : null;
        }
        public override string[][] GetUnknownRequestHeaders()
        {
            var list = new List<string[]>();
            foreach (var pair in headers)
                if (GetKnownRequestHeaderIndex(pair.Key) < 0) list.Add(new[] { pair.Key, pair.Value });
            return list.ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        // The request's URL names the host and port that the client asked for (Host header), as in IIS.
        Uri Host { get { string host; return new Uri("http://" + (headers.TryGetValue("Host", out host) ? host : "127.0.0.1") + "/"); } }
        public override string GetServerName() { return Host.Host; }
        public override int GetLocalPort() { return Host.Port; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override void SendStatus(int statusCode, string statusDescription) { Answer.Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { Answer.Headers.Add(GetKnownResponseHeaderName(index) + ": " + value); }
        public override void SendUnknownResponseHeader(string name, string value) { Answer.Headers.Add(name + ": " + value); }
        public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
        public override void EndOfRequest() { Done.Set(); }
    }
}
