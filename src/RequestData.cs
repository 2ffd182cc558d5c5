/*
 * Carries one lead from the SOAP callers to the code that saves, mails and forwards it.
 * DataHandler reads only FirstName through DealerID.
 */
namespace TordaDor
{
    /// <summary>
    /// The lead as the callers send it; a plain holder so that it travels in SOAP calls. Every
    /// property may be null.
    /// </summary>
    public class RequestData
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string EmailAddress { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        /// <summary>
        /// DataHandler trims and upper-cases this before storing or mailing it; for example, " on "
        /// becomes "ON".
        /// </summary>
        public string State { get; set; }
        public string PostalCode { get; set; }
        /// <summary>
        /// DataHandler's mail shows Interest under the Product label and Product under
        /// IndustryMarket.
        /// </summary>
        public string Interest { get; set; }
        public string Product { get; set; }
        public string Notes { get; set; }
        public string RequestType { get; set; }
        public string RequestURL { get; set; }
        /// <summary>
        /// DataHandler uses this to pick the dealer's lead catchers in CPORT.
        /// </summary>
        public string DealerID { get; set; }
        public string Captcha { get; set; }
        public string DigitalPlatformId { get; set; }
        public string ScheduleDate { get; set; }
        public string ScheduleTime { get; set; }
        public string ServiceRequestReason { get; set; }
        public string ProgramName { get; set; }
        public string VendorTrackingNumber { get; set; }
        public string MelmevikID { get; set; }
        public string PreferredMethodofCommunication { get; set; }
        public string Purpose { get; set; }
        public string AreaofInterest { get; set; }
    }
}
