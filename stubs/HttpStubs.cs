// The HTTP side of the stand-ins: one listener on 127.0.0.1 that hands each request to the stand-in
// for Oracle CRM On Demand, the BAMv2 lead API or the NetSuite RESTlet by its path.

using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TordaDor.Stubs
{
    /// <summary>
    /// Serves the HTTP stand-ins at the paths of the OracleRestUrl, BamDevEndPoint,
    /// BamProdEndPoint and urlPost settings.
    /// </summary>
    public class HttpStubs
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly OracleCrmStub crm;
        private readonly BamStub bam;
        private readonly NetSuiteStub netSuite;

        public HttpStubs(Seed seed)
        {
            crm = new OracleCrmStub(seed);
            bam = new BamStub(seed);
            netSuite = new NetSuiteStub(seed);
        }

        public void Start(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/OnDemand/user/Rest/"))
                {
                    crm.Handle(context, body);
                }
                else if (path == "/api/lead")
                {
                    bam.Handle(context, body);
                }
                else if (path == "/app/site/hosting/restlet.nl")
                {
                    netSuite.Handle(context, body);
                }
                else
                {
                    Reply(context, 404, new { error = "No stand-in serves " + path });
                }
            }
            catch (Exception e)
            {
                Program.Log("HTTP " + context.Request.HttpMethod + " " + path + " failed: " + e.Message);
                Reply(context, 500, new { error = e.Message });
            }
        }

        /// <summary>
        /// Answers with a status and, unless it is null, a JSON body.
        /// </summary>
        public static void Reply(HttpListenerContext context, int status, object json)
        {
            context.Response.StatusCode = status;
            if (json != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Json(json));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        public static string Json(object value)
        {
            return JsonSerializer.Serialize(value, JsonOptions);
        }

        /// <summary>
        /// The members of a JSON object as text; null stays null, objects and arrays stay JSON.
        /// </summary>
        public static Dictionary<string, string> Fields(JsonElement element)
        {
            return element.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.Null ? null : p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText());
        }
    }
}
