using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Backend.Tests.Client
{
    /// <summary>
    /// A one-route-table HTTP server on 127.0.0.1 for tests: the handler answers each request with
    /// a status and a JSON body.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, HttpListenerResponse, string> _handler;

        public LoopbackServer(Func<HttpListenerRequest, HttpListenerResponse, string> handler)
        {
            _handler = handler;
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var body = Encoding.UTF8.GetBytes(_handler(context.Request, context.Response) ?? "");
                context.Response.ContentType = "application/vnd.cyvetor.v3+json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
