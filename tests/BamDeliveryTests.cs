using System;
using System.Configuration;
using Xunit;

namespace TordaDor.Tests
{
    /// <summary>
    /// BAMv2 delivery through BamService, against the BAM stand-in and the mail sink.
    /// </summary>
    public class BamDeliveryTests
    {
        private static RequestData Lead()
        {
            return new RequestData
            {
                FirstName = "Bam" + Guid.NewGuid().ToString("N").Substring(0, 10), LastName = "Last",
                Phone = "555 123 4567", EmailAddress = "bam@example.com", PostalCode = "60062",
                Notes = "Hi\r\nthere", DealerID = "12345"
            };
        }

        [Fact]
        public void LeadReachesTheBamApiOnceWithItsNameAndComments()
        {
            RequestData lead = Lead();

            new Service().SendLeadToBam(lead, "a token that DEV does not use");

            // The name is the first and last names joined by a space. The notes "Hi\r\nthere" must
            // arrive as "Hi there", with the line break sent as one space.
            string delivered = Assert.Single(StandIns.Lines("BAM lead", "\"name\":\"" + lead.FirstName + " Last\""));
            Assert.Contains("\"comments\":\"Hi there\"", delivered);
            Assert.Contains("\"phone\":\"555 123 4567\"", delivered);
            Assert.Contains("\"postalCode\":\"60062\"", delivered);
            Assert.Empty(StandIns.Lines("BAM refused", lead.FirstName));
            Assert.Empty(StandIns.Mails(lead.FirstName));
        }

        [Fact]
        public void RefusedLeadIsSentTwiceThenMailedToTheHouseholdLeadsMailbox()
        {
            RequestData lead = Lead();

            // Constructing the BamService is all the test does, and that alone must produce two
            // refused attempts and then one mail.
            new BamService("PROD", lead, "wrong-token", null, Guid.NewGuid().ToString(), lead.DealerID);

            Assert.Equal(2, StandIns.Lines("BAM refused 401", lead.FirstName).Count);
            Assert.Empty(StandIns.Lines("BAM lead", lead.FirstName));
            string mail = Assert.Single(StandIns.Mails(lead.FirstName));
            Assert.Contains("Subject: DEV: NewLead - 12345 - :- Error on submitting this Lead to BAMv2", mail);
            Assert.Contains("X-RcptTo: " + ConfigurationManager.AppSettings["MelmevikHouseHoldLeads"], mail);
        }
    }
}
