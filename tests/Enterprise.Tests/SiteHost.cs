using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Enterprise.Tests
{
    /// <summary>Runs a site folder on the web host of bin/ (WebHost.exe) on a free loopback port.</summary>
    public sealed class SiteHost : IDisposable
    {
        /// <summary>
        /// bin/ is reached by going four directories up from the test output folder.
        /// </summary>
        public static readonly string RootBin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));
        readonly Process process;
        public readonly int Port;
        public readonly string Root;

        /// <summary>The SharePoint web application's site (site/ at the repository root), started by its start script on the farm file given.</summary>
        public static readonly string SharePointSite = Path.Combine(Path.GetDirectoryName(RootBin), "site");

        public SiteHost(string root, params string[] assemblies)
        {
            Root = root;
            // WebHost.exe and the named assemblies are copied into the site's own bin/.
            // Overwriting lets a later run reuse the same folder.
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            foreach (string name in assemblies)
                File.Copy(Path.Combine(RootBin, name), Path.Combine(root, "bin", name), true);
            File.Copy(Path.Combine(RootBin, "WebHost.exe"), Path.Combine(root, "bin", "WebHost.exe"), true);
            Port = FreePort();
            process = Start(new ProcessStartInfo("mono", $"\"{Path.Combine(root, "bin", "WebHost.exe")}\" --port {Port} --root \"{root}\"") { WorkingDirectory = root });
        }

        /// <summary>The MVC admin site (025_WFAdminWeb), started by its start script on the farm file given.</summary>
        public static readonly string AdminWebSite = Path.Combine(Path.GetDirectoryName(RootBin), "025_WFAdminWeb");

        SiteHost(string farm, string root)
        {
            Root = root;
            Port = FreePort();
            // The start script gets the port as its only argument, and the farm file reaches the
            // site through SHAREPOINT_FARM.
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(Root, "start.sh")}\" {Port}");
            start.EnvironmentVariables["SHAREPOINT_FARM"] = farm;
            process = Start(start);
        }

        public static SiteHost SharePoint(string farm) { return new SiteHost(farm, SharePointSite); }

        public static SiteHost AdminWeb(string farm) { return new SiteHost(farm, AdminWebSite); }

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped before the
            // host binds it, so the port is only free at the time it is read.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Start(ProcessStartInfo start)
        {
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process p = Process.Start(start);
            // This blocks until the host writes its first line of output. Without it, the first
            // request could reach a port nobody listens on yet.
            p.StandardOutput.ReadLine();
            return p;
        }

        public HttpWebResponse Get(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{Port}{path}");
            // Redirects are not followed so that tests can assert on the 3xx status and its
            // Location header.
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            // Error statuses arrive as a WebException and their response is returned for
            // asserting. Failures with no response, such as a timeout, still throw.
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
        }

        /// <summary>Posts a form (name=value pairs, URL-encoded here).</summary>
        public HttpWebResponse Post(string path, params string[] form)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{Port}{path}");
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var body = new System.Text.StringBuilder();
            // Items are read as name, value pairs; an odd last item has no value and is skipped.
            for (int i = 0; i + 1 < form.Length; i += 2)
                body.Append(body.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(form[i])).Append('=').Append(Uri.EscapeDataString(form[i + 1]));
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body.ToString());
            using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
