using System;
using Xunit;

namespace TordaDor.Tests
{
    /// <summary>
    /// The Oracle CRM On Demand steps of OracleCMSLeadGenerator.CreateOracleLead, against the
    /// CRM stand-in.
    /// </summary>
    public class OracleCrmLeadTests
    {
        private static RequestData Lead(string requestType, string dealerId)
        {
            return new RequestData
            {
                FirstName = "Crm" + Guid.NewGuid().ToString("N").Substring(0, 10), LastName = "Buyer",
                Company = "Buyer Bottling", EmailAddress = "buyer@example.com", State = "ON",
                DealerID = dealerId, RequestType = requestType
            };
        }

        [Fact]
        public void CommercialLeadReachesTheCrmWithItsDealersAccountAndCsm()
        {
            RequestData lead = Lead(Config.Commercial, "12345");

            Assert.Equal("Success", new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead).ResponseCode);

            string crmLead = Assert.Single(StandIns.Lines("CRM lead", "\"LeadFirstName\":\"" + lead.FirstName + "\""));
            Assert.Contains("\"AccountName\":\"Lakeside Water\"", crmLead);
            Assert.Contains("\"CustomPickList7\":\"Casey Manager\"", crmLead);
            Assert.Contains("\"IndexedPick0\":\"Franchise\"", crmLead);
            Assert.Contains("\"Country\":\"Canada\"", crmLead);
            Assert.Contains("\"Province\":\"ON\"", crmLead);
        }

        [Fact]
        public void IndustrialLeadReachesTheCrmWithAFollowUpTaskForTheConfiguredUser()
        {
            RequestData lead = Lead(Config.Industrial, null);
            // The company is made unique too, because the task is found by its subject "Initial
            // follow up - " plus the company.
            lead.Company = "Plant " + lead.FirstName;

            Assert.Equal("Success", new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead).ResponseCode);

            string crmLead = Assert.Single(StandIns.Lines("CRM lead", "\"LeadFirstName\":\"" + lead.FirstName + "\""));
            Assert.Contains("\"IndexedPick0\":\"Industrial\"", crmLead);
            Assert.Contains("\"AccountName\":\"Melmevik Corporate\"", crmLead);
            // The id lies between "CRM lead " and the first colon, so a line "CRM lead 42:{...}"
            // gives "42", which must also appear in the task's line.
            string leadId = crmLead.Substring("CRM lead ".Length, crmLead.IndexOf(':') - "CRM lead ".Length);
            string task = Assert.Single(StandIns.Lines("CRM task", "Initial follow up - " + lead.Company));
            Assert.Contains(" for lead " + leadId + ":", task);
            Assert.Contains("\"OwnerId\":\"AAPU-0001\"", task);
            Assert.Contains("\"AccountName\":\"Melmevik Corporate\"", task);
        }

        [Fact]
        public void WrongCrmCredentialsKeepTheLeadInTheDatabaseAndMailTheFailedTask()
        {
            RequestData lead = Lead(Config.Industrial, "12345");
            ReponseData reply;
            // The wrong password holds only inside this block. The assertions below expect no CRM
            // lead, yet a Success reply, a saved row and one error mail to the developers.
            using (Settings.AppSetting("OracleCRMPassword", "wrong"))
            {
                reply = new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead);
            }

            Assert.Empty(StandIns.Lines("CRM lead", lead.FirstName));
            Assert.Equal("Success", reply.ResponseCode);
            Assert.EndsWith("-> LeadID=" + reply.LeadID, Assert.Single(StandIns.Lines("SQL CMS.Melmevik_SP_Insert_Industrial_Lead(FirstName=" + lead.FirstName + ",")));
            string mail = Assert.Single(StandIns.Mails("Subject: DEV: Oracle CRM lead error: CreateActivityIndustrial Failed", lead.FirstName));
            Assert.Contains("X-RcptTo: developers@leads.example", mail);
        }
    }
}
