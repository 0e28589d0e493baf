/*
 * Runs a loopback HTTP server for tests. The constructor finds a free port, starts an HttpListener
 * on it, and runs a background thread that records each request and hands its context to the
 * test's answer callback. The callback usually finishes the response with Send. Dispose closes the
 * listener, which ends the thread's loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Calvomex.ModManager.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 (a free port) that hands each request to the test and records it.</summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Prefix { get; }
        public List<HttpListenerRequest> Requests { get; } = new List<HttpListenerRequest>();

        public LocalServer(Action<HttpListenerContext> answer)
        {
            // Binding port 0 lets the operating system choose a free port. The probe is stopped at
            // once so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Prefix + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which ends the loop and the
                    // thread.
                    try { context = _listener.GetContext(); } catch { return; }
                    // The test reads Requests from its own thread, so adds are locked.
                    lock (Requests) Requests.Add(context.Request);
                    // An exception in the answer is swallowed, so one failed reply does not stop
                    // the server.
                    try { answer(context); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public static void Send(HttpListenerContext context, byte[] body, int status = 200)
        {
            context.Response.StatusCode = status;
            // The length is set before the body is written, and Close then ends the response.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
