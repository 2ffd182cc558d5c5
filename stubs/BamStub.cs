// Stands in for the BAMv2 lead API: takes a lead as a JSON object with a bearer key from the seed
// rows, keeps it under a new uuid and answers with that uuid.

using System.Net;
using System.Text.Json;

namespace TordaDor.Stubs
{
    /// <summary>
    /// Serves POST /api/lead.
    /// </summary>
    public class BamStub
    {
        private readonly Seed seed;

        public BamStub(Seed seed)
        {
            this.seed = seed;
        }

        public void Handle(HttpListenerContext context, string body)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            if (!seed.Rows("BamKeys").Any(k => authorization == "Bearer " + k["Key"]))
            {
                Program.Log("BAM refused 401: " + body);
                HttpStubs.Reply(context, 401, new { error = "Unknown API key" });
                return;
            }
            JsonElement lead;
            try
            {
                lead = JsonDocument.Parse(body).RootElement;
            }
            catch (JsonException)
            {
                lead = default(JsonElement);
            }
            if (context.Request.HttpMethod != "POST" || lead.ValueKind != JsonValueKind.Object)
            {
                Program.Log("BAM refused 400: " + body);
                HttpStubs.Reply(context, 400, new { error = "The body must be a JSON object" });
                return;
            }
            string uuid = Guid.NewGuid().ToString();
            Dictionary<string, string> row = HttpStubs.Fields(lead);
            row["uuid"] = uuid;
            seed.Insert("BamLeads", "Id", row);
            Program.Log("BAM lead " + uuid + ": " + HttpStubs.Json(row));
            HttpStubs.Reply(context, 201, new { uuid = uuid });
        }
    }
}
