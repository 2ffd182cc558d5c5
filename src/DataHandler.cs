/*
 * Builds stored-procedure calls for a lead, runs each one through FillDataSet against the CMS or
 * CPORT connection string, and mails HTML notifications through Helper. On the commercial path,
 * GetCommercialEmailsString finds the recipients first, and the same string then goes to
 * InsertCommercialLead and to CommercialEmailNotification. The industrial path mails a fixed
 * recipient setting instead. LeadGuid goes only into log lines and into the Helper that sends
 * mail. Each database call opens and closes its own connection, so no connection is shared between
 * calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Text;
using System.Web;
using NLog;

namespace TordaDor
{
    /// <summary>
    /// The data layer of the contact-form lead: reads and saves in the CMS and CPORT databases
    /// through stored procedures, and sends the lead's notification and error mails. Database
    /// errors are not caught here; CreateLead catches them and mails the error.
    /// </summary>
    public class DataHandler
    {
        /// <summary>
        /// This logger is static and shared by every instance, so each line is prefixed with
        /// LeadGuid to tell one lead's lines from another's.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The guid is stored only to tag log lines and the Helper built in SendHtmlEmail; no query
        /// uses it.
        /// </summary>
        public DataHandler(string strLeadGuid)
        {
            this.LeadGuid = strLeadGuid;
        }

        public string LeadGuid { get; set; }

        /// <summary>
        /// Returns the lead-catcher addresses of the lead's dealer joined with ';', or the
        /// OracleCommercialRecipientEmail setting where the dealer has none.
        /// </summary>
        public string GetCommercialEmailsString(RequestData lead)
        {
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = "Melmevik_SP_Get_Dealer_LeadCatchers";
            myCommand.Parameters.AddWithValue("@DealerID", lead.DealerID);

            DataSet ds = FillDataSet(Config.CPortConnectionString, myCommand);

            string recipients = string.Empty;
            // The procedure must return at least one result set, or Tables[0] throws. Zero rows is
            // fine and leads to the fallback below.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // The separator goes in only once recipients is non-empty. For example, rows "a@x"
                // and "b@y" give "a@x;b@y". A DBNull address turns into empty text, and
                // SendHtmlEmail later skips such empty entries.
                recipients += (recipients == string.Empty ? "" : ";") + dr["EmailAddress"].ToString();
            }
            // The fallback also applies when every row's address was empty text.
            if (recipients == string.Empty)
            {
                recipients = Config.OracleCommercialRecipientEmail;
            }
            logger.Info(LeadGuid + " - TordaDor.DataHandler_GetCommercialEmailsString: Recipients - " + recipients);
            return recipients;
        }

        /// <summary>
        /// Saves a commercial lead with its recipients and returns its new ID.
        /// </summary>
        public string InsertCommercialLead(RequestData lead, string recipients)
        {
            // This uses the same fifteen lead parameters as the industrial insert, plus the
            // recipient string, stored as passed.
            SqlCommand myCommand = LeadCommand("Melmevik_SP_Insert_Commercial_Lead", lead);
            myCommand.Parameters.AddWithValue("@Recipients", recipients);
            return InsertLead(myCommand);
        }

        /// <summary>
        /// Saves an industrial lead and returns its new ID.
        /// </summary>
        public string InsertIndustrialLead(RequestData lead)
        {
            return InsertLead(LeadCommand("Melmevik_SP_Insert_Industrial_Lead", lead));
        }

        /// <summary>
        /// Mails the commercial lead to each address of the ';'-separated recipients.
        /// </summary>
        public ReponseData CommercialEmailNotification(RequestData lead, string recipients, string contactId)
        {
            // "Success" comes back only after the mail is handed to Helper. Any exception from
            // building or sending the mail reaches the caller instead.
            return EmailNotification(lead, recipients, contactId, Config.CommercialEmailSubject);
        }

        /// <summary>
        /// Mails the industrial lead to the OracleIndustrialRecipientEmail setting.
        /// </summary>
        public ReponseData IndustrialEmailNotification(RequestData lead, string contactId)
        {
            return EmailNotification(lead, Config.OracleIndustrialRecipientEmail, contactId, Config.IndustrialEmailSubject);
        }

        /// <summary>
        /// Mails an HTML error body from OracleErrorEmailFrom to OracleErrorEmailTo.
        /// </summary>
        public void SendErrorEmail(string body, string subject)
        {
            SendHtmlEmail(Config.OracleErrorEmailFrom, Config.OracleErrorEmailTo, subject, body);
        }

        /// <summary>
        /// Returns the ClickPoint to Oracle field-name pairs (ClickPoint_Field_Name,
        /// Oracle_Field_Name) from the CMS database.
        /// </summary>
        public DataSet GetOracleColumnFields()
        {
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = "Melmevik_SP_Get_Oracle_Column_Fields";
            return FillDataSet(Config.CMSConnectionString, myCommand);
        }

        /// <summary>
        /// Returns the state as the CRM takes it: trimmed and upper case; null stays null.
        /// </summary>
        public string FormattedState(string state)
        {
            // For example, " on " becomes "ON". LeadCommand and the mail body both call this, so
            // the database and the mail show the same value.
            return state == null ? null : state.Trim().ToUpper();
        }

        /// <summary>
        /// This sets only the procedure name and parameters; FillDataSet later adds CommandType and
        /// the connection.
        /// </summary>
        private SqlCommand LeadCommand(string procedure, RequestData lead)
        {
            SqlCommand myCommand = new SqlCommand();
            myCommand.CommandText = procedure;
            myCommand.Parameters.AddWithValue("@FirstName", lead.FirstName);
            myCommand.Parameters.AddWithValue("@LastName", lead.LastName);
            myCommand.Parameters.AddWithValue("@Company", lead.Company);
            myCommand.Parameters.AddWithValue("@EmailAddress", lead.EmailAddress);
            myCommand.Parameters.AddWithValue("@Phone", lead.Phone);
            myCommand.Parameters.AddWithValue("@Address", lead.Address);
            myCommand.Parameters.AddWithValue("@City", lead.City);
            myCommand.Parameters.AddWithValue("@Province", FormattedState(lead.State));
            myCommand.Parameters.AddWithValue("@PostalCode", lead.PostalCode);
            myCommand.Parameters.AddWithValue("@Interest", lead.Interest);
            myCommand.Parameters.AddWithValue("@Product", lead.Product);
            myCommand.Parameters.AddWithValue("@Notes", lead.Notes);
            myCommand.Parameters.AddWithValue("@RequestType", lead.RequestType);
            myCommand.Parameters.AddWithValue("@RequestURL", lead.RequestURL);
            myCommand.Parameters.AddWithValue("@DealerID", lead.DealerID);
            return myCommand;
        }

        private string InsertLead(SqlCommand myCommand)
        {
            DataSet ds = FillDataSet(Config.CMSConnectionString, myCommand);
            // This reads the LeadID column of the first row of the first result set. If the
            // procedure returns no row, this line throws. The ID comes back as text.
            string leadId = ds.Tables[0].Rows[0]["LeadID"].ToString();
            logger.Info(LeadGuid + " - TordaDor.DataHandler_InsertLead: " + myCommand.CommandText + " saved LeadID " + leadId);
            return leadId;
        }

        private DataSet FillDataSet(string connectionString, SqlCommand myCommand)
        {
            // The caller's command gets this connection and the stored-procedure type, so a
            // command built elsewhere needs neither.
            SqlConnection myConnection = new SqlConnection(connectionString);
            myCommand.CommandType = CommandType.StoredProcedure;
            myCommand.Connection = myConnection;

            // Open runs before the try, so if it throws there is no open connection left to close.
            myConnection.Open();
            try
            {
                SqlDataAdapter myAdapter = new SqlDataAdapter();
                myAdapter.SelectCommand = myCommand;
                DataSet ds = new DataSet();
                // Fill leaves an already open connection open, which is why the finally block
                // closes it even when Fill throws.
                myAdapter.Fill(ds);
                return ds;
            }
            finally
            {
                myConnection.Close();
            }
        }

        private ReponseData EmailNotification(RequestData lead, string recipients, string contactId, string subject)
        {
            // Each value is HTML-encoded because the body is sent as HTML. A null field becomes
            // empty text in the concatenation.
            StringBuilder body = new StringBuilder("<html><body><h2>New lead " + HttpUtility.HtmlEncode(contactId) + "</h2>");
            body.Append("LeadID: " + HttpUtility.HtmlEncode(contactId) + "<br/>\n");
            body.Append("FirstName: " + HttpUtility.HtmlEncode(lead.FirstName) + "<br/>\n");
            body.Append("LastName: " + HttpUtility.HtmlEncode(lead.LastName) + "<br/>\n");
            body.Append("Company: " + HttpUtility.HtmlEncode(lead.Company) + "<br/>\n");
            body.Append("EmailAddress: " + HttpUtility.HtmlEncode(lead.EmailAddress) + "<br/>\n");
            body.Append("Phone: " + HttpUtility.HtmlEncode(lead.Phone) + "<br/>\n");
            body.Append("Address: " + HttpUtility.HtmlEncode(lead.Address) + "<br/>\n");
            body.Append("City: " + HttpUtility.HtmlEncode(lead.City) + "<br/>\n");
            body.Append("Province: " + HttpUtility.HtmlEncode(FormattedState(lead.State)) + "<br/>\n");
            body.Append("PostalCode: " + HttpUtility.HtmlEncode(lead.PostalCode) + "<br/>\n");
            // The Product label shows lead.Interest, and the next line's IndustryMarket label
            // shows lead.Product.
            body.Append("Product: " + HttpUtility.HtmlEncode(lead.Interest) + "<br/>\n");
            body.Append("IndustryMarket: " + HttpUtility.HtmlEncode(lead.Product) + "<br/>\n");
            body.Append("Notes: " + HttpUtility.HtmlEncode(lead.Notes) + "<br/>\n");
            body.Append("DealerID: " + HttpUtility.HtmlEncode(lead.DealerID) + "<br/>\n");
            body.Append("</body></html>");

            // The sender is always OracleSenderEmail; only the recipients and subject vary by
            // path.
            SendHtmlEmail(Config.OracleSenderEmail, recipients, subject, body.ToString());

            ReponseData reponseData = new ReponseData();
            // Only ResponseCode is set; ErrorMsg and LeadID keep their defaults.
            reponseData.ResponseCode = "Success";
            return reponseData;
        }

        private void SendHtmlEmail(string from, string recipients, string subject, string body)
        {
            MailMessage msg = new MailMessage();
            msg.Body = body;
            msg.IsBodyHtml = true;
            // MailAddress throws FormatException for a malformed address, so a bad sender or
            // recipient stops the mail before Helper sees it.
            msg.From = new MailAddress(from);
            msg.Subject = subject;
            // Entries whose trimmed length is 1 or less are skipped. For example, "a@x;;b@y;" adds
            // only a@x and b@y. A kept entry is passed untrimmed.
            foreach (string ss in recipients.Split(';'))
            {
                if (ss.Trim().Length > 1)
                {
                    msg.To.Add(new MailAddress(ss));
                }
            }
            logger.Info(LeadGuid + " - TordaDor.DataHandler_SendHtmlEmail: " + subject + " to " + recipients);
            // The Helper gets the same LeadGuid, so its log lines match this lead's.
            new Helper(LeadGuid).SendEmail(msg);
        }
    }
}
