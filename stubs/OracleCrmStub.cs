// Stands in for Oracle CRM On Demand's REST API as TordaDor calls it: sign-in with Basic credentials
// for a JSESSIONID, account and user lookups from the seed rows, and new leads and their tasks.

using System.Net;
using System.Text;
using System.Text.Json;

namespace TordaDor.Stubs
{
    /// <summary>
    /// Serves /OnDemand/user/Rest/Connection and /OnDemand/user/Rest/latest/{Accounts, Users,
    /// Leads, Leads/{Id}/child/Activities}.
    /// </summary>
    public class OracleCrmStub
    {
        private const string Latest = "/OnDemand/user/Rest/latest/";
        private readonly Seed seed;
        /// <summary>
        /// In this stub, sessions are never removed, so a JSESSIONID stays valid until the process
        /// ends, unlike Oracle CRM On Demand, where sessions time out.
        /// </summary>
        private readonly HashSet<string> sessions = new HashSet<string>();

        public OracleCrmStub(Seed seed)
        {
            this.seed = seed;
        }

        public void Handle(HttpListenerContext context, string body)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            if (path == "/OnDemand/user/Rest/Connection")
            {
                SignIn(context);
                return;
            }
            Cookie session = request.Cookies["JSESSIONID"];
            lock (sessions)
            {
                if (session == null || !sessions.Contains(session.Value))
                {
                    Program.Log("CRM refused " + request.HttpMethod + " " + path + ": no session");
                    HttpStubs.Reply(context, 401, new { error = "Not signed in" });
                    return;
                }
            }

            string[] parts = path.StartsWith(Latest) ? path.Substring(Latest.Length).Split('/') : new string[0];
            if (request.HttpMethod == "GET" && parts.Length == 1 && (parts[0] == "Accounts" || parts[0] == "Users"))
            {
                Query(context, parts[0]);
            }
            else if (request.HttpMethod == "POST" && parts.Length == 1 && parts[0] == "Leads")
            {
                Dictionary<string, string> lead = HttpStubs.Fields(JsonDocument.Parse(body).RootElement.GetProperty("Leads")[0]);
                int id = seed.Insert("Leads", "Id", lead);
                Program.Log("CRM lead " + id + ": " + HttpStubs.Json(lead));
                HttpStubs.Reply(context, 201, new { Leads = new[] { new { Id = id.ToString(), links = new { self = new { href = Latest + "Leads/" + id } } } } });
            }
            else if (request.HttpMethod == "POST" && parts.Length == 4 && parts[0] == "Leads" && parts[2] == "child" && parts[3] == "Activities")
            {
                if (!seed.Rows("Leads").Any(l => l["Id"] == parts[1]))
                {
                    Program.Log("CRM refused task: no lead " + parts[1]);
                    HttpStubs.Reply(context, 404, new { error = "No lead " + parts[1] });
                    return;
                }
                Dictionary<string, string> task = HttpStubs.Fields(JsonDocument.Parse(body).RootElement.GetProperty("Activities")[0]);
                task["LeadId"] = parts[1];
                int id = seed.Insert("Activities", "Id", task);
                Program.Log("CRM task " + id + " for lead " + parts[1] + ": " + HttpStubs.Json(task));
                HttpStubs.Reply(context, 201, new { Activities = new[] { new { Id = id.ToString() } } });
            }
            else
            {
                HttpStubs.Reply(context, 404, new { error = "No resource " + request.HttpMethod + " " + path });
            }
        }

        /// <summary>
        /// A seed user's name and password give 200 and a new JSESSIONID cookie; others get 401.
        /// </summary>
        private void SignIn(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            string credentials = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) : "";
            string userName = credentials.Split(':')[0];
            if (!seed.Rows("CrmLogins").Any(l => l["UserName"] + ":" + l["Password"] == credentials))
            {
                Program.Log("CRM refused sign-in of " + userName);
                HttpStubs.Reply(context, 401, new { error = "Wrong user name or password" });
                return;
            }
            string session = Guid.NewGuid().ToString("N");
            lock (sessions)
            {
                sessions.Add(session);
            }
            Program.Log("CRM sign-in of " + userName);
            context.Response.AppendCookie(new Cookie("JSESSIONID", session, "/"));
            HttpStubs.Reply(context, 200, new { });
        }

        /// <summary>
        /// The rows of a collection that match every Field='Value' clause of q (separated by ';'),
        /// with the requested fields only.
        /// </summary>
        private void Query(HttpListenerContext context, string collection)
        {
            Dictionary<string, string> query = context.Request.Url.Query.TrimStart('?').Split('&')
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
            List<string[]> clauses = query.GetValueOrDefault("q", "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Split('=', 2).Select(s => s.Trim().Trim('\'')).ToArray())
                .ToList();
            string[] fields = query.GetValueOrDefault("fields", "").Split(',').Select(f => f.Trim()).ToArray();

            var rows = seed.Rows(collection)
                .Where(r => clauses.All(c => r.GetValueOrDefault(c[0]) == c[1]))
                .Select(r => fields.Where(r.ContainsKey).ToDictionary(f => f, f => r[f]))
                .ToList();
            HttpStubs.Reply(context, 200, new Dictionary<string, object> { { collection, rows } });
        }
    }
}
