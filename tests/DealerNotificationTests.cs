/*
 * Sends one dealer notification through Service.SendEmailNotification and checks the single mail
 * that reaches the sink for a Guid-based first name.
 */
using System;
using Xunit;

namespace TordaDor.Tests
{
    /// <summary>
    /// The dealer notification through Service.SendEmailNotification, against the mail sink.
    /// </summary>
    public class DealerNotificationTests
    {
        [Fact]
        public void EachLeadCatcherGetsOneMailWithTheLead()
        {
            string name = "Note" + Guid.NewGuid().ToString("N").Substring(0, 10);
            RequestData lead = new RequestData
            {
                FirstName = name, LastName = "O'Hara & Sons", Phone = "555-0102", EmailAddress = "ohara@example.com",
                City = "Glenview", DealerID = "12345", ProgramName = "Spring Promo", Interest = "Water Testing"
            };

            new Service().SendEmailNotification(lead, "a@dealer.example; b@dealer.example", "Residential");

            string mail = Assert.Single(StandIns.Mails(name));
            // Recipients given as "a; b" arrive as one list joined by ", ".
            Assert.Contains("X-RcptTo: a@dealer.example, b@dealer.example", mail);
            Assert.Contains("Subject: DEV: NewLead - 12345 - Spring Promo", mail);
            Assert.Contains("<strong>First Name:&nbsp;</strong>" + name + "</td>", mail);
            // The last name is HTML-encoded, with the apostrophe as &#39; and the ampersand as
            // &amp;.
            Assert.Contains("<strong>Last Name:&nbsp;</strong>O&#39;Hara &amp; Sons</td>", mail);
            Assert.Contains("<strong>City:&nbsp;</strong>Glenview</td>", mail);
            // InterestType is the third argument, "Residential", not lead.Interest.
            Assert.Contains("<strong>InterestType:&nbsp;</strong>Residential</td>", mail);
        }
    }
}
