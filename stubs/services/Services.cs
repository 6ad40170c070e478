// Stand-in for the flasher's two servers, on this machine (the flasher's App.config points at it):
//   flash=PORT   the flash automation service, which is the licence server: it refuses every
//                request (403), as no licence can verify.
//   update=PORT  the update service: GET /update?product=P answers the release (release=FILE,
//                default this program; version=V, default 4.1.0; sha256=HEX overrides the hash it
//                announces), and /files/NAME serves the file.
// Started with neither, it is that release: it records its start (path and arguments) in
// $XDG_STATE_HOME/stub-release.log and ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Services
{
    static int Main(string[] args)
    {
        var options = args.Where(a => a.Contains("=")).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
        if (!options.ContainsKey("flash") && !options.ContainsKey("update"))
        {
            string state = Environment.GetEnvironmentVariable("XDG_STATE_HOME") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local", "state");
            Directory.CreateDirectory(state);
            File.AppendAllText(Path.Combine(state, "stub-release.log"), typeof(Services).Assembly.Location + " " + string.Join(" ", args) + "\n");
            return 0;
        }
        var listeners = new List<HttpListener>();
        string value;
        if (options.TryGetValue("flash", out value)) listeners.Add(Listen(value, (request, response) => Reply(response, 403, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"license refused\"}"))));
        if (options.TryGetValue("update", out value))
        {
            string release = options.ContainsKey("release") ? options["release"] : typeof(Services).Assembly.Location, port = value;
            byte[] data = File.ReadAllBytes(release);
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            listeners.Add(Listen(port, (request, response) => {
                if (request.Url.AbsolutePath == "/update")
                    Reply(response, 200, "application/json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                        { "product", request.QueryString["product"] }, { "version", options.ContainsKey("version") ? options["version"] : "4.1.0" },
                        { "sha256", options.ContainsKey("sha256") ? options["sha256"] : hash }, { "bytes", data.LongLength },
                        { "url", "http://127.0.0.1:" + port + "/files/" + Path.GetFileName(release) }, { "mirrors", new string[0] } })));
                else if (request.Url.AbsolutePath == "/files/" + Path.GetFileName(release)) Reply(response, 200, "application/octet-stream", data);
                else Reply(response, 404, "text/plain", new byte[0]);
            }));
        }
        Console.WriteLine("services ready");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static HttpListener Listen(string port, Action<HttpListenerRequest, HttpListenerResponse> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() => {
            while (true)
            {
                var context = listener.GetContext();
                try { handle(context.Request, context.Response); } catch { }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Reply(HttpListenerResponse response, int status, string type, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }
}
