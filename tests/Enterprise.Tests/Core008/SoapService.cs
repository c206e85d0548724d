/*
 * Serves canned SOAP replies from a local HttpListener. The constructor picks a free port, listens
 * on Url plus the given path, and starts a background thread that handles one request at a time.
 * Each request body is loaded as XML and passed to the answer function, and the returned string is
 * wrapped in a SOAP envelope. Dispose closes the listener, which makes the loop fail with one of
 * the caught exceptions and so ends the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// A SOAP endpoint on a free port of this machine, under Url + path: each request's envelope
    /// goes to the handler, whose answer is sent back as the body of the reply envelope.
    /// </summary>
    sealed class SoapService : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public SoapService(string path, Func<XmlDocument, string> answer)
        {
            // Binding to port 0 lets the system choose a free port; the TcpListener is stopped
            // again so that HttpListener can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add(Url + path);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives, so requests are answered one
                        // after another, never in parallel.
                        HttpListenerContext context = listener.GetContext();
                        XmlDocument request = new XmlDocument();
                        request.Load(context.Request.InputStream);
                        // The answer is inserted as raw markup inside soap:Body, so it must be XML
                        // that fits there, not escaped text.
                        byte[] reply = Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='utf-8'?><soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>"
                            + answer(request) + "</soap:Body></soap:Envelope>");
                        context.Response.ContentType = "text/xml; charset=utf-8";
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
