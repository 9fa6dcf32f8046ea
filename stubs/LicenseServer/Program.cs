// Stand-in for the product's licence server, which cannot be had here. It serves the loopback
// address given as its argument (for example http://127.0.0.1:5080/) and answers every /activate
// and /validate request with a licence response of success false and a refusal message: it
// always refuses, so no key is ever activated through it.
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LicenseServer
{
    public static class Program
    {
        public const string RefusalMessage = "This licence server stand-in refuses every licence key.";

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using var listener = Start(prefix);
            Console.WriteLine("Licence server stand-in listening on " + prefix);
            Task.Delay(-1).Wait();
        }

        /// <summary>
        /// Starts answering on the prefix and returns the listener; stopping it ends the service.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    Answer(context);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
            bool known = path.EndsWith("/activate", StringComparison.OrdinalIgnoreCase)
                      || path.EndsWith("/validate", StringComparison.OrdinalIgnoreCase);

            // The JSON names are the licence API's response contract.
            string json = JsonSerializer.Serialize(new
            {
                success = false,
                license = (object)null,
                message = known ? RefusalMessage : "Unknown licence API endpoint.",
            });
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = known ? 200 : 404;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
