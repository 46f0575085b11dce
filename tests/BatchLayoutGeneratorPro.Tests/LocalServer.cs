/*
 * Runs an HttpListener on a free loopback port with a background loop that takes each request,
 * records its path and body, and sends the fixed status and JSON body. The loop ends when Dispose
 * stops the listener, because the pending wait then throws. Tests read Requests to see what the
 * code under test sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BatchLayoutGeneratorPro.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for one test: each request is answered by the given status and
    /// body and recorded as "path?form-body". Dispose stops it.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public string Url { get; }

        public LocalServer(int status, string body)
        {
            // The port comes from FreePort.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Stopping the listener makes the pending wait throw; catching it ends the
                    // loop without error.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                        lock (Requests) Requests.Add(ctx.Request.Url.AbsolutePath + "?" + reader.ReadToEnd());
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>A port nothing listens on (taken from the system, then released).</summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
