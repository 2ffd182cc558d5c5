using System;
using Xunit;

namespace TordaDor.Tests
{
    /// <summary>
    /// The contact-form lead through OracleCMSLeadGenerator.CreateOracleLead, against the SQL
    /// Server stand-in and the mail sink.
    /// </summary>
    public class ContactFormLeadTests
    {
        private static RequestData Lead(string requestType, string dealerId)
        {
            return new RequestData
            {
                FirstName = "Lead" + Guid.NewGuid().ToString("N").Substring(0, 10), LastName = "Buyer",
                Company = "Buyer Bottling", EmailAddress = "buyer@example.com", Phone = "555-0100",
                State = "il ", PostalCode = "60062", Interest = "Water Testing", Notes = "Call me",
                DealerID = dealerId, RequestType = requestType
            };
        }

        [Fact]
        public void CommercialLeadIsSavedAndMailedToTheDealersLeadCatchers()
        {
            RequestData lead = Lead(Config.Commercial, "12345");

            ReponseData reply = new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead);

            Assert.Equal("Success", reply.ResponseCode);
            string saved = Assert.Single(StandIns.Lines("SQL CMS.Melmevik_SP_Insert_Commercial_Lead(FirstName=" + lead.FirstName + ","));
            // The lead's state "il " must be saved as "IL", so it is trimmed and upper-cased
            // before the insert.
            Assert.Contains("Province=IL,", saved);
            // The closing parenthesis makes Recipients the last parameter, holding the dealer's
            // lead catchers joined by ';'.
            Assert.Contains("Recipients=catcher1@lakeside.example;catcher2@lakeside.example)", saved);
            // Rpc logs a one-row result as "-> LeadID=n", so this ties the reply's LeadID to the
            // id the insert returned.
            Assert.EndsWith("-> LeadID=" + reply.LeadID, saved);
            string mail = Assert.Single(StandIns.Mails(lead.FirstName));
            Assert.Contains("X-RcptTo: catcher1@lakeside.example, catcher2@lakeside.example", mail);
            Assert.Contains("LeadID: " + reply.LeadID + "<br/>", mail);
        }

        [Fact]
        public void CommercialLeadOfADealerWithoutLeadCatchersGoesToTheCommercialRecipient()
        {
            RequestData lead = Lead(Config.Commercial, "77777");

            Assert.Equal("Success", new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead).ResponseCode);

            Assert.Contains("X-RcptTo: commercial@leads.example", Assert.Single(StandIns.Mails(lead.FirstName)));
        }

        [Fact]
        public void IndustrialLeadIsMailedToTheIndustrialRecipients()
        {
            RequestData lead = Lead(Config.Industrial, null);

            ReponseData reply = new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead);

            Assert.Equal("Success", reply.ResponseCode);
            Assert.EndsWith("-> LeadID=" + reply.LeadID, Assert.Single(StandIns.Lines("SQL CMS.Melmevik_SP_Insert_Industrial_Lead(FirstName=" + lead.FirstName + ",")));
            string mail = Assert.Single(StandIns.Mails(lead.FirstName));
            Assert.Contains("X-RcptTo: industrial@leads.example", mail);
            Assert.Contains("Subject: DEV: New industrial lead", mail);
        }

        [Fact]
        public void UnreachableDatabaseGivesFailedAndAnErrorMail()
        {
            RequestData lead = Lead(Config.Commercial, "12345");
            string nowhere = "Data Source=127.0.0.1,9;Initial Catalog=CMS;User ID=tordador;Password=tordador;Encrypt=false;Connect Timeout=1";
            ReponseData reply;
            using (Settings.ConnectionString("CMSConnectionString", nowhere))
            using (Settings.ConnectionString("CPORTConnectionString", nowhere))
            {
                reply = new OracleCMSLeadGenerator(Guid.NewGuid().ToString()).CreateOracleLead(lead);
            }

            Assert.Equal("Failed", reply.ResponseCode);
            Assert.Equal("500 internal server error: CreateLead Exception", reply.ErrorMsg);
            Assert.Empty(StandIns.Lines("SQL", lead.FirstName));
            string mail = Assert.Single(StandIns.Mails(lead.FirstName));
            Assert.Contains("X-RcptTo: developers@leads.example", mail);
            Assert.Contains("Subject: DEV: Oracle CRM lead error: CreateLead Exception", mail);
        }
    }
}
