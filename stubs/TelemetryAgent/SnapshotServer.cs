// A plain stand-in for the Zalratro Telemetry Agent: it makes no estimates. It answers
// GET http://127.0.0.1:18741/snapshot with the content of a file that the user writes, read afresh
// at each request, so the values can be changed while it runs.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Caltavel.TelemetryAgent
{
    public sealed class SnapshotServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string file;

        public SnapshotServer(string file)
        {
            this.file = file;
            listener.Prefixes.Add("http://127.0.0.1:18741/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                byte[] body = null;
                if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/snapshot")
                {
                    // A file that is missing or being written answers 503 and the next request tries again.
                    try { body = File.ReadAllBytes(file); }
                    catch (IOException) { context.Response.StatusCode = 503; }
                }
                else { context.Response.StatusCode = 404; }
                if (body != null)
                {
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
