/*
 * Sends HTML notification emails about leads through SMTP settings read from the application
 * configuration. SendVendorErrorEmail and SendErrorEmailNotification each build a MailMessage with
 * a configured sender, then hand it to SendEmail. SendEmail tags the subject in the DEV
 * environment, sets up an SmtpClient from the mailSettings section and sends the message. Every
 * method catches its own exceptions and only logs them at Info level, so callers never learn
 * whether a message went out. The LeadGuid given to the constructor is prefixed to the log lines
 * of SendEmail and SendVendorErrorEmail to tie them to one lead.
 */
using NLog;
using System;
using System.Configuration;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;

namespace TordaDor
{
    public class Helper
    {
        /// <summary>
        /// Static, so every Helper instance shares one logger. Messages are told apart by the
        /// LeadGuid prefix, not by the logger.
        /// </summary>
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public Helper(string strLeadGuid)
        {
            this.LeadGuid = strLeadGuid;
        }

        public string LeadGuid { get; set; }

        /// <summary>
        /// Encodes markup characters so user-supplied lead values appear as text in the HTML body;
        /// for example "A&amp;B &lt;x&gt;" becomes "A&amp;amp;B &amp;lt;x&amp;gt;".
        /// </summary>
        private static string HtmlText(string value)
        {
            return WebUtility.HtmlEncode(value);
        }

        public void SendEmail(MailMessage msg)
        {
            try
            {

                // A missing WebServiceCallEnv key makes ToUpper throw, and the catch below then
                // logs the error without sending. The value is compared after uppercasing, so
                // "dev" and "Dev" also match, giving a subject such as "DEV: NewLead - 123 - X".
                string wsCallEnv = ConfigurationManager.AppSettings["WebServiceCallEnv"].ToUpper();
                if (wsCallEnv == "DEV")
                {
                    msg.Subject = wsCallEnv + ": " + msg.Subject;
                }
                // Host, SSL, credentials and port are all copied from the
                // system.net/mailSettings/smtp section of the configuration file.
                SmtpSection smtpSection = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                SmtpClient sc = new SmtpClient();
                sc.Host = smtpSection.Network.Host;
                sc.EnableSsl = smtpSection.Network.EnableSsl;
                NetworkCredential cre = new NetworkCredential(smtpSection.Network.UserName, smtpSection.Network.Password);
                sc.UseDefaultCredentials = smtpSection.Network.DefaultCredentials;
                sc.Credentials = cre;

                sc.Port = smtpSection.Network.Port;
                sc.Send(msg);
                sc.Dispose();
            }
            catch (Exception ex)
            {
                Helper.logger.Info(this.LeadGuid + " - TordaDor.Helper_SendEmail: SendEmail FAILED: " + ex.Message);
            }
        }

        public void SendVendorErrorEmail(string formData, string dealerID, string subject)
        {
            string body = string.Empty;
            // formData is appended as is after the subject, and the <br/> separates the two when
            // the body is rendered as HTML.
            body = subject + " Below is the content of the form: <br/>\n" + formData;
            try
            {
                MailMessage msg = new MailMessage();
                msg.Body = body;
                msg.IsBodyHtml = true;
                // The same configured address is both sender and only recipient, so this message
                // goes to that mailbox. For dealerID 123 and subject Timeout the subject line is
                // "NewLead - 123 - Timeout".
                msg.From = new MailAddress(ConfigurationManager.AppSettings["MelmevikHouseHoldLeads"]);
                msg.Subject = "NewLead - " + dealerID + " - " + subject;
                msg.To.Add(new MailAddress(ConfigurationManager.AppSettings["MelmevikHouseHoldLeads"]));
                // Sending goes through a new Helper that carries the same LeadGuid, so its log
                // lines stay tied to this lead.
                Helper helper = new Helper(LeadGuid);
                helper.SendEmail(msg);
            }
            catch (Exception ex)
            {
                Helper.logger.Info(this.LeadGuid + " - TordaDor.Service_SendVendorErrorEmail: Send Vendor Error Email FAILD: " + ex.Message);
            }
        }

        public void SendErrorEmailNotification(string title, string FirstName, string LastName,
                        String Address, string City, string Province,
                        string PostalCode, string Phone, string EmailAddress,
                        string dealerID, string recipients, string Interest, string Product, string ScheduleDate, string ScheduleTime, string ServiceRequestReason, string ProgramName, string VendorTrackingNumber, string Notes, string MelmevikID, string InterestType)
        {

            string body = string.Empty;
            body = "<html>";
            body += "<head>";
            body += "<title>" + HtmlText(title) + "</title>";
            body += "</head>";
            body += "<body>";
            // The first cell's rowspan of 20 draws the coloured bar beside every row: one heading
            // row, the Lead Source row and 18 field rows. Adding or removing a field row means
            // changing this number to match.
            body += "<h2><span style='font-family:tahoma,geneva,sans-serif;'>Hi Dealer# " + HtmlText(dealerID) + ", you have a new notification:</span></h2>" +
                "<hr /> " +
                "<table>" +
                "<tbody>" +
                "<tr>" +
                "<td rowspan='20' style='background-color: rgb(7, 149, 203);'>&nbsp;</td>" +
                "<td><strong><span style='color:#0795cb;'><span style='font-family:tahoma,geneva,sans-serif;'><span style='font-size:18px;'>Assigned Lead</span></span></span></strong></td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Lead Source:</strong> TordaDor.leads.example</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>First Name:&nbsp;</strong>" + HtmlText(FirstName) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Last Name:&nbsp;</strong>" + HtmlText(LastName) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Phone:&nbsp;</strong>" + HtmlText(Phone) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>EmailAddress:&nbsp;</strong>" + HtmlText(EmailAddress) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Address:&nbsp;</strong>" + HtmlText(Address) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>City:&nbsp;</strong>" + HtmlText(City) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>State/Province:&nbsp;</strong>" + HtmlText(Province) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Zip/PostalCode:&nbsp;</strong>" + HtmlText(PostalCode) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Notes:&nbsp;</strong>" + HtmlText(Notes) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Interest:&nbsp;</strong>" + HtmlText(Interest) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Product:&nbsp;</strong>" + HtmlText(Product) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Schedule Date:&nbsp;</strong>" + HtmlText(ScheduleDate) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Schedule Time:&nbsp;</strong>" + HtmlText(ScheduleTime) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Service Request Reason:&nbsp;</strong>" + HtmlText(ServiceRequestReason) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Program Name:&nbsp;</strong>" + HtmlText(ProgramName) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Vendor Tracking Number:&nbsp;</strong>" + HtmlText(VendorTrackingNumber) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>Melmevik Lead ID:&nbsp;</strong>" + HtmlText(MelmevikID) + "</td>" +
                "</tr>" +
                "<tr>" +
                "<td><strong>InterestType:&nbsp;</strong>" + HtmlText(InterestType) + "</td>" +
                "</tr>" +
                "</tbody>" +
                "</table>" +
                "<p>If you have received this email in error or you are not the correct lead catcher to receive this lead, contact the CPort administrator at your dealership.</p>" +
                "<p>If you are the CPort administrator and you are having issues updating your lead catchers, contact <a href='mailto:householdleads@leads.example?subject=Melmevik.com%20Leads%20Message%20from%20Dealer%2012812-1'>Lead Distribution Support</a>.</p>";
            body += "</body>";
            body += "</html>";



            try
            {
                MailMessage msg = new MailMessage();
                msg.Body = body;
                msg.IsBodyHtml = true;
                msg.From = new MailAddress(ConfigurationManager.AppSettings["MelmevikHouseHoldLeads"]);
                msg.Subject = "NewLead - " + dealerID + " - " + ProgramName;

                string[] toAddress = recipients.Split(';');
                foreach (string ss in toAddress)
                {
                    if (ss.Trim().Length > 1)
                    {
                        msg.To.Add(new MailAddress(ss));
                    }
                }

                // SendEmail handles its own send failures, so the catch below only sees errors
                // from building the message.
                SendEmail(msg);
            }
            catch (Exception ex)
            {
                Helper.logger.Info("TordaDor.Service_SendEmailNotification: SendEmailNotification FAILED: " + ex.Message);
            }

        }
    }
}
