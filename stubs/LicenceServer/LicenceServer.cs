// Stand-in for the licence web server that sybeTro's Certification.NetActivation posts to: an HTTP
// server on loopback that records each request it gets and always refuses it (403, empty body). It
// never hands out an activation code.
// Run alone: LicenceServer <port>  (serves http://127.0.0.1:<port>/ until killed)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace LicenceServerStandIn
{
    public class LicenceServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>Each request as "METHOD /path body".</summary>
        public List<string> Requests { get; } = new List<string>();

        public LicenceServer(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is InvalidOperationException)
            {
                return;
            }
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body;
            lock (Requests)
                Requests.Add(request);
            Console.WriteLine("licence stand-in: refused " + request);
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (new LicenceServer(int.Parse(args[0])))
            {
                Console.WriteLine($"licence stand-in: refusing every request at http://127.0.0.1:{args[0]}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
