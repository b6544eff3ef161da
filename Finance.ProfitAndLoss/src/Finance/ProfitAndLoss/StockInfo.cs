/*
 * Stock values at the end of the range and before its start.
 */
using System.Runtime.Serialization;

namespace Finance.ProfitAndLoss
{
    [DataContract]
    public class StockInfo
    {
        [DataMember]
        public decimal ClosingBalance;
        [DataMember]
        public decimal OpeningBalance;
    }
}
