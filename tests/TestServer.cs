/*
 * A small HTTP server for tests. It takes a free loopback port found by briefly binding port 0,
 * then answers each request through the handle callback, accepting one request after another
 * through chained BeginGetContext calls.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace BrateLix.Tests {
    // 测试用 HTTP 服务：127.0.0.1 上的空闲端口，handle 返回 null = 404
    sealed class TestServer : IDisposable {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public TestServer(Func<HttpListenerRequest, byte[]> handle) {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(OnContext, handle);
        }

        void OnContext(IAsyncResult ar) {
            HttpListenerContext ctx;
            // After Dispose, EndGetContext throws and the chain of accepts stops here.
            try { ctx = listener.EndGetContext(ar); } catch { return; }
            // The next accept is queued before the handler runs, passing the handler along in
            // AsyncState.
            listener.BeginGetContext(OnContext, ar.AsyncState);
            byte[] body = null;
            // A handler that throws is treated like one returning null, which gives a 404.
            try { body = ((Func<HttpListenerRequest, byte[]>)ar.AsyncState)(ctx.Request); } catch { }
            if (body == null) ctx.Response.StatusCode = 404;
            else ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }
}
