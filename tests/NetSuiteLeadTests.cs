using System;
using Xunit;

namespace TordaDor.Tests
{
    /// <summary>
    /// NetSuite delivery through NetSuiteService, against the NetSuite and SQL Server stand-ins.
    /// </summary>
    public class NetSuiteLeadTests
    {
        private static RequestData Lead()
        {
            return new RequestData
            {
                FirstName = "Ns" + Guid.NewGuid().ToString("N").Substring(0, 10), LastName = "Customer",
                EmailAddress = "ns@example.com", Phone = "555-0103", Address = "1 Lake St", City = "Glenview",
                State = "IL", PostalCode = "60025", Interest = "Water Testing", Notes = "Test my well"
            };
        }

        [Fact]
        public void SignedCustomerReachesNetSuiteWithTheCPortInterestValue()
        {
            RequestData lead = Lead();

            Assert.True(new Service().CreateNetSuiteLead(lead, "Lakeside Water", 3));

            string customer = Assert.Single(StandIns.Lines("NetSuite customer", "\"firstName\":\"" + lead.FirstName + "\""));
            Assert.Contains("\"custentityprimary_interest\":\"7\"", customer);
            Assert.Contains("\"subsidiary\":3,", customer);
            Assert.Contains("\"lastName\":\"Customer\"", customer);
            Assert.Contains("\"email\":\"ns@example.com\"", customer);
            Assert.Contains("\"addr1\":\"1 Lake St\"", customer);
            Assert.Contains("\"city\":\"Glenview\"", customer);
        }

        [Fact]
        public void CustomerCarriesTheLeadsPurposeAndContactMethodAndTheConfiguredStatus()
        {
            RequestData lead = Lead();
            lead.Purpose = "Commercial";
            lead.PreferredMethodofCommunication = "phone";

            // The override lasts only for this call. entityStatus takes its id from the setting
            // and writes it as a number.
            using (Settings.AppSetting("entityStatus_id", "13"))
            {
                Assert.True(new Service().CreateNetSuiteLead(lead, "Lakeside Water", 3));
            }

            string customer = Assert.Single(StandIns.Lines("NetSuite customer", "\"firstName\":\"" + lead.FirstName + "\""));
            Assert.Contains("\"entityStatus\":{\"id\":13}", customer);
            Assert.Contains("\"Purpose\":\"Commercial\"", customer);
            Assert.Contains("\"PreferredMethodofCommunication\":\"phone\"", customer);
        }

        [Fact]
        public void WrongConsumerSecretIsRefusedAndNothingReachesNetSuite()
        {
            RequestData lead = Lead();
            NetSuiteService netSuite = new NetSuiteService(Guid.NewGuid().ToString());
            // Only this instance gets the wrong secret. CreateNetSuiteLead must then return false,
            // with no customer logged.
            netSuite.consumer_secret = "wrong-secret";

            Assert.False(netSuite.CreateNetSuiteLead(lead, "Lakeside Water", 3));

            Assert.Empty(StandIns.Lines("NetSuite customer", lead.FirstName));
        }
    }
}
