using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// A web server on 127.0.0.1 for the stream tests: answers each path it was given, 404 otherwise,
/// and remembers which paths were asked for.
/// </summary>
sealed class Serve : IDisposable {
    readonly HttpListener listener = new HttpListener();
    public readonly string Root;
    public readonly List<string> Asked = new List<string>();

    public Serve(Dictionary<string, string> pages) {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Root = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Root); listener.Start();
        new Thread(() => {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                lock (Asked) Asked.Add(context.Request.Url.AbsolutePath);
                string page;
                var body = pages.TryGetValue(context.Request.Url.AbsolutePath, out page) ? Encoding.UTF8.GetBytes(page) : new byte[0];
                context.Response.StatusCode = page == null ? 404 : 200;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); }
}
