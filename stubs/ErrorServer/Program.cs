// Stand-in for the error-report server (errors.example), which can't be had here. It listens on
// the loopback port given; AppConfig reaches it when http_proxy=http://127.0.0.1:PORT is set.
// Each POST is printed (INST_ID, APP_VERSION and CRITICAL headers, then the body) and answered 200.
using System;
using System.IO;
using System.Net;

namespace ErrorServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("error-report server listening on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod == "POST")
                {
                    Console.WriteLine("POST " + request.Url.AbsolutePath);
                    Console.WriteLine("INST_ID: " + request.Headers["INST_ID"]);
                    Console.WriteLine("APP_VERSION: " + request.Headers["APP_VERSION"]);
                    Console.WriteLine("CRITICAL: " + request.Headers["CRITICAL"]);
                    Console.WriteLine(new StreamReader(request.InputStream).ReadToEnd());
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
