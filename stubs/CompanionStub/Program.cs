// Stand-in for the WelneLia app's companion API on a monitored PC (the real one reads the PC's
// hardware sensors). It serves fixed data from a JSON file over the API that the Hub's
// CompanionClient speaks, so the Hub can be tried and tested without a monitored PC.
//
//   CompanionStub.exe [--bind ADDRESS] [--port PORT] [--token TOKEN] [--host-name NAME] [--data FILE]
//
// --bind: the address to listen on (default 127.0.0.1; + listens on all addresses).
// --port: default 8765. --token: when given, every request needs "Authorization: Bearer TOKEN".
// --host-name: the name /api/health and /api/snapshot report (default the machine name).
// --data: {"quicklook":{...},"sensors":[...],"alerts":[...]}, served as read.
// It prints its pairing JSON on start and then serves until killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace CompanionStub
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        private static int Main(string[] args)
        {
            string bind = "127.0.0.1";
            int port = 8765;
            string token = null;
            string hostName = Environment.MachineName;
            var data = new Dictionary<string, object>();

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("Missing value after " + args[i]);
                    switch (args[i++])
                    {
                        case "--bind": bind = value; break;
                        case "--port": port = int.Parse(value); break;
                        case "--token": token = value; break;
                        case "--host-name": hostName = value; break;
                        case "--data": data = (Dictionary<string, object>)Serializer.DeserializeObject(File.ReadAllText(value)); break;
                        default: throw new ArgumentException("Unknown option " + args[i - 1]);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("Usage: CompanionStub [--bind ADDRESS] [--port PORT] [--token TOKEN] [--host-name NAME] [--data FILE]");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + bind + ":" + port + "/");
            listener.Start();

            Console.WriteLine("WelneLia companion stand-in listening on http://" + bind + ":" + port + "/api/");
            Console.WriteLine(Serializer.Serialize(new Dictionary<string, object>
            {
                ["displayName"] = hostName,
                ["host"] = bind == "+" || bind == "*" ? hostName : bind,
                ["port"] = port,
                ["token"] = token ?? string.Empty,
            }));

            // One request at a time, until the process is killed.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, token, hostName, data);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context, string token, string hostName, Dictionary<string, object> data)
        {
            if (!string.IsNullOrEmpty(token) && context.Request.Headers["Authorization"] != "Bearer " + token)
            {
                Write(context.Response, 401, new Dictionary<string, object> { ["app"] = "WelneLia", ["error"] = "token required" });
                return;
            }

            switch (context.Request.Url.AbsolutePath.TrimEnd('/'))
            {
                case "/api/health":
                    Write(context.Response, 200, new Dictionary<string, object> { ["app"] = "WelneLia", ["hostName"] = hostName });
                    break;
                case "/api/snapshot":
                    Write(context.Response, 200, new Dictionary<string, object> { ["hostName"] = hostName });
                    break;
                case "/api/quicklook":
                    Write(context.Response, 200, data.TryGetValue("quicklook", out object quicklook) ? quicklook : new Dictionary<string, object>());
                    break;
                case "/api/sensors":
                    Write(context.Response, 200, data.TryGetValue("sensors", out object sensors) ? sensors : new object[0]);
                    break;
                case "/api/alerts":
                    Write(context.Response, 200, data.TryGetValue("alerts", out object alerts) ? alerts : new object[0]);
                    break;
                default:
                    Write(context.Response, 404, new Dictionary<string, object> { ["app"] = "WelneLia", ["error"] = "not found" });
                    break;
            }
        }

        private static void Write(HttpListenerResponse response, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Serializer.Serialize(body));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
