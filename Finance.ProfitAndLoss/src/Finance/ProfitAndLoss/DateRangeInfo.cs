/*
 * Carries the program's JSON input from its first argument: the start and end dates, the session
 * id and the service URL.
 */
using System.Runtime.Serialization.Json;
using RalvoRia;
using System.Runtime.Serialization;
using RalvoRia.ActionServiceReference;

namespace Finance.ProfitAndLoss
{
    [DataContract]
    public class DateRangeInfo
    {
        [DataMember]
        public string StartDate;
        [DataMember]
        public string EndDate;

        [DataMember] 
        public string SessionId;

        /// <summary>
        /// Only the part before its last slash is used when the service endpoint is built.
        /// </summary>
        [DataMember]
        public string ServiceUrl;


    }
}
