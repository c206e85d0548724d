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
        public static readonly string RootBin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));
        readonly Process process;
        public readonly int Port;
        public readonly string Root;

        public SiteHost(string root, params string[] assemblies)
        {
            Root = root;
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            foreach (string name in assemblies)
                File.Copy(Path.Combine(RootBin, name), Path.Combine(root, "bin", name), true);
            File.Copy(Path.Combine(RootBin, "WebHost.exe"), Path.Combine(root, "bin", "WebHost.exe"), true);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(root, "bin", "WebHost.exe")}\" --port {Port} --root \"{root}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root });
            process.StandardOutput.ReadLine();
        }

        public HttpWebResponse Get(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{Port}{path}");
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; }
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
