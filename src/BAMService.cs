/*
 * Sends a lead to a remote REST endpoint as JSON and emails an error report when delivery fails.
 * All the work happens inside the BamService constructor: it picks the endpoint and token from the
 * environment string and builds an HTML-encoded text summary of the lead. It then calls
 * BamRestSharp2, which builds the body through PayLoad and posts it, retrying once. PayLoad also
 * stores the JSON it built in the public body property, so after construction that property holds
 * the last payload. A false result from BamRestSharp2 is what triggers the error email through
 * Helper.
 */
using System;
using System.Web;
using System.Web.Services;
using NLog;
using System.Configuration;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Net;
using RestSharp;
using System.Xml.Serialization;

namespace TordaDor
{
    public class BamService
    {
        /// <summary>
        /// Set by the constructor to the caller's token for PROD and STG, or to the BamDevApiKey
        /// setting for any other environment, and sent as a Bearer token.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Written by PayLoad on each call and holds the JSON string last built; nothing in this
        /// class reads it back.
        /// </summary>
        public string body { get; set; }
        /// <summary>
        /// Prefixes every log line in BamRestSharp2 so the entries for one lead can be grouped; the
        /// constructor sets it first, before any send or logging.
        /// </summary>
        public string LeadGuid { get; set; }

        /// <summary>
        /// The constructor always replaces this initial prod value: it sets the dev endpoint and
        /// switches back to prod only when the environment is PROD.
        /// </summary>
        public string BamEndPoint = ConfigurationManager.AppSettings["BamProdEndPoint"];

        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the outcome of the constructor's send; it is assigned only there and is not
        /// exposed.
        /// </summary>
        private bool leadRep = false;

        /// <summary>
        /// Does the whole send during construction, so creating an instance performs network I/O
        /// and may send an email. For example, "STG" keeps the dev endpoint but uses the passed
        /// token, while "DEV" uses the dev endpoint and the BamDevApiKey setting. The comparisons
        /// are exact and case-sensitive, so "prod" takes the non-PROD path with the dev endpoint
        /// and the dev key.
        /// </summary>
        public BamService(string environment, RequestData lead, string token, string recipients, string strLeadGuid, string strDealerID)
        {
            LeadGuid = strLeadGuid;
            BamEndPoint = ConfigurationManager.AppSettings["BamDevEndPoint"];
            if (environment == "PROD")
            {
                BamEndPoint = ConfigurationManager.AppSettings["BamProdEndPoint"];
            }

            // Builds an HTML summary of the lead that is passed only to the error email call. Each
            // value is HTML-encoded so lead text is shown as text, and each line ends with a br
            // tag plus a newline.
            string strMessage = String.Empty;

            strMessage += "FirstName : " + HttpUtility.HtmlEncode(lead.FirstName) + "<br/>\n";
            strMessage += "LastName : " + HttpUtility.HtmlEncode(lead.LastName) + "<br/>\n";
            strMessage += "EmailAddress : " + HttpUtility.HtmlEncode(lead.EmailAddress) + "<br/>\n";
            strMessage += "DigitalPlatformId : " + HttpUtility.HtmlEncode(lead.DigitalPlatformId) + "<br/>\n";
            strMessage += "Phone : " + HttpUtility.HtmlEncode(lead.Phone) + "<br/>\n";
            strMessage += "Address : " + HttpUtility.HtmlEncode(lead.Address) + "<br/>\n";
            strMessage += "City : " + HttpUtility.HtmlEncode(lead.City) + "<br/>\n";
            // The lead's State value is labelled Province here, while the JSON payload sends it
            // under the state key.
            strMessage += "Province : " + HttpUtility.HtmlEncode(lead.State) + "<br/>\n";
            strMessage += "PostalCode : " + HttpUtility.HtmlEncode(lead.PostalCode) + "<br/>\n";
            strMessage += "Interest : " + HttpUtility.HtmlEncode(lead.Interest) + "<br/>\n";
            strMessage += "Product : " + HttpUtility.HtmlEncode(lead.Product) + "<br/>\n";
            strMessage += "ScheduleDate : " + HttpUtility.HtmlEncode(lead.ScheduleDate) + "<br/>\n";
            strMessage += "ScheudleTime : " + HttpUtility.HtmlEncode(lead.ScheduleTime) + "<br/>\n";
            strMessage += "ServiceRequestReason : " + HttpUtility.HtmlEncode(lead.ServiceRequestReason) + "<br/>\n";
            strMessage += "programName : " + HttpUtility.HtmlEncode(lead.ProgramName) + "<br/>\n";
            strMessage += "DealerID : " + HttpUtility.HtmlEncode(strDealerID) + "<br/>\n";
            strMessage += "VendorTrackingNumber : " + HttpUtility.HtmlEncode(lead.VendorTrackingNumber) + "<br/>\n";
            strMessage += "Comments : " + HttpUtility.HtmlEncode(lead.Notes) + "<br/>\n";
            strMessage += "Melmevik Lead ID : " + HttpUtility.HtmlEncode(lead.MelmevikID) + "<br/>\n";
            strMessage += "LeadSource : tordador.melmevik.com<br/>\n";

            // Both branches send the same lead and report failure the same way; they differ only
            // in where the token comes from.
            if (environment == "PROD" || environment == "STG")
            {
                this.Token = token;

                leadRep = this.BamRestSharp2(this.Token, this.BamEndPoint, lead); 

                if (!leadRep)
                {
                    Helper h = new Helper("");
                    h.SendVendorErrorEmail(strMessage, strDealerID, ":- Error on submitting this Lead to BAMv2");
                }

            }
            else
            {
                this.Token = ConfigurationManager.AppSettings["BamDevApiKey"];

                leadRep = this.BamRestSharp2(this.Token, this.BamEndPoint, lead);

                if (!leadRep)
                {
                    Helper h = new Helper("");
                    h.SendVendorErrorEmail(strMessage, strDealerID, ":- Error on submitting this Lead to BAMv2");
                }
            }
        }

        /// <summary>
        /// Posts the PayLoad JSON with a Bearer header and returns true when either of at most two
        /// attempts gets a response body containing the substring uuid. The HTTP status code is not
        /// checked, so any body containing uuid counts as success. An exception from either attempt
        /// is logged and yields false, and an exception in the first attempt means no second
        /// attempt is made.
        /// </summary>
        public bool BamRestSharp2(string token, string endPoint, RequestData data)
        {
            bool isSent = false;

            try
            {
                string strToken = "Bearer ";
                strToken += token;

                var client = new RestClient(endPoint);
                client.Timeout = -1;

                // This sets a process-wide ServicePointManager value, so it affects every later
                // outbound connection in the AppDomain, not just this client. It is set before
                // Execute so this call's handshake can use TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                var request = new RestRequest(Method.POST);
                // RestSharp 106.10 and 106.15 leave JsonSerializer unset; the log lines below read it.
                request.JsonSerializer = new RestSharp.Serialization.Json.JsonSerializer();

                // The payload is built once and reused by the retry, so both attempts send
                // identical JSON.
                string strPayLoad = this.PayLoad(data);

                logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAMWebservice JSON request: " + strPayLoad);

                // Adding the body under the application/json name makes RestSharp send this string
                // as the raw request body with that content type.
                request.AddParameter("application/json", strPayLoad, ParameterType.RequestBody);
                request.AddHeader("Authorization", strToken);

                logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAMWebservice JSON ContentType: " + request.JsonSerializer.ContentType);

                IRestResponse response = client.Execute(request);

                string strResponse = response.Content;

                // This is a case-sensitive substring test on the raw body, so an empty response or
                // an error text without uuid leads to the retry.
                if (strResponse.Contains("uuid"))
                {
                    isSent = true;
                    logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAM webservice worked: " + strResponse);
                }
                else
                {


                    logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAM webservice NOT worked: " + strResponse);

                    // The retry builds a fresh client and request with the same endpoint, body and
                    // Authorization header, and only this one retry is made.
                    var client2 = new RestClient(endPoint);
                    client2.Timeout = -1;

                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    var request2 = new RestRequest(Method.POST);
                    request2.AddParameter("application/json", strPayLoad, ParameterType.RequestBody);
                    request2.AddHeader("Authorization", strToken);

                    logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAMWebservice JSON ContentType 2: " + request.JsonSerializer.ContentType);

                    IRestResponse response2 = client2.Execute(request2);

                    string strResponse2 = response2.Content;

                    if (strResponse2.Contains("uuid"))
                    {
                        isSent = true;
                        logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAM webservice worked 2: " + strResponse2);
                    }
                    else
                    {
                        logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAM webservice NOT worked 2: " + strResponse2);
                        isSent = false;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Info(this.LeadGuid + " - TordaDor.Service_BAMv2WebserviceCall: BAM webservice FAILED - " + e.Message);
                isSent = false;
            }

            return isSent;
        }

        /// <summary>
        /// Posts a fixed four-field test lead to a hard-coded endpoint and writes the response body
        /// to the console. Every exception is swallowed, so nothing is reported to the caller.
        /// </summary>
        public void PostSampleLead()
        {
            try
            {
                var client = new RestClient("https://dev.bamlt.com/api/lead");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", "Bearer Bearer YOUR_BAM_API_KEY");
                request.AddHeader("Content-Type", "application/json");
                string strBody = "{\"name\":\"John Doe4\",\"phone\":\"555 123 4567\",\"email\":\"test@acme.com\",\"postalCode\":\"12345\"}";
                request.AddParameter("application/json", strBody, ParameterType.RequestBody);
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                IRestResponse response = client.Execute(request);
                Console.WriteLine(response.Content);
            }

            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Builds the lead JSON by string concatenation. Null or empty fields become "". Name and
        /// notes lose form feeds, quotes and backslashes, and line breaks and tabs become spaces, a
        /// CR/LF pair as one, so "Hi\r\nthere" and "Hi\nthere" both become "Hi there".
        /// </summary>
        private string PayLoad(RequestData lead)
        {
            // Every field starts as an empty string, so missing lead values are sent as empty JSON
            // strings rather than as nulls or omitted keys.
            string strFirstName = "";
            string strLastName = "";
            string strFullName = "";
            string strZip = "";
            string strEmailAddress = "";
            string strPhone = "";
            string strAddress = "";
            string strCity = "";
            string strState = "";
            string strInterest = "";
            string strLeadSource = "";
            string strMediaType = "";
            string strVendorProduct = "";
            string strVendorLeadId = "";
            string strVendorSchDate = "";
            string strVendorSchTime = "";
            string strVendorSRR = "";
            string strVendorTrNo = "";
            // This is the only field with a non-empty default, and it is sent for every lead
            // regardless of the lead's data.
            string strHttpReferrer = "https://tordador.melmevik.com";
            string strComments = "";

            if (!string.IsNullOrEmpty(lead.FirstName))
            {
                strFirstName = lead.FirstName;
                // "\r\n" must be replaced before the lone "\r" and "\n" replacements, or the pair
                // would turn into two spaces instead of one.
                strFirstName = strFirstName.Replace("\r\n", " ");
                strFirstName = strFirstName.Replace("\f", string.Empty);
                strFirstName = strFirstName.Replace("\n", " ");
                strFirstName = strFirstName.Replace("\r", " ");
                strFirstName = strFirstName.Replace("\t", " ");
                strFirstName = strFirstName.Replace("\"", string.Empty);
                strFirstName = strFirstName.Replace("\\", string.Empty);
            }

            if (!string.IsNullOrEmpty(lead.LastName))
            {
                strLastName = lead.LastName;
                strLastName = strLastName.Replace("\r\n", " ");
                strLastName = strLastName.Replace("\f", string.Empty);
                strLastName = strLastName.Replace("\n", " ");
                strLastName = strLastName.Replace("\r", " ");
                strLastName = strLastName.Replace("\t", " ");
                strLastName = strLastName.Replace("\"", string.Empty);
                strLastName = strLastName.Replace("\\", string.Empty);
            }

            if (!string.IsNullOrEmpty(lead.Notes))
            {
                strComments = lead.Notes;
                strComments = strComments.Replace("\r\n", " ");
                strComments = strComments.Replace("\f", string.Empty);
                strComments = strComments.Replace("\n", " ");
                strComments = strComments.Replace("\r", " ");
                strComments = strComments.Replace("\t", " ");
                strComments = strComments.Replace("\"", string.Empty);
                strComments = strComments.Replace("\\", string.Empty);
            }

            // FirstName Ann and LastName Lee give Ann Lee, Ann alone gives Ann, and no first name
            // gives just the last name, which may itself be empty. The check uses the cleaned
            // values, so a first name made only of quotes becomes empty and is skipped.
            if (strFirstName != "")
            {
                strFullName = strFirstName;

                if (strLastName != "")
                {
                    strFullName = strFullName + " " + strLastName;
                }
            }
            else
            {
                strFullName = strLastName;
            }

            // Fields from here on are copied without the character cleanup used for names and
            // notes. The JavaScriptStringEncode calls below still escape their quotes, backslashes
            // and control characters.
            if (!string.IsNullOrEmpty(lead.Phone))
            {
                strPhone = lead.Phone;
            }

            if (!string.IsNullOrEmpty(lead.EmailAddress))
            {
                strEmailAddress = lead.EmailAddress;
            }

            if (!string.IsNullOrEmpty(lead.Address))
            {
                strAddress = lead.Address;
            }

            if (!string.IsNullOrEmpty(lead.City))
            {
                strCity = lead.City;
            }

            if (!string.IsNullOrEmpty(lead.State))
            {
                strState = lead.State;
            }

            if (!string.IsNullOrEmpty(lead.Interest))
            {
                strInterest = lead.Interest;
            }

            // These two values are fixed rather than taken from the lead, so every payload carries
            // the same lead source and media type.
            strLeadSource = "Corporate";
            strMediaType = "tordador.melmevik.com";

            if (!string.IsNullOrEmpty(lead.Product))
            {
                strVendorProduct = lead.Product;
            }

            if (!string.IsNullOrEmpty(lead.MelmevikID))
            {
                strVendorLeadId = lead.MelmevikID;
            }

            if (!string.IsNullOrEmpty(lead.ScheduleDate))
            {
                strVendorSchDate = lead.ScheduleDate;
            }

            if (!string.IsNullOrEmpty(lead.ScheduleTime))
            {
                strVendorSchTime = lead.ScheduleTime;
            }

            if (!string.IsNullOrEmpty(lead.ServiceRequestReason))
            {
                strVendorSRR = lead.ServiceRequestReason;
            }

            if (!string.IsNullOrEmpty(lead.VendorTrackingNumber))
            {
                strVendorTrNo = lead.VendorTrackingNumber;
            }


            if (!string.IsNullOrEmpty(lead.PostalCode))
            {
                strZip = lead.PostalCode;
            }

            // JavaScriptStringEncode escapes each value without adding surrounding quotes, so the
            // literal quotes in the template supply them. The key order is fixed, and all eighteen
            // values are strings. Assigning to body is a side effect that callers can see on the
            // instance afterwards.
            body = "{\"name\":\"" + HttpUtility.JavaScriptStringEncode(strFullName)
               + "\",\"phone\":\"" + HttpUtility.JavaScriptStringEncode(strPhone)
               + "\",\"email\":\"" + HttpUtility.JavaScriptStringEncode(strEmailAddress)
               + "\",\"address\":\"" + HttpUtility.JavaScriptStringEncode(strAddress)
               + "\",\"city\":\"" + HttpUtility.JavaScriptStringEncode(strCity)
               + "\",\"state\":\"" + HttpUtility.JavaScriptStringEncode(strState)
                + "\",\"comments\":\"" + HttpUtility.JavaScriptStringEncode(strComments)
               + "\",\"interest\":\"" + HttpUtility.JavaScriptStringEncode(strInterest)
               + "\",\"leadSource\":\"" + HttpUtility.JavaScriptStringEncode(strLeadSource)
               + "\",\"mediatype\":\"" + HttpUtility.JavaScriptStringEncode(strMediaType)
               + "\",\"vendorProduct\":\"" + HttpUtility.JavaScriptStringEncode(strVendorProduct)
               + "\",\"vendorLeadId\":\"" + HttpUtility.JavaScriptStringEncode(strVendorLeadId)
               + "\",\"vendorScheduleDate\":\"" + HttpUtility.JavaScriptStringEncode(strVendorSchDate)
               + "\",\"vendorScheduleTime\":\"" + HttpUtility.JavaScriptStringEncode(strVendorSchTime)
               + "\",\"vendorServiceRequestReason\":\"" + HttpUtility.JavaScriptStringEncode(strVendorSRR)
                + "\",\"vendorTrackingNumber\":\"" + HttpUtility.JavaScriptStringEncode(strVendorTrNo)
               + "\",\"httpReferrer\":\"" + HttpUtility.JavaScriptStringEncode(strHttpReferrer)
               + "\",\"postalCode\":\"" + HttpUtility.JavaScriptStringEncode(strZip)
               + "\"}";


            return body;
        }

        /// <summary>
        /// Returns a fixed four-field test body. The values are joined without encoding, which
        /// yields valid JSON only because none of them contains a quote or backslash.
        /// </summary>
        private string SamplePayLoad(RequestData leadRoot)
        {
            string strFullName = "Jane Sample";
            string strPhone = "555-010-0000";
            string strEmailAddress = "test@test.com";
            string strZip = "60062";

            string strBody = "{\"name\":\"" + strFullName
             + "\",\"phone\":\"" + strPhone
             + "\",\"email\":\"" + strEmailAddress
             + "\",\"postalCode\":\"" + strZip
             + "\"}";

            return strBody;
        }
    }
}
