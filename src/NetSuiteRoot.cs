/*
 * Holds the flat set of lead fields that NetSuiteService fills from a RequestData and then writes
 * into the JSON body by hand. Address data appears twice: as the top-level addressline1 and
 * zipcode, and again as the addressBook_ fields that PayLoad nests under the addressBook items.
 */
using System;
using System.Web;

namespace TordaDor
{
    public class NetSuiteRoot
    {
        public int entityStatus_id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string addressline1 { get; set; }
        public string addressline2 { get; set; }
        public string zipcode { get; set; }
        public int category { get; set; }
        public int subsidiary { get; set; }
        public string receivepromotions { get; set; }
        public string Purpose { get; set; }

        public string SelectaProduct { get; set; }

        /// <summary>
        /// Filled from the interest lookup; PayLoad sends it in quotes as
        /// custentityprimary_interest.
        /// </summary>
        public Int32 AreaofInterest { get; set; }
        public string PreferredMethodofCommunication { get; set; }
        public string message { get; set; }



        public string SserviceDate { get; set; }
        public string SserviceTime { get; set; }


        public string addressBook_addr1 { get; set; }
        public string addressBook_city { get; set; }
        public string addressBook_refName { get; set; }
        public string addressBook_state { get; set; }
        public string addressBook_zip { get; set; }
        public bool addressBook_defaultBilling { get; set; }
        public bool addressBook_defaultShipping { get; set; }
    }
}
