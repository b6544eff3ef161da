/*
 * One account group's id, name and signed total, as listed under incomes or expenses.
 */
using System.Runtime.Serialization;

namespace Finance.ProfitAndLoss
{
    [DataContract]
    public class GroupInfo
    {
        [DataMember]
        public string GroupId;
        [DataMember]
        public string GroupName;
        [DataMember]
        public decimal Amount;
    }
}
