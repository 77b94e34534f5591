// Small working stand-in for the Lightspeed eCom customers API, which can't be reached from here:
// serves count.json and paged customers.json from a JSON array of customers, behind Basic
// authorization, on 127.0.0.1.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LightspeedApi
{
    public static class TLightspeedApi
    {
        /// <summary>
        /// Usage: LightspeedApi PORT KEY SECRET; serves the customers of customers.json until ended.
        /// </summary>
        public static void Main(string[] aArgs)
        {
            var customers = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "customers.json"));
            Start(int.Parse(aArgs[0]), aArgs[1], aArgs[2], customers);
            Console.WriteLine($"Listening on http://127.0.0.1:{aArgs[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on 127.0.0.1:aPort for the given key and secret; stop the returned listener
        /// to end it.
        /// </summary>
        public static HttpListener Start(int aPort, string aKey, string aSecret, string aCustomersJson)
        {
            var customers = JsonNode.Parse(aCustomersJson).AsArray();
            var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{aKey}:{aSecret}"));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{aPort}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    Answer(context, authorization, customers);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext aContext, string aAuthorization, JsonArray aCustomers)
        {
            var request = aContext.Request;
            var match = Regex.Match(request.Url.AbsolutePath, "^/[^/]+/customers(/count)?\\.json$");
            JsonNode body;
            if (request.Headers["Authorization"] != aAuthorization)
            {
                aContext.Response.StatusCode = 401;
                body = new JsonObject { ["error"] = "Unauthorized" };
            }
            else if (!match.Success)
            {
                aContext.Response.StatusCode = 404;
                body = new JsonObject { ["error"] = "Not found" };
            }
            else if (match.Groups[1].Success)
            {
                body = new JsonObject { ["count"] = aCustomers.Count };
            }
            else
            {
                var limit = int.TryParse(request.QueryString["limit"], out var l) ? l : 50;
                var page = int.TryParse(request.QueryString["page"], out var p) ? p : 1;
                var customers = aCustomers.Skip((page - 1) * limit).Take(limit).Select(c => c.DeepClone());
                body = new JsonObject { ["customers"] = new JsonArray(customers.ToArray()) };
            }

            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            aContext.Response.ContentType = "application/json";
            aContext.Response.OutputStream.Write(bytes);
            aContext.Response.Close();
        }
    }
}
