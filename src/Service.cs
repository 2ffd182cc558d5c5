using System;
using System.Configuration;
using System.Web.Services;

namespace TordaDor
{
    /// <summary>
    /// The web service behind Service.asmx: one web method a job, each creating the class that
    /// does the job with a new LeadGuid for its log lines and handing the call on.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class Service : WebService
    {
        /// <summary>
        /// Saves a contact-form lead, mails it and pushes it into the CRM.
        /// </summary>
        [WebMethod]
        public ReponseData CreateOracleLead(RequestData lead)
        {
            return new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead);
        }

        /// <summary>
        /// Delivers a vendor lead to the dealer's BAMv2 lead system.
        /// </summary>
        [WebMethod]
        public void SendLeadToBam(RequestData lead, string token)
        {
            new BamService(ConfigurationManager.AppSettings["WebServiceCallEnv"], lead, token, null, Guid.NewGuid().ToString(), lead.DealerID);
        }

        /// <summary>
        /// Delivers a vendor lead to the dealer's NetSuite; true when NetSuite took it.
        /// </summary>
        [WebMethod]
        public bool CreateNetSuiteLead(RequestData lead, string dealerTitle, int subsidiary)
        {
            return new NetSuiteService(Guid.NewGuid().ToString()).CreateNetSuiteLead(lead, dealerTitle, subsidiary);
        }

        /// <summary>
        /// Mails a lead to each address of the dealer's ';'-separated lead catchers.
        /// </summary>
        [WebMethod]
        public void SendEmailNotification(RequestData lead, string recipients, string interestType)
        {
            new Helper(Guid.NewGuid().ToString()).SendErrorEmailNotification(lead.ProgramName, lead.FirstName, lead.LastName,
                lead.Address, lead.City, lead.State,
                lead.PostalCode, lead.Phone, lead.EmailAddress,
                lead.DealerID, recipients, lead.Interest, lead.Product, lead.ScheduleDate, lead.ScheduleTime, lead.ServiceRequestReason, lead.ProgramName, lead.VendorTrackingNumber, lead.Notes, lead.MelmevikID, interestType);
        }
    }
}
