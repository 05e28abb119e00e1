// Stand-in for the broker's remote dealing gateway, which is not rebuilt here: it lets the
// program run on this machine. Every request is answered 200, text/plain, with what arrived:
// the method, the path and query, the headers the program sends, and the request body.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class Gateway
    {
        private static readonly string[] EchoedHeaders = { "Version", "X-IG-API-KEY", "CST", "X-SECURITY-TOKEN", "_method", "Content-Type" };

        public static void Start(string prefix)
        {
            var listener = new HttpListener() { Prefixes = { prefix } };
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    var request = context.Request;
                    var text = new StringBuilder($"{request.HttpMethod} {request.Url!.PathAndQuery}\n");
                    foreach (var name in EchoedHeaders)
                    {
                        if (request.Headers[name] != null)
                        {
                            text.Append($"{name}: {request.Headers[name]}\n");
                        }
                    }
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        text.Append("\n" + reader.ReadToEnd());
                    }
                    using (var response = context.Response)
                    {
                        response.ContentType = "text/plain";
                        var buffer = Encoding.UTF8.GetBytes(text.ToString());
                        response.ContentLength64 = buffer.Length;
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                }
            });
        }

        static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "http://127.0.0.1:9100/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
