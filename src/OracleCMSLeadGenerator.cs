/*
 * Saves a web-form lead in two places: first a local record with a notification email, through
 * DataHandler, and then a lead in the CRM over its REST API. CreateOracleLead runs the steps in
 * order. CreateLead saves locally and fills ErrorEmailFieldContent. AuthenticateService stores a
 * session cookie in jSessionCookie, which every later REST request attaches. GetOracleDealerInfo
 * finds the dealer account, MapFieldNameWithValueField builds the lead fields, and CreateLeadRest
 * posts them and returns the new lead's self link. For industrial requests,
 * CreateActivityIndustrial then adds a follow-up task under that link. Instance state
 * (dataHandler, ContactID, recipients, the cookie, the error content) is written by earlier steps
 * and read by later ones, so the methods depend on this order. Most REST methods catch their own
 * exceptions and return null instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Data;
using System.Web;
using System.Web.Configuration;
using System.Dynamic;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;


namespace TordaDor
{ 
    public class OracleCMSLeadGenerator
    {
        /// <summary>
        /// One static logger is shared by every instance and writes entries prefixed with LeadGuid.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();     
        /// <summary>
        /// HTML summary of the submitted form, built by GetErrorEmailContent in CreateLead's
        /// finally block. The error handlers in CreateOracleLead, CreateActivityIndustrial and
        /// AuthenticateService call ToString on it, so CreateLead must run before them.
        /// </summary>
        public StringBuilder ErrorEmailFieldContent = null;
        public String LeadGuid { get; set; }
        /// <summary>
        /// Created in CreateOracleLead for each lead; every other method that saves, emails or
        /// formats state through it needs that call to have run first.
        /// </summary>
        private DataHandler dataHandler = null;      
        /// <summary>
        /// Dealer location used for the account lookup when the form carries no DealerID.
        /// </summary>
        private readonly string defaultDealerId = "99999";
        /// <summary>
        /// Set by AuthenticateService only on a 200 OK response; each later REST request adds it to
        /// a fresh CookieContainer to reuse the authenticated session.
        /// </summary>
        private Cookie jSessionCookie = null;

        /// <summary>
        /// Only records the GUID used in log lines and passed to DataHandler; all other setup
        /// happens in CreateOracleLead.
        /// </summary>
        public OracleCMSLeadGenerator(String strLeadGuid)
        {
            LeadGuid = strLeadGuid;
        }

        private RequestData tempLead { get; set; }
        private string CurrentFormName { get; set; }
        private string NotificationEmailAddresses { get; set; }
        /// <summary>
        /// Key returned by the local insert in CreateLead; an empty string there means the lead was
        /// not saved, and it also appears in the error email content.
        /// </summary>
        private string ContactID { get; set; }
        /// <summary>
        /// Used as the first dictionary key in GetTheOracleFields.
        /// </summary>
        private string ContactIdName { get; set; }
        /// <summary>
        /// Notification addresses resolved for commercial leads only; they are passed to the insert
        /// and the email and also shown in the error email content.
        /// </summary>
        private string recipients { get; set; }
        private DateTime leadInserted { get; set; }
        private string dealerName { get; set; }


        /// <summary>
        /// This method takes all the data from the form passed to it,
        /// creates the lead and sends an error email if anything fails
        /// </summary>
        /// <param name="Lead"></param>
        /// <returns></returns>
        public ReponseData CreateOracleLead(RequestData Lead)
        {
            // A new DataHandler is created per call, so CreateLead and the error email below
            // always use this lead's GUID.
            tempLead = new RequestData();
            dataHandler = new DataHandler(LeadGuid);
            ReponseData reponseData = new ReponseData();
            logger.Info(LeadGuid + " - TordaDor.OracleCMSLeadGenerator_CreateOracleLead");
            try
            {
                // CreateLead catches its own exceptions, so the CRM steps below run even when the
                // local save failed. reponseData keeps the local result unless an exception
                // escapes a later step into the catch below.
                reponseData = CreateLead(Lead);
                // The returned cookie is not used here; the call matters for its side effect of
                // setting jSessionCookie for the requests that follow.
                AuthenticateService();
                // A null or empty DealerID falls back to the default location, so a form without a
                // dealer still looks up the "99999" account.
                DealerInfo dealerInfo = GetOracleDealerInfo(String.IsNullOrEmpty(Lead.DealerID) ? defaultDealerId : Lead.DealerID);
                // leadLink is the created lead's self href, or null when the post did not return
                // 201 Created or failed.
                String leadLink = CreateLeadRest(MapFieldNameWithValueField(Lead, dealerInfo));
                if (Lead.RequestType == Config.Industrial)
                {
                    // The configured assignee's full name is resolved to a CRM user Id, which may
                    // be null if no user matches, and becomes the task owner.
                    CreateActivityIndustrial(LookupUserId(Config.OracleTaskIndustrialAssignedTo), dealerInfo?.DealerName, leadLink, Lead.Company);
                }
            }
            #region Database Exception handling
            catch (Exception ex)
            {

                // Any escaping exception turns the response into a failure, even if the local save
                // inside CreateLead succeeded.
                reponseData.ResponseCode = "Failed";
                reponseData.ErrorMsg = "500 internal server error: CreateOracleLead Exception";
                string sBody = string.Empty;
                // ErrorEmailFieldContent was set in CreateLead's finally block, so the form
                // content can be included here.
                sBody = "An error occurred creating an Oracle CRM lead from a leadsapi.example.  Below is the content of the form: <br/>" + ErrorEmailFieldContent.ToString();
                sBody = sBody + "<br/>Error Message: " + ex.Message;
                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "<br/>Error Inner Exception Message: " + innerMessage;
                sBody = sBody + "<br/>Error Stack Trace:" + ex.StackTrace;
                logger.Info(LeadGuid + " - TordaDor.OracleCMSLeadGenerator_CreateOracleLead: Exception - " + sBody);
                dataHandler.SendErrorEmail(sBody, Config.OracleErrorEmailSubject + ": CreateOracleLead Exception");
            }

            #endregion
            return reponseData;
        }

        /// <summary>
        /// Builds the CRM lead fields as field name to value pairs from the form and the dealer
        /// account. Any exception, for example a null dealerInfo, makes it return null, and
        /// CreateLeadRest then receives null.
        /// </summary>
        public Dictionary<String, String> MapFieldNameWithValueField(RequestData Lead, DealerInfo dealerInfo)
        {
            try
            {
                // Dictionary.Add throws on a repeated key; each key below is added at most once on
                // any path, with StateProvince removed before Province is added.
                Dictionary<string, string> fieldValues = new Dictionary<string, string>();
                fieldValues.Add("LeadFirstName", Lead.FirstName);
                fieldValues.Add("LeadLastName", Lead.LastName);
                fieldValues.Add("Company", Lead.Company);
                fieldValues.Add("LeadEmail", Lead.EmailAddress);
                fieldValues.Add("PrimaryPhone", Lead.Phone);
                fieldValues.Add("StreetAddress", Lead.Address);
                fieldValues.Add("City", Lead.City);
                fieldValues.Add("StateProvince", Lead.State);
                fieldValues.Add("ZipCode", Lead.PostalCode);
                fieldValues.Add("Description", Lead.Notes);
                fieldValues.Add("CustomPickList3", Lead.Interest);
                fieldValues.Add("AccountName", dealerInfo.DealerName);


                // Industrial leads get the configured RSM picklist value; all other request types
                // get the dealer's CSM and are marked Franchise.
                if (Lead.RequestType == Config.Industrial)
                {
                    fieldValues.Add("CustomPickList4", Config.OracleTaskIndustrialRSM);
                    fieldValues.Add("IndexedPick0", "Industrial");
                }
                else
                {
                    fieldValues.Add("CustomPickList7", dealerInfo.DealerCSM);
                    fieldValues.Add("IndexedPick0", "Franchise");
                }
                string province = fieldValues["StateProvince"];
                // The match is exact and case-sensitive against 13 codes. State "ON" gives Country
                // "Canada" and Province "ON" and drops StateProvince; "TX" or "on" keep
                // StateProvince and get no Country.
                if (province == "AB" || province ==  "BC" || province ==  "MB" || province ==  "NL" || province ==  "NS" || province ==  "NT"
                    || province ==  "NU" || province ==  "ON" || province ==  "PE" || province ==  "QC" || province ==  "SK" || province ==  "YT" || province == "NB" )
                {
                    fieldValues.Add("Country", "Canada");
                    fieldValues.Add("Province", fieldValues["StateProvince"]);
                    fieldValues.Remove("StateProvince");

                }
                // These three fixed values are added to every lead regardless of request type.
                fieldValues.Add("IndexedPick2", "Qualified Lead");
                fieldValues.Add("Source", "Melmevik Web Site");
                fieldValues.Add("Rating", "A - HOT");

                return fieldValues;
            }
            catch (Exception ex)
            {

                string sBody = string.Empty;

                sBody = sBody + "\nError Message: " + ex.Message;

                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "\nError Inner Exception Message: " + innerMessage;

                sBody = sBody + "\n\nError Stack Trace:" + ex.StackTrace;

                return null;
            
            }
        }

        /// <summary>
        /// This method saves the lead passed to it as a commercial or industrial lead
        /// and sends the matching email notification
        /// </summary>
        /// <param name="lead"></param>
        /// <returns></returns>
        /// 
        public ReponseData CreateLead(RequestData lead)
        {
            ReponseData reponseData = new ReponseData();
            // Starts as Success, but both branches replace the whole object with the result of
            // DataHandler's notification method.
            reponseData.ResponseCode = "Success";
            try
            {
                // Only the Commercial type takes this branch; every other request type, including
                // unknown ones, is saved and notified as industrial.
                if (lead.RequestType == Config.Commercial)
                {
                    // Recipients are resolved before the insert because both the insert and the
                    // notification take them.
                    recipients = dataHandler.GetCommercialEmailsString(lead);
                    ContactID = dataHandler.InsertCommercialLead(lead, recipients);
                    reponseData = dataHandler.CommercialEmailNotification(lead, recipients, ContactID);
                }
                else
                {
                    ContactID = dataHandler.InsertIndustrialLead(lead);
                    reponseData = dataHandler.IndustrialEmailNotification(lead, ContactID);
                }


                // Only an empty string counts as "not saved". A null ContactID passes this test
                // and Convert.ToInt64 turns it into 0, while a non-numeric value throws
                // FormatException and lands in the catch below.
                if (ContactID != "")
                {
                    reponseData.LeadID = Convert.ToInt64(ContactID);
                }
                else
                {
                    reponseData.ResponseCode = "Failed";
                    reponseData.LeadID = 0;
                    reponseData.ErrorMsg = "500 internal server error - Lead was not saved";

                }

            }
            #region Database Exception handling 
            catch (Exception ex)
            {

                // Whatever the notification returned is kept, only its code and message are
                // overwritten.
                reponseData.ResponseCode = "Failed";
                reponseData.ErrorMsg = "500 internal server error: CreateLead Exception";

                #region Send Error Email
                // Built here as well as in finally because the email body needs it before finally
                // runs.
                ErrorEmailFieldContent = GetErrorEmailContent(lead);
                string sBody = string.Empty;
                sBody = "An error occurred creating an Oracle CRM lead from a leadsapi.example.  Below is the content of the form: <br/>" + ErrorEmailFieldContent.ToString();
                sBody = sBody + "<br/>Error Message: " + ex.Message;
                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "<br/>Error Inner Exception Message: " + innerMessage;
                sBody = sBody + "<br/>Error Stack Trace:" + ex.StackTrace;
                logger.Info(LeadGuid + " - TordaDor.OracleCMSLeadGenerator_CreateLead:  Exception - " + sBody);
                dataHandler.SendErrorEmail(sBody, Config.OracleErrorEmailSubject + ": CreateLead Exception");
                #endregion

            }
            finally
            {
                // Runs on success and failure alike, so ErrorEmailFieldContent is set for the
                // later steps' error handlers, and it reflects ContactID and recipients as they
                // stand at this point.
                ErrorEmailFieldContent = GetErrorEmailContent(lead);
            }
            #endregion

            return reponseData;
        }

        /// <summary>
        /// Posts one task as JSON {"Activities":[{...}]} to the child Activities collection of the
        /// lead at leadLink. Errors are emailed and swallowed, so the caller always continues.
        /// </summary>
        public void CreateActivityIndustrial(String owner, String accountName, String leadLink, String companyName) 
        {
            try
            {
                dynamic activity = new ExpandoObject();
                activity.OwnerId = owner;
                activity.Subject = "Initial follow up - " + companyName;
                activity.Priority = "1-High";
                activity.Activity = "Task";
                activity.DelegatedBy = "Cull SysAdmin";
                // Due one day after the current UTC time, formatted without a time; a call at
                // 23:30 UTC gives the next calendar day.
                activity.DueDate = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd");
                activity.Status = "In Progress";
                activity.CurrencyCode = "USD";
                activity.AccountName = accountName;

                dynamic task = new ExpandoObject();

                // Json.NET serializes an ExpandoObject as a JSON object whose property names are
                // the members set on it.
                task.Activities = new List<ExpandoObject>();
        
                task.Activities.Add(activity as ExpandoObject);

                var jsonString = JsonConvert.SerializeObject(task as ExpandoObject);

                string oracleRestUrl = Config.OracleRestUrl;
                // The configured base URL is joined directly with the link that CreateLeadRest
                // returned.
                string postUrl = oracleRestUrl + leadLink + "/child/Activities";


                // These ServicePointManager settings are process-wide; they force TLS 1.2 for
                // every later connection in the application.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


                var activityPostRequest = (HttpWebRequest)WebRequest.Create(postUrl);
                activityPostRequest.Method = "POST";
                activityPostRequest.ContentType = "application/vnd.oracle.adf.resource+json";
                activityPostRequest.CookieContainer = new CookieContainer();
                activityPostRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                // The JSESSIONID cookie from AuthenticateService is what authenticates this
                // request.
                activityPostRequest.CookieContainer.Add(this.jSessionCookie);

                Byte[] reqBytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
                // ContentLength is the UTF-8 byte count, not the character count; a value
                // containing "é" adds two bytes for that character.
                activityPostRequest.ContentLength = reqBytes.Length;

                using (Stream postStream = activityPostRequest.GetRequestStream())
                {
                    postStream.Write(reqBytes, 0, reqBytes.Length);
                    postStream.Close();
                }

                var activityPostResponse = (HttpWebResponse)activityPostRequest.GetResponse();
                // HttpWebRequest throws WebException for error status codes, so those reach the
                // catch; a 201 body is read here but nothing in it is used.
                if (activityPostResponse.StatusCode == HttpStatusCode.Created)
                {
                    Stream activityReceiveStream = activityPostResponse.GetResponseStream();
                    StreamReader activityReadStream = new StreamReader(activityReceiveStream);
                    string respJsonString = activityReadStream.ReadToEnd();
                }
                activityPostResponse.Close();
            }
            catch (Exception ex)
            {
              
                string sBody = string.Empty;
                sBody = "An error occurred creating an Oracle CRM lead from a leadsapi.example.  Below is the content of the form: <br/>" + ErrorEmailFieldContent.ToString();
                sBody = sBody + "<br/>Error Message: CreateActivityIndustrial Failed - " + ex.Message;
                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "<br/>Error Inner Exception Message: " + innerMessage;
                sBody = sBody + "<br/><br/>Error Stack Trace:" + ex.StackTrace;
                // Nothing is rethrown, so CreateOracleLead still returns the response produced by
                // CreateLead.
                dataHandler.SendErrorEmail(sBody, Config.OracleErrorEmailSubject + ": CreateActivityIndustrial Failed");
            
            }

            
        }

        /// <summary>
        /// Resolves a full name to a CRM user Id by querying Users on first and last name. Returns
        /// the Id of the first match, or null when nothing matches or any exception occurs; no
        /// email is sent here.
        /// </summary>
        public string LookupUserId(string name)
        {
            try
            {
                string id = null;
                
                // Splitting on a single space means "Ann Lee Smith" gives first name "Ann" and
                // last name "Lee"; later words are ignored.
                string [] fullName = name.Split(' ');
                string firstName =  fullName[0].Trim();
                string lastName = null;
                // A one-word name leaves lastName null, which the concatenation below writes as
                // LastName=''.
                if(fullName.Length > 1)
                { 
                   lastName = fullName[1].Trim();
                }
                
               
                // The two conditions are joined with ';' inside a single q parameter, for example
                // FirstName='Ann' ; LastName='Lee'.
                string query = "FirstName='" + firstName + "' ; LastName='" + lastName +"'";
                string oracleRestUrl = Config.OracleRestUrl + "/OnDemand/user/Rest/latest/Users";


                // Only the condition text is URL-encoded; the ?q= prefix and the fields parameter
                // are appended unencoded afterwards.
                query = HttpUtility.UrlEncode(query);
                query = "?q=" + query;
                query += "&fields=FirstName,LastName,Id";


                string getUrl = oracleRestUrl + query;

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(getUrl);
                webrequest.Method = "GET";
                webrequest.ContentType = "application/vnd.oracle.adf.resource+json";
                webrequest.CookieContainer = new CookieContainer();
                webrequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                webrequest.CookieContainer.Add(this.jSessionCookie);

                HttpWebResponse webresponse = (HttpWebResponse) webrequest.GetResponse();
                if (webresponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream receiveStream = webresponse.GetResponseStream();
                    StreamReader readStream = new StreamReader(receiveStream);
                    string jsonResponse = readStream.ReadToEnd();
                    dynamic parsedResponse = JObject.Parse(jsonResponse);
                    // When several users share the name, the first one in the response is used.
                    if (parsedResponse.Users.Count > 0)
                    {
                        id = parsedResponse.Users[0].Id.ToString();
                    }
                }
                webresponse.Close();

                return id;

            }
            catch (Exception ex)
            {

                string sBody = string.Empty;

                sBody = sBody + "\nError Message: " + ex.Message;

                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "\nError Inner Exception Message: " + innerMessage;

                sBody = sBody + "\n\nError Stack Trace:" + ex.StackTrace;

                return null;

            }
        }

        /// <summary>
        /// This method creates the lead in the Oracle CRM
        /// </summary>
        /// <param name="FieldValues"></param>
        /// <returns></returns>
        public String CreateLeadRest(Dictionary<string, string> FieldValues)
        {
            
            try
            {
                String contactId = null;

                IDictionary<string, object> leadMap = new ExpandoObject();
                foreach (String key in FieldValues.Keys)
                {
                    string val = FieldValues[key];
                    // The copy keeps the dictionary's keys and values as they are, so
                    // MapFieldNameWithValueField alone decides the payload's field names.
                    leadMap.Add(key, val);
                }

                dynamic ajaxPost = new ExpandoObject();
                ajaxPost.Leads = new List<ExpandoObject>();
                ajaxPost.Leads.Add(leadMap as ExpandoObject);

                var jsonString = JsonConvert.SerializeObject(ajaxPost as ExpandoObject);
                string oracleRestUrl = Config.OracleRestUrl;
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var webrequest = (HttpWebRequest)WebRequest.Create(oracleRestUrl + "/OnDemand/user/Rest/latest/Leads");
                webrequest.Method = "POST";
                webrequest.ContentType = "application/vnd.oracle.adf.resource+json";
                webrequest.CookieContainer = new CookieContainer();
                webrequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                webrequest.CookieContainer.Add(this.jSessionCookie);


                Byte[] reqBytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
                webrequest.ContentLength = reqBytes.Length;

                using (Stream postStream = webrequest.GetRequestStream())
                {
                    postStream.Write(reqBytes, 0, reqBytes.Length);
                    postStream.Close();
                }


                var webresponse = (HttpWebResponse)webrequest.GetResponse();
                if (webresponse.StatusCode == HttpStatusCode.Created)
                {
                    Stream receiveStream = webresponse.GetResponseStream();
                    StreamReader readStream = new StreamReader(receiveStream);
                    string jsonResponse = readStream.ReadToEnd();
                    dynamic parsedResponse = JObject.Parse(jsonResponse);
                    // This self link is what CreateActivityIndustrial appends /child/Activities
                    // to.
                    contactId = parsedResponse.Leads[0].links.self.href.ToString();


                }
                webresponse.Close();
                return contactId;

            }
            catch (Exception ex)
            {

                string sBody = string.Empty;
               
                sBody = sBody + "\nError Message: " + ex.Message;

                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "\nError Inner Exception Message: " + innerMessage;

                sBody = sBody + "\n\nError Stack Trace:" + ex.StackTrace;
                // Unlike the handlers in CreateOracleLead and AuthenticateService, this email
                // carries only the exception details, not the form content.
                dataHandler.SendErrorEmail(sBody, Config.OracleErrorEmailSubject + ": CreateLeadRest Failed");

                return null;
            }

        }
        /// <summary>
        /// This method with a different signiture creates the lead in the Oracle CRM (For Testing)
        /// </summary>
        /// <param name="FieldValues"></param>
        /// <returns></returns>
        public String CreateLeadRest2(Dictionary<string, string> FieldValues)
        {

            String contactId = null;

            //Change the lead type depending on the form
            if (this.CurrentFormName.ToLower() == "contact_3")
            {
                // The indexer overwrites an existing key instead of throwing as Add would, so a
                // dictionary that already holds these keys is accepted.
                FieldValues["IndexedPick0"] = "Industrial";
            }
            else
            {
                FieldValues["IndexedPick0"] = "Franchise";
            }

            //New lead attributes to get a response from the Oracle Payload
            FieldValues["IndexedPick2"] = "Qualified Lead";
            FieldValues["Source"] = "Melmevik Web Site";
            FieldValues["Rating"] = "A - HOT";

            IDictionary<string, object> leadMap = new ExpandoObject();
            foreach (String key in FieldValues.Keys)
            {
                string val = FieldValues[key];
                leadMap.Add(key, val);
            }

            dynamic ajaxPost = new ExpandoObject();
            ajaxPost.Leads = new List<ExpandoObject>();
            ajaxPost.Leads.Add(leadMap as ExpandoObject);

            var jsonString = JsonConvert.SerializeObject(ajaxPost as ExpandoObject);
            string oracleRestUrl = Config.OracleRestUrl;

            var webrequest = (HttpWebRequest)WebRequest.Create(oracleRestUrl + "/OnDemand/user/Rest/latest/Leads");
            webrequest.Method = "POST";
            webrequest.ContentType = "application/vnd.oracle.adf.resource+json";
            webrequest.CookieContainer = new CookieContainer();
            webrequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
            webrequest.CookieContainer.Add(this.jSessionCookie);


            Byte[] reqBytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
            webrequest.ContentLength = reqBytes.Length;

            using (Stream postStream = webrequest.GetRequestStream())
            {
                postStream.Write(reqBytes, 0, reqBytes.Length);
                postStream.Close();
            }


            var webresponse = (HttpWebResponse)webrequest.GetResponse();
            
            Stream receiveStream = webresponse.GetResponseStream();
            StreamReader readStream = new StreamReader(receiveStream);
            string jsonResponse = readStream.ReadToEnd();

            // Each call appends one line with the response body, status code and long date to the
            // application's App_Data log file.
            File.AppendAllText(HttpRuntime.AppDomainAppPath + "\\App_Data\\LeadsMelmevikComLog.txt",
                            " Still inside CreateLeadRest(oracleNameValues); Got streamreader content : " + jsonResponse +  webresponse.StatusCode + DateTime.Now.ToLongDateString() + Environment.NewLine);
            webresponse.Close();

            // Parsing after Close works because the body was already read into jsonResponse.
            dynamic parsedResponse = JObject.Parse(jsonResponse);
            contactId = parsedResponse.Leads[0].links.self.href.ToString();


            return contactId;
            
        }

        /// <summary>
        /// This method fetches the form name and field value pairs from the Database needed by the lead
        /// </summary>
        /// <returns>A map containing the names and equivalent values</returns>
        public Dictionary<string, string> GetOracleFields()
        {
            Dictionary<string, string> fieldValues = new Dictionary<string, string>();
            DataSet columnNames = dataHandler.GetOracleColumnFields();
            DataTable fields = columnNames.Tables[0];
            foreach (DataRow row in fields.Rows)
            {
                string cpField = row["ClickPoint_Field_Name"].ToString();
                string oracleField = row["Oracle_Field_Name"].ToString();

                fieldValues.Add(cpField, oracleField);
            }
            return fieldValues;
        }

        /// <summary>
        /// This method takes in the lead and returns its field names and values
        /// </summary>
        /// <param name="lead">The lead that contains the field values for the form</param>
        /// <returns>A map containing the names and field values</returns>
        private Dictionary<string, string> GetTheOracleFields(RequestData lead)
        {
            Dictionary<string, string> fieldValues = new Dictionary<string, string>();
            fieldValues.Add(ContactIdName, ContactID);
            fieldValues.Add("FirstName", lead.FirstName);
            fieldValues.Add("LastName", lead.LastName);
            fieldValues.Add("Company", lead.Company);
            fieldValues.Add("EmailAddress", lead.EmailAddress);
            fieldValues.Add("Phone", lead.Phone);
            fieldValues.Add("Address", lead.Address);
            fieldValues.Add("City", lead.City);
            // The state goes through DataHandler.FormattedState, unlike the other values, which
            // are copied as they are.
            fieldValues.Add("Province", dataHandler.FormattedState(lead.State));
            fieldValues.Add("PostalCode", lead.PostalCode);
            fieldValues.Add("Product", lead.Interest);
            fieldValues.Add("IndustryMarket", lead.Product);
            fieldValues.Add("Notes", lead.Notes);
            fieldValues.Add("RequestType", lead.RequestType);
            fieldValues.Add("RequestURL", lead.RequestURL);
            fieldValues.Add("DealerID", lead.DealerID);
            fieldValues.Add("captcha", lead.Captcha);
            return fieldValues;


        }

        /// <summary>
        /// This method takes in the dealer location and looks up the dealer information 
        /// from the Oracle CRM
        /// </summary>
        /// <param name="location">The dealer location we will be looking up</param>
        /// <returns>A DealerInfo object containing the needed dealer information for the Oracle Payload</returns>
        private DealerInfo GetOracleDealerInfo(string location )
        {

            try
            {
                DealerInfo dealerInfo = new DealerInfo();
                

                string oracleRestUrl = Config.OracleRestUrl + "/OnDemand/user/Rest/latest/Accounts";
                // For the default location this becomes Location='99999' before URL encoding.
                string query = "Location='" + location + "'";
                query = HttpUtility.UrlEncode(query);
                query = "?q=" + query;
                query += "&fields=AccountName,Location,CustomPickList7, CustomPickList9,Id";
              
                

                string getUrl = oracleRestUrl + query;

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(getUrl);
                webrequest.Method = "GET";
                webrequest.ContentType = "application/vnd.oracle.adf.resource+json";
                webrequest.CookieContainer = new CookieContainer();
                webrequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                webrequest.CookieContainer.Add(this.jSessionCookie);

                HttpWebResponse webresponse = (HttpWebResponse) webrequest.GetResponse();
                if (webresponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream receiveStream = webresponse.GetResponseStream();
                    StreamReader readStream = new StreamReader(receiveStream);
                    string jsonResponse = readStream.ReadToEnd();
                    dynamic parsedResponse = JObject.Parse(jsonResponse);
                    if (parsedResponse.Accounts.Count > 0)
                    {
                        dynamic account = parsedResponse.Accounts[0];
                        dealerInfo.DealerName = account.AccountName.ToString();
                        // DealerCSM is read from the account's CustomPickList9;
                        // MapFieldNameWithValueField later sends it as the lead's CustomPickList7.
                        dealerInfo.DealerCSM = account.CustomPickList9.ToString();
                        dealerInfo.DealerId = account.Location.ToString();
                        dealerInfo.AccountRowId = account.Id;
                    }

                }
                webresponse.Close();
                


                return dealerInfo;
                
            }
            catch (Exception ex)
            {

                string sBody = string.Empty;

                sBody = sBody + "\nError Message: " + ex.Message;

                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "\nError Inner Exception Message: " + innerMessage;

                sBody = sBody + "\n\nError Stack Trace:" + ex.StackTrace;
                dataHandler.SendErrorEmail(sBody, Config.OracleErrorEmailSubject + ": GetOracleDealerInfo Failed");

                return null;
            }
        }

        /// <summary>
        /// This method creates a session cookie for the current instance of this class so users can make REST calls to Oracle
        /// </summary>
        /// <returns>A session cookie</returns>
        private Cookie AuthenticateService()
        {
            try
            {
                Cookie sessionCookie = null;
                string oracleRestUrl = Config.OracleRestUrl + "/OnDemand/user/Rest/Connection";
                string userName = Config.OracleCRMUserName;
                String password = Config.OracleCRMPassword;
                Byte[] encodedBytes = System.Text.Encoding.UTF8.GetBytes(userName + ":" + password);
                // The header value is Base64 of "user:password"; for user "a" and password "b"
                // that is Base64 of "a:b", which is "YTpi".
                String encodedValue = Convert.ToBase64String(encodedBytes);

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(oracleRestUrl);
                httpWebRequest.Method = "GET";
                httpWebRequest.Headers["Authorization"] = "Basic " + encodedValue;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                // HttpWebResponse.Cookies is populated only when the request has a
                // CookieContainer, so this line is what makes the JSESSIONID lookup below
                // possible.
                httpWebRequest.CookieContainer = new CookieContainer();

                var webresponse = (HttpWebResponse)httpWebRequest.GetResponse();
                if (webresponse.StatusCode == HttpStatusCode.OK)
                {
                    // The indexer returns null when the response carries no JSESSIONID cookie,
                    // which would leave jSessionCookie null after this assignment.
                    sessionCookie = webresponse.Cookies["JSESSIONID"];
                    Stream receiveStream = webresponse.GetResponseStream();
                    StreamReader readStream = new StreamReader(receiveStream);
                    string jsonResponse = readStream.ReadToEnd();
                    this.jSessionCookie = sessionCookie;
                }
                webresponse.Close();

                return sessionCookie;

            }
            catch (Exception ex)
            {

                string sBody = string.Empty;

                // Relies on CreateLead having set ErrorEmailFieldContent, which CreateOracleLead
                // ensures by calling CreateLead first.
                sBody = "An error occurred creating an Oracle CRM lead from a leadsapi.example.  Below is the content of the form: <br/>" + ErrorEmailFieldContent.ToString();
                sBody = sBody + "<br/>Error Message: " + ex.Message;
                string innerMessage = ex.InnerException != null ? ex.InnerException.Message : "";
                sBody = sBody + "<br/>Error Inner Exception Message: " + innerMessage;
                sBody = sBody + "<br/>Error Stack Trace:" + ex.StackTrace;
                dataHandler.SendErrorEmail(sBody, Config.OracleErrorEmailSubject + ": AuthenticateService Failed");
                return null;
            }

        }

        /// <summary>
        /// This method takes the lead information provided from the form and puts it in a 
        /// StringBuilder for an error email notification
        /// </summary>
        /// <param name="lead">The form information</param>
        /// <returns></returns>
        private StringBuilder GetErrorEmailContent(RequestData lead)
        {
            StringBuilder strBuilder = new StringBuilder();
            string strId = "Contact_2ID : ";
            // Only this exact request type string switches the ID label; every other type is
            // labelled as Contact_2.
            if (lead.RequestType == "melmevik.com-industrial")
            {
                strId = "Contact_3ID : ";
            }
            strBuilder.Append("<br/>" + "\n");
            // Shows ContactID as it is at call time, which is empty or null if the local insert
            // has not produced a key yet.
            strBuilder.Append(strId + HttpUtility.HtmlEncode(ContactID) + "<br/>" + "\n");
            strBuilder.Append("FirstName: " + HttpUtility.HtmlEncode(lead.FirstName) + "<br/>" + "\n");
            strBuilder.Append("LastName: " + HttpUtility.HtmlEncode(lead.LastName) + "<br/>" + "\n");
            strBuilder.Append("Company: " + HttpUtility.HtmlEncode(lead.Company) + "<br/>" + "\n");
            strBuilder.Append("EmailAddress: " + HttpUtility.HtmlEncode(lead.EmailAddress) + "<br/>" + "\n");
            strBuilder.Append("Phone: " + HttpUtility.HtmlEncode(lead.Phone) + "<br/>" + "\n");
            strBuilder.Append("Address: " + HttpUtility.HtmlEncode(lead.Address) + "<br/>" + "\n");
            strBuilder.Append("City: " + HttpUtility.HtmlEncode(lead.City) + "<br/>" + "\n");
            strBuilder.Append("Province: " + HttpUtility.HtmlEncode(dataHandler.FormattedState(lead.State)) + "<br/>" + "\n");
            strBuilder.Append("PostalCode: " + HttpUtility.HtmlEncode(lead.PostalCode) + "<br/>" + "\n");
            strBuilder.Append("Product: " + HttpUtility.HtmlEncode(lead.Interest) + "<br/>" + "\n");
            strBuilder.Append("Notes: " + HttpUtility.HtmlEncode(lead.Notes) + "<br/>" + "\n");
            strBuilder.Append("RequestType: " + HttpUtility.HtmlEncode(lead.RequestType) + "<br/>" + "\n");
            strBuilder.Append("RequestURL: " + HttpUtility.HtmlEncode(lead.RequestURL) + "<br/>" + "\n");
            strBuilder.Append("IndustryMarket: " + HttpUtility.HtmlEncode(lead.Product) + "<br/>" + "\n");
            // Only commercial leads set recipients, so this line is empty for industrial leads
            // unless an earlier call on the same instance set it.
            strBuilder.Append("NotificationEmailAddresses: " + HttpUtility.HtmlEncode(recipients) + "<br/>" + "\n");
            strBuilder.Append("Captcha: " + HttpUtility.HtmlEncode(lead.Captcha) + "<br/>" + "\n");
            strBuilder.Append("DealerID: " + HttpUtility.HtmlEncode(lead.DealerID) + "<br/>" + "\n");
            return strBuilder;


        }

        /// <summary>
        /// Returns the current error email content as a plain string and requires CreateLead to
        /// have run first.
        /// </summary>
        private String test() { return ErrorEmailFieldContent.ToString(); }
    }
}
