namespace TordaDor
{
    /// <summary>
    /// The reply to a contact-form lead: "Success" or "Failed", the error text and the lead's ID
    /// in the CMS database.
    /// </summary>
    public class ReponseData
    {
        public string ResponseCode { get; set; }
        public string ErrorMsg { get; set; }
        public long LeadID { get; set; }
    }
}
