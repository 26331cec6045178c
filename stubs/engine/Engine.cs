// Stand-in for the Bridelio engine (the JVM program started as jre/bin/java.exe
// with bridelio-boot.jar), which is not in this repository. It serves the two
// paths the native host uses on 127.0.0.1 at a free port, prints its URL on
// stdout as the engine does, and exits when its standard input ends.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Bridelio.EngineStandIn
{
    static class Engine
    {
        const string BootPage =
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>Bridelio</title></head>"
            + "<body><div id=\"scene\">Bridelio 正在启动…</div></body></html>";

        static void Main()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() => Serve(http)) { IsBackground = true }.Start();
            Console.WriteLine("http://127.0.0.1:" + port + "/__loading");

            // The host closes our stdin when its window closes.
            Console.In.ReadToEnd();
            http.Stop();
        }

        static void Serve(HttpListener http)
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); }
                catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath;
                string body = null;
                string type = "text/html; charset=utf-8";
                if (path == "/__loading")
                {
                    body = BootPage;
                }
                else if (path == "/__native/info")
                {
                    body = "{\"bundleVersion\":\"" + BundleVersion() + "\"}";
                    type = "application/json; charset=utf-8";
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                    body = "not found";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        // The bundle's version is its content hash, read anew at each request.
        static string BundleVersion()
        {
            using (var sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(File.ReadAllBytes("bridelio-client.bin"));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
