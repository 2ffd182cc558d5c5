/*
 * Carries four settable string properties for one dealer; each is null until assigned.
 */
namespace TordaDor
{
    public class DealerInfo
    {
        public string DealerId { get; set; }
        public string DealerName { get; set; }
        public string DealerCSM { get; set; }
        public string AccountRowId { get; set; }
    }
}
