/*
 * Creates a lead record in NetSuite by posting JSON to a REST endpoint signed with OAuth 1.0 token
 * credentials and HMAC-SHA256. The constructor loads keys, secrets, realm, URL and the entity
 * status id from appSettings. CreateNetSuiteLead calls PostCustomer, which generates a timestamp
 * and nonce, signs them with generateSignature, builds the Authorization header and sends the body
 * from PayLoad. PayLoad maps the lead through netSuiteRoot, which applies configured defaults and
 * turns the interest text into a number through a stored procedure. The result is true only when
 * the server answers 204 No Content.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

// NLog Logger
using NLog;

namespace TordaDor
{
    public class NetSuiteService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region "Properties"

        /// <summary>
        /// Timestamp, nonce and signature are overwritten on every PostCustomer call, so they hold
        /// only the values of the most recent request.
        /// </summary>
        private string oauth_timestamp { get; set; }

        private string oauth_nonce { get; set; }

        private string oauth_signature { get; set; }

        private string oauth_consumer_key { get; set; }

        private string oauth_token { get; set; }

        private string OAuth_realm { get; set; }

        private string oauth_signature_method { get; set; }

        private string oauth_version { get; set; }

        public string consumer_secret { get; set; }

        private string token_secret { get; set; }

        /// <summary>
        /// Kept as the raw config string and parsed to an int in netSuiteRoot; a non-numeric value
        /// throws there and PostCustomer returns false.
        /// </summary>
        private string entityStatus_id { get; set; }

        private string urlPost { get; set; }

        public string LeadGuid { get; set; }

        #endregion

        #region "Constructor"

        /// <summary>
        /// Every setting is read once here, and missing keys leave the fields null. A null urlPost
        /// or entityStatus_id later throws inside PostCustomer, where the exception is caught and
        /// logged.
        /// </summary>
        public NetSuiteService(string strLeadGuid)
        {
            oauth_consumer_key = ConfigurationManager.AppSettings["oauth_consumer_key"];
            oauth_token = ConfigurationManager.AppSettings["oauth_token"];
            OAuth_realm = ConfigurationManager.AppSettings["OAuth_realm"];
            oauth_signature_method = ConfigurationManager.AppSettings["oauth_signature_method"];
            oauth_version = ConfigurationManager.AppSettings["oauth_version"];
            consumer_secret = ConfigurationManager.AppSettings["consumer_secret"];
            token_secret = ConfigurationManager.AppSettings["token_secret"];
            entityStatus_id = ConfigurationManager.AppSettings["entityStatus_id"];
            urlPost = ConfigurationManager.AppSettings["urlPost"];
            LeadGuid = strLeadGuid;

        }


        #endregion
        #region "Methods"

        public bool CreateNetSuiteLead(RequestData leadRoot, string dealerTitle, int subsidiary)
        {
            return PostCustomer(leadRoot, dealerTitle, subsidiary);
        }
        private bool PostCustomer(RequestData leadRoot, string dealerTitle, int subsidiary)
        {
            bool status = false;
            try
            {
                // Constructing the Uri first makes a malformed urlPost throw into the catch before
                // any signing is done.
                Uri uri = new Uri(urlPost);
                // The timestamp and nonce signed below must be the same values sent in the header.
                // Regenerating either between the two steps would make the signature mismatch.
                oauth_timestamp = GenerateTimeStamp();
                oauth_nonce = GenerateNonce(12);

                SortedDictionary<string, string> paramData = new SortedDictionary<string, string> { { "q", PayLoad(leadRoot, dealerTitle, subsidiary) } };
                String fsign = generateSignature("POST", oauth_timestamp, oauth_nonce, paramData, urlPost);
                if (fsign.Contains("+"))
                {
                    fsign = fsign.Replace("+", "%2B");
                }

                oauth_signature = fsign;
                var client = new RestClient(urlPost);
                // -1 removes the request timeout, so the call waits as long as the server takes.
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);

                // Header parameters are written as name="value" pairs joined by commas, with the
                // realm first. The signature is already percent-encoded by generateSignature, so
                // it is inserted without further encoding.
                StringBuilder authHeaderStr = new StringBuilder();
                authHeaderStr.AppendFormat("OAuth realm=\"{0}\",", OAuth_realm);
                authHeaderStr.AppendFormat("oauth_consumer_key=\"{0}\",", oauth_consumer_key);
                authHeaderStr.AppendFormat("oauth_token=\"{0}\",", oauth_token);
                authHeaderStr.AppendFormat("oauth_signature_method=\"{0}\",", oauth_signature_method);
                authHeaderStr.AppendFormat("oauth_timestamp=\"{0}\",", oauth_timestamp);
                authHeaderStr.AppendFormat("oauth_nonce=\"{0}\",", oauth_nonce);
                authHeaderStr.AppendFormat("oauth_version=\"{0}\",", oauth_version);
                authHeaderStr.AppendFormat("oauth_signature=\"{0}\"", oauth_signature);

                request.AddHeader("Authorization", authHeaderStr.ToString());
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Cookie", "NS_ROUTING_VERSION=LAGGING");

                // PayLoad runs again here, repeating the interest lookup; this is the JSON that is
                // actually logged and sent.
                string payload = PayLoad(leadRoot, dealerTitle, subsidiary);

                logger.Info(LeadGuid + " - TordaDor.NetSuiteService_PostCustomer: Netsuite - Json Payload: " + payload);

                request.AddParameter("application/json", payload, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                string responseString = response.Content;

                // Only 204 No Content counts as success. Any other status, including 200 or 201,
                // returns false and logs the response body.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    status = true;
                    logger.Info(LeadGuid + " - TordaDor.NetSuiteService_PostCustomer: Netsuite worked - " + responseString);
                }
                else
                {
                    status = false;
                    logger.Info(LeadGuid + " - TordaDor.NetSuiteService_PostCustomer: Netsuite NOT worked - " + responseString);
                }
            }
            catch (Exception ex)
            {
                // Any exception from configuration parsing, signing or the HTTP call ends here and
                // yields false.
                status = false;
                logger.Info(LeadGuid + " - TordaDor.NetSuiteService_PostCustomer: Exception - " + ex.Message);
            }

            return status;

        }
        /// <summary>
        /// Builds the OAuth 1.0 signature base string,
        /// METHOD&amp;encoded-URL&amp;encoded-parameters, from the six oauth_ values. It signs that
        /// string with HMAC-SHA256 whatever oauth_signature_method names.
        /// </summary>
        public string generateSignature(string httpMethod, string timestamp, string nonce, SortedDictionary<string, string> data, string url)
        {
            // SortedDictionary keeps the keys in the order the base string needs: consumer_key,
            // nonce, signature_method, timestamp, token, version.
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>{
                {"oauth_consumer_key", oauth_consumer_key },
                {"oauth_token", oauth_token},
                { "oauth_signature_method", oauth_signature_method},
                { "oauth_timestamp", timestamp},
                { "oauth_nonce", nonce},
                { "oauth_version", oauth_version}
            };

            string normUrl = httpMethod;
            normUrl = normUrl.ToUpper();
            normUrl += "&";

            // The whole URL is escaped as one value, so ':' and '/' become %3A and %2F.
            String encodedURL = Uri.EscapeDataString(url);

            normUrl += encodedURL;
            normUrl += "&";

            bool firstElement = true;

            foreach (KeyValuePair<string, string> param in parameters)
            {
                if (firstElement)
                {
                    // Each pair is escaped together with its separators, so '=' becomes %3D and
                    // the joining '&' becomes %26. For example, nonce 123 adds
                    // "%26oauth_nonce%3D123". This gives the parameter string a single layer of
                    // encoding inside the base string.
                    normUrl += Uri.EscapeDataString(param.Key + "=" + param.Value);
                    firstElement = false;
                }
                else
                {
                    normUrl += Uri.EscapeDataString("&" + param.Key + "=" + param.Value);
                }

            }

            // The HMAC key is the consumer secret and the token secret joined by '&'; both secrets
            // are used as is, without percent-encoding.
            string hmackey = consumer_secret + "&" + token_secret;
            string returnString = "";

            // ASCII encoding turns any non-ASCII character in the key or base string into '?', so
            // these inputs are expected to be plain ASCII.
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            byte[] keyBytes = asciiEncoding.GetBytes(hmackey);
            byte[] inputBytes = asciiEncoding.GetBytes(normUrl);

            using (var hmacsha256 = new HMACSHA256(keyBytes))
            {
                byte[] hashBytes = hmacsha256.ComputeHash(inputBytes);

                // The Base64 digest is percent-encoded, so '+', '/' and '=' come back as %2B, %2F
                // and %3D.
                returnString = Uri.EscapeDataString(Convert.ToBase64String(hashBytes));

            }
            return returnString;
        }

        public string GenerateTimeStamp()
        {
            // Counts whole seconds since the Unix epoch in UTC, dropping any fraction, and returns
            // them as decimal text; 1000000000.5 seconds becomes "1000000000".
            Int32 unixTimestamp = (Int32)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

            return unixTimestamp.ToString();
        }

        /// <summary>
        /// Draws 20 random bytes, reads the first four as a signed int and returns its absolute
        /// value as decimal text. The nonce is therefore one to ten digits long.
        /// </summary>
        public string GenerateNonce(int length)
        {
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] uintBuffer = new byte[20];

            rng.GetBytes(uintBuffer);
            rng.Dispose();
            int randomNumber = Math.Abs(BitConverter.ToInt32(uintBuffer, 0));
            return randomNumber.ToString();
        }

        #endregion

        #region "Private Functions"
        /// <summary>
        /// Maps the incoming lead onto a NetSuiteRoot. Communication method, purpose, interest and
        /// promotions start from configured defaults, and each is replaced by the lead's value when
        /// that value is non-empty.
        /// </summary>
        private NetSuiteRoot netSuiteRoot(RequestData leadRoot, string dealerTitle, int subsidiary)
        {
            string preferredMethodofCommunication = ConfigurationManager.AppSettings["PreferredMethodofCommunication"];
            string purpose = ConfigurationManager.AppSettings["Purpose"];
            string areaofInterest = ConfigurationManager.AppSettings["AreaofInterest"];
            string receivepromotions = ConfigurationManager.AppSettings["receivepromotions"];


            //set  default value

            if (!string.IsNullOrEmpty(leadRoot.PreferredMethodofCommunication))
            {
                preferredMethodofCommunication = leadRoot.PreferredMethodofCommunication;
            }
            if (!string.IsNullOrEmpty(leadRoot.Purpose))
            {
                purpose = leadRoot.Purpose;
            }
            if (!string.IsNullOrEmpty(leadRoot.AreaofInterest))
            {
                areaofInterest = leadRoot.AreaofInterest;
            }
            // Interest is checked after AreaofInterest, so it wins when both are set:
            // AreaofInterest "A" and Interest "B" give "B".
            if (!string.IsNullOrEmpty(leadRoot.Interest))
            {
                areaofInterest = leadRoot.Interest;
            }
            var root = new NetSuiteRoot();
            // Parsed on every call, so a non-numeric entityStatus_id setting throws here and
            // PostCustomer reports failure.
            root.entityStatus_id = Int32.Parse(entityStatus_id);
            root.firstName = leadRoot.FirstName;
            root.lastName = leadRoot.LastName;
            root.email = leadRoot.EmailAddress;
            root.phone = leadRoot.Phone;
            root.addressline1 = leadRoot.Address;
            root.addressline2 = "";
            root.zipcode = leadRoot.PostalCode;
            root.category = 1;
            root.subsidiary = subsidiary;
            root.receivepromotions = receivepromotions;
            root.Purpose = purpose;
            root.SelectaProduct = "";
            // The interest text becomes a number through the database lookup, with the configured
            // interestValue as the fallback.
            root.AreaofInterest = getInterestTypeValue(areaofInterest);
            root.PreferredMethodofCommunication = preferredMethodofCommunication;
            root.message = leadRoot.Notes;
            root.SserviceDate = "";
            root.SserviceTime = "";
            root.addressBook_addr1 = leadRoot.Address;
            root.addressBook_city = leadRoot.City;
            // The country is always "United States", whatever the lead's address.
            root.addressBook_refName = "United States";
            root.addressBook_state = leadRoot.State;
            root.addressBook_zip = leadRoot.PostalCode;
            root.addressBook_defaultBilling = true;
            root.addressBook_defaultShipping = true;
            return root;
        }

        /// <summary>
        /// Escapes quotes, backslashes and control characters so a value can sit inside a JSON
        /// string literal. It adds no surrounding quotes; PayLoad writes those itself.
        /// </summary>
        private static string JsonText(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value);
        }

        /// <summary>
        /// Builds the request JSON by string concatenation. The many newline and space fragments
        /// between fields are JSON whitespace and do not change the parsed object.
        /// </summary>
        private string PayLoad(RequestData leadRoot, string dealerTitle, int subsidiary)
        {
            var root = netSuiteRoot(leadRoot, dealerTitle, subsidiary);

            // Convert.ToString on a bool gives "True" or "False", which are not valid JSON, so
            // both flags are lowercased to true or false before being written as bare literals.
            string addressBook_defaultBilling = Convert.ToString(root.addressBook_defaultBilling).ToLower();
            string addressBook_defaultShipping = Convert.ToString(root.addressBook_defaultShipping).ToLower();

            // Text fields go through JsonText and are quoted. The entityStatus id, category and
            // subsidiary are written as bare numbers, while the interest number is written in
            // quotes as a string. addressline2, SelectaProduct and the service date and time are
            // always empty strings.
            string postdata = "{\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"entityStatus\": {\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n      \"id\": " + root.entityStatus_id + " " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    },\r\n            " +
              "\n \n \n \n \"firstName\": \"" + JsonText(root.firstName) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"lastName\":  \"" + JsonText(root.lastName) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"email\":  \"" + JsonText(root.email) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"phone\":  \"" + JsonText(root.phone) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"addressline1\":  \"" + JsonText(root.addressline1) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"addressline2\": \"\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"zipcode\":  \"" + JsonText(root.zipcode) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"category\":  " + root.category + ", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"subsidiary\": " + root.subsidiary + ", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"receivepromotions\":  \"" + JsonText(root.receivepromotions) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"Purpose\": \"" + JsonText(root.Purpose) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"SelectaProduct\": \"\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"custentityprimary_interest\":  \"" + root.AreaofInterest + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"PreferredMethodofCommunication\": \"" + JsonText(root.PreferredMethodofCommunication) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"custentity_questioncomment\":  \"" + JsonText(root.message) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"SserviceDate\":\"\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"SserviceTime\":\"\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    \"addressBook\":{\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n        \"items\": [ {\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n            \"addressBookAddress\": {\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n       \"addr1\": \"" + JsonText(root.addressBook_addr1) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n       \"city\": \"" + JsonText(root.addressBook_city) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n       \"country\": {\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n         \"refName\": \"" + JsonText(root.addressBook_refName) + "\"\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n       },\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n       \"state\": \"" + JsonText(root.addressBook_state) + "\", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n       \"zip\": \"" + JsonText(root.addressBook_zip) + "\"\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n         },\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n         \"defaultBilling\": " + addressBook_defaultBilling + ", " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n         \"defaultShipping\": " + addressBook_defaultShipping + "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n        }]\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n    }\r\n            " +
              "\n\r\n            " +
              "\n                    \r\n            " +
              "\n\r\n            " +
              "\n}";

            return postdata;

        }



        /// <summary>
        /// Runs the stored procedure with the interest description as its only parameter and
        /// returns the result sets it produces in a DataSet. Callers read only the first table.
        /// </summary>
        private DataSet GetNetSuiteDealerInterestType(string InterestDescription)
        {
            SqlConnection myConnection;
            SqlDataAdapter myAdapter;
            DataSet ds = new DataSet();

            //Establish connection
            myConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["CPORTConnectionString"].ToString());

            //Build command
            
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = "Melmevik_SP_Get_NetSuite_Dealer_InterestType";
           
            myCommand.CommandType = CommandType.StoredProcedure;
            myCommand.Connection = myConnection;

            myCommand.Parameters.AddWithValue("@InterestDescription", InterestDescription);

            //open connection(s)
            myConnection.Open();

            //send to table
            myAdapter = new SqlDataAdapter();
            myAdapter.SelectCommand = myCommand;
            // Because the connection was opened explicitly, Fill leaves it open, which is why it
            // is closed afterwards.
            myAdapter.Fill(ds);

            //clean up
            myConnection.Close();

            return ds;
        }

        /// <summary>
        /// Returns the InterestValue column from the lookup's first table. When no row matches or
        /// the lookup throws, it returns the configured interestValue instead.
        /// </summary>
        private int getInterestTypeValue(string InterestDescription)
        {
            // This parse sits outside the try, so a missing or non-numeric interestValue setting
            // throws to the caller instead of being handled here.
            int val = Int32.Parse(ConfigurationManager.AppSettings["interestValue"]);
            try
            {
                DataSet ds = GetNetSuiteDealerInterestType(InterestDescription);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Each row overwrites val, so with several matching rows the last one wins.
                    // The cast requires a non-null int column; any other value throws, and the
                    // catch restores the default.
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        val = (Int32)dr["InterestValue"];
                    }
                }
            }
            catch (Exception)
            {
                val = Int32.Parse(ConfigurationManager.AppSettings["interestValue"]);
            }

            return val;
        }
        /// <summary>
        /// Maps twelve fixed interest descriptions to the numbers 1 to 12 and returns 2 for
        /// anything else. Comparisons are exact and case-sensitive, so the input must match a
        /// literal character for character. A null input throws because Equals is called on it.
        /// </summary>
        private int getInterestTypeValue1(string input)
        {
            int val = 2;

            if (input.Equals("Water Softening and Salt-Free Conditioner"))
                val = 1;

            if (input.Equals("Drinking Water System"))
                val = 2;


            if (input.Equals("Bottled Water"))
                val = 3;

            if (input.Equals("Commercial / Indsutrial"))
                val = 4;


            if (input.Equals("Billing, Customer Service, Repair, Salt"))
                val = 5;

            if (input.Equals("Existing Customer-Service or Delivery"))
                val = 6;

            if (input.Equals("Water Testing"))
                val = 7;

            if (input.Equals("Water Filtration"))
                val = 8;

            if (input.Equals("Water Softening"))
                val = 9;

            if (input.Equals("Water Delivery/Water Coolers"))
                val = 10;

            if (input.Equals("Bottleless Water Coolers"))
                val = 11;

            if (input.Equals("Other, Please explain below"))
                val = 12;

            return val;
        }
        #endregion
    }
}
