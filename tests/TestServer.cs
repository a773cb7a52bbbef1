/*
 * Runs a throwaway HTTP server for tests, answering each request on one background thread from an
 * in-memory map of paths to bytes. It records how many requests arrived and the last User-Agent,
 * so tests can check what a client sent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MetaVideoEditorEvolved.Helper.Tests
{
    /// <summary>
    /// Serves the given bytes by path from an HttpListener on 127.0.0.1 at a free port, 404 for any other path
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files;
        private int requests;

        public TestServer(Dictionary<string, byte[]> files)
        {
            this.files = files;
            // Binding to port 0 makes the OS pick a free loopback port, which is then released and
            // reused in the HttpListener prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; private set; }

        public string UserAgent { get; private set; }

        public int Requests
        {
            get
            {
                // Incremented on the serving thread with Interlocked and read by the test after
                // its calls return.
                return requests;
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, which ends the loop and
                    // the thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Interlocked.Increment(ref requests);
                UserAgent = context.Request.UserAgent;
                byte[] data;
                // Keys have no leading slash, so a request for "/movie.xml" looks up "movie.xml".
                if (files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out data))
                {
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing the response sends it, with an empty body on a 404.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
