/*
 * The report written to standard output as JSON: per-group incomes and expenses, the stock
 * balances, and totals, where TotalAmount is income plus stock change minus expense.
 */
using System.Runtime.Serialization;

namespace Finance.ProfitAndLoss
{
    [DataContract]
    public class ProfitAndLossInfo
    {
        [DataMember] 
        public GroupInfo[] Incomes;

        [DataMember]
        public GroupInfo[] Expenses;

        [DataMember]
        public StockInfo StockBalance;
        [DataMember]
        public decimal TotalIncome;

        [DataMember]
        public decimal TotalExpense;

        [DataMember]
        public decimal TotalStock;

        [DataMember]
        public decimal TotalAmount;
    }
}
