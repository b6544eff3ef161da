/*
 * Carries the job's input as a flat JSON data contract in which every value is a string, including
 * numbers, flags and dates. Main deserializes it from the first command-line argument, and
 * FrequencyInfo parses the recurrence fields. The context fields pick the service endpoint and
 * session, and the activity fields are copied into each created record.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Business.ActivityRecurrence
{
    /// <summary>
    /// A JSON member that is absent from the input leaves its field null.
    /// </summary>
    [DataContract]
    public class InputData
    {
        //Recurrence
        [DataMember]
        public String IsRecurring;
        [DataMember]
        public String Frequency;
        [DataMember]
        public String RecursEveryNDays;
        [DataMember]
        public String RecursEveryNWeeks;
        [DataMember]
        public String OnMonday;
        [DataMember]
        public String OnTuesday;
        [DataMember]
        public String OnWednesday;
        [DataMember]
        public String OnThursday;
        [DataMember]
        public String OnFriday;
        [DataMember]
        public String OnSaturday;
        [DataMember]
        public String OnSunday;
        [DataMember]
        public String RecursEveryNMonths;
        [DataMember]
        public String MonthOfYear;
        [DataMember]
        public String DayOfMonth;
        [DataMember]
        public String CalendarDay;
        [DataMember]
        public String WeekOfMonth;
        [DataMember]
        public String SeriesStartDate;
        [DataMember]
        public String SeriesEndDate;

        //Context
        [DataMember]
        public string SessionId;
        /// <summary>
        /// Only the part up to and including the last '/' is used; the factory appends the endpoint
        /// name to it.
        /// </summary>
        [DataMember]
        public string ServiceUrl;
        //Activity Data
        [DataMember]
        public string ActivityType;
        [DataMember]
        public string Subject;
        [DataMember]
        public string Comments;
        [DataMember]
        public string Priority;
        [DataMember]
        public string MemberType;
        [DataMember]
        public string MemberId;
        [DataMember]
        public string RegardingType;
        [DataMember]
        public string RegardingId;
        [DataMember]
        public string RelatedAccountId;
        [DataMember]
        public string AssignedUserId;
        [DataMember]
        public string Status;
        /// <summary>
        /// Sent as ParentActivityId on every created activity.
        /// </summary>
        [DataMember]
        public string ActivityId;
    }
}
