// Stands in for the NetSuite RESTlet that takes new customers: checks the OAuth 1.0 header (consumer
// key and token from the seed rows, HMAC-SHA256 signature) and keeps the customer that it is sent.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TordaDor.Stubs
{
    /// <summary>
    /// Serves POST /app/site/hosting/restlet.nl: 204 No Content for a well signed request, 401 with
    /// a JSON error for another.
    /// </summary>
    public class NetSuiteStub
    {
        private readonly Seed seed;

        public NetSuiteStub(Seed seed)
        {
            this.seed = seed;
        }

        public void Handle(HttpListenerContext context, string body)
        {
            string failure = Verify(context.Request);
            if (failure != null)
            {
                Program.Log("NetSuite refused 401: " + failure);
                HttpStubs.Reply(context, 401, new { error = new { code = "INVALID_LOGIN_ATTEMPT", message = failure } });
                return;
            }
            JsonElement customer = JsonDocument.Parse(body).RootElement;
            Program.Log("NetSuite customer " + seed.Insert("NetSuiteCustomers", "id", HttpStubs.Fields(customer)) + ": " + HttpStubs.Json(customer));
            HttpStubs.Reply(context, 204, null);
        }

        /// <summary>
        /// Null when the Authorization header names a seed consumer and token and its signature is
        /// the HMAC-SHA256 of the signature base string (method, URL, and the oauth_ and query
        /// parameters) with their secrets; else why not.
        /// </summary>
        private string Verify(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("OAuth "))
            {
                return "No OAuth header";
            }
            Dictionary<string, string> oauth = header.Substring(6).Split(',')
                .Select(p => p.Trim().Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Trim('"')) : "");
            Dictionary<string, string> token = seed.Rows("NetSuiteTokens").FirstOrDefault(t =>
                t["ConsumerKey"] == oauth.GetValueOrDefault("oauth_consumer_key") && t["Token"] == oauth.GetValueOrDefault("oauth_token"));
            if (token == null)
            {
                return "Unknown consumer key or token";
            }
            if (oauth.GetValueOrDefault("oauth_signature_method") != "HMAC-SHA256")
            {
                return "Signature method is not HMAC-SHA256";
            }

            List<KeyValuePair<string, string>> parameters = oauth.Where(p => p.Key.StartsWith("oauth_") && p.Key != "oauth_signature").ToList();
            foreach (string pair in request.Url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2);
                parameters.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(kv[0]), kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : ""));
            }
            string normalized = string.Join("&", parameters
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))
                .OrderBy(p => p, StringComparer.Ordinal));
            string url = "http://" + request.Headers["Host"] + request.Url.AbsolutePath;
            string baseString = request.HttpMethod.ToUpperInvariant() + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(normalized);
            string key = Uri.EscapeDataString(token["ConsumerSecret"]) + "&" + Uri.EscapeDataString(token["TokenSecret"]);
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.ASCII.GetBytes(key)))
            {
                string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
                return expected == oauth.GetValueOrDefault("oauth_signature") ? null : "Invalid signature";
            }
        }
    }
}
