/*
 * Holds one paid order's date, number, amount and package, all as strings.
 */
namespace GarbeRio.ui
{
    public class PayedHistoryBean
    {
        public string OrderDate { get; set; }

        public string OrderNo { get; set; }

        public string OrderMoney { get; set; }

        public string OrderPackage { get; set; }
    }
}
