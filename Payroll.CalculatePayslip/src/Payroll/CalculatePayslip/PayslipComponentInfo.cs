/*
 * Holds the payslip id, session id and service URL that Program reads from its JSON argument.
 */
using System.Runtime.Serialization;

namespace Payroll.CalculatePayslip
{
    [DataContract]
    public class PayslipComponentInfo
    {
        [DataMember]
        public string PayslipId;
        [DataMember]
        public string SessionId;
        [DataMember]
        public string ServiceUrl;
    }
}
