/*
 * Counts the distinct days an employee has attendance records in one month and writes that count
 * into the employee's payslip for the same month. Main reads a JSON argument into AttendanceInfo
 * and derives a month range from StartTime. It then fetches the matching payslips and the month's
 * attendance start times through RetrieveMultipleRecords, and sends an UpdateRecord for each
 * payslip. The static fields hold the service, session and employee values, and Main sets them
 * before any request is made. A service error on either retrieval stops the run, while update
 * errors are collected and written to standard error at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Zenmero.Solutions.ActionServiceReference;

namespace Payroll.CalculateAttendance
{
    [DataContract]
    public class AttendanceInfo
    {
        [DataMember]
        public string EmployeeId;

        [DataMember]
        public string StartTime;

        [DataMember]
        public string SessionId;

        [DataMember]
        public string ServiceUrl;
    }

    class Program
    {
        private static IActionService _service;
        private static string _sessionId;
        private static string _employeeId;
        private static string _startTime;

        static void Main(string[] args)
        {
            AttendanceInfo info;
            // The JSON must be in args[0]; with no arguments, indexing args throws
            // IndexOutOfRangeException before anything runs.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                var serializer = new DataContractJsonSerializer(typeof(AttendanceInfo));
                info = (AttendanceInfo)serializer.ReadObject(ms);
            }

            // Only EmployeeId is checked; StartTime, SessionId and ServiceUrl are used as given,
            // so a missing StartTime fails later at the Split.
            if (string.IsNullOrEmpty(info.EmployeeId))
            {
                Console.Error.Write("Please select a Employee Id!");
                return;
            }

            _service = ActionServiceFactory.GetService(info.ServiceUrl);
            _sessionId = info.SessionId;
            _employeeId = info.EmployeeId;
            _startTime = info.StartTime;

            //Get month and year using StartTime
            string[] timeSplit = _startTime.Split('-');
            // StartTime must start with a year, then '-', then a month, because only the first two
            // segments are read.
            string year = timeSplit[0];
            string month = timeSplit[1];
            string startDate = year + "-" + month + "-" + "01T00:00:00Z";
            int nextMonth = Int32.Parse(month) + 1;
            string nextYear = year;
            // A month past December rolls over, so month "12" gives nextMonth 1 and the year text
            // plus one.
            if (nextMonth > 12)
            {
                nextMonth = 1;
                nextYear = (Int32.Parse(year) + 1).ToString();
            }
            // The range runs from the first of the month to the first of the next, so month "07"
            // gives an end month of "08", padded to two digits.
            string endDate = nextYear + "-" + nextMonth.ToString("00") + "-" + "01T00:00:00Z";

            //Get PayslipId from Payslip to update number of days worked
            
            Condition payEmployeeEq = new Condition()
            {
                FieldName = "EmployeeId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { _employeeId }
            };
            Condition payYearEq = new Condition()
            {
                FieldName = "Year",
                Operator = ConditionOperator.Equal,
                Values = new object[] { year }
            };
            // Month is sent as parsed integer text without a leading zero, so "07" becomes "7",
            // while Year keeps the text exactly as split.
            Condition payMonthEq = new Condition()
            {
                FieldName = "Month",
                Operator = ConditionOperator.Equal,
                Values = new object[] { Int32.Parse(month).ToString() }
            };
            Filter payFilter = new Filter()
            {
                Operator = FilterOperator.And,
                Conditions = new[] { payEmployeeEq, payYearEq, payMonthEq }
            };

            Field[] payFields = new Field[2];
            // UpdateRecord later writes to Fields[1], which relies on the returned payslip records
            // keeping this column order with DaysWorked second.
            payFields[0] = new Field() { Key = "Columns", Value = "Payroll_PayslipId, DaysWorked" };
            payFields[1] = new Field() { Key = "Filter", Value = payFilter };

            Record payInput = new Record()
            {
                EntityName = "Payroll_Payslip",
                Fields = payFields
            };

            ActionRequest payRequest = new ActionRequest()
            {
                ActionName = "RetrieveMultipleRecords",
                Input = payInput,
                SessionId = _sessionId
            };
            var payResponse = _service.Perform(payRequest);

            if (!string.IsNullOrEmpty(payResponse.ErrorMessage))
            {
                Console.Error.Write(payResponse.ErrorMessage);
                return;
            }

            var payRecords = payResponse.Output as Record[];
            // If no payslip exists for the month, the run ends quietly without querying attendance
            // or reporting anything.
            if (payRecords.Length < 1)
            {
                return;
            }

            //Get records from Attendance EntityName

            Condition employeeEq = new Condition()
            {
                FieldName = "EmployeeId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { _employeeId }
            };

            // The bounds are the UTC midnight strings built above, so only records whose StartTime
            // falls in the selected month are returned.
            Condition startTimeBetween = new Condition()
            {
                FieldName = "StartTime",
                Operator = ConditionOperator.Between,
                Values = new object[] { startDate, endDate }
            };

            Condition timeRecordType = new Condition()
            {
                FieldName = "AttendanceStatus",
                Operator = ConditionOperator.Equal,
                Values = new object[] { "2" }
            };
          
            Filter filter = new Filter()
            {
                Operator = FilterOperator.And,
                Conditions = new[] { employeeEq, startTimeBetween, timeRecordType }
            };

            Field[] fields = new Field[2];
            // StartTime is the only column requested, so Fields[0] in the loop below is always
            // that value.
            fields[0] = new Field() { Key = "Columns", Value = "StartTime" };
            fields[1] = new Field() { Key = "Filter", Value = filter };

            Record input = new Record()
            {
                EntityName = "Payroll_Attendance",
                Fields = fields
            };

            ActionRequest request = new ActionRequest()
            {
                ActionName = "RetrieveMultipleRecords",
                Input = input,
                SessionId = _sessionId
            };
            var response = _service.Perform(request);

            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return;
            }

            var records = response.Output as Record[];

            //Unique Days in the above Attendance Records

            List<string> days = new List<string>();
            for (int i = 0; i < records.Length; ++i)
            {
                var record = records[i];
                // Splitting on '-' and 'T' yields the year, month, day and time parts, so index 2
                // is the day text; "YYYY-MM-05T08:30:00Z" gives "05". Two records on the same day
                // therefore count once.
                string day = Convert.ToString(record.Fields[0].Value).Split('-','T')[2];
                if (!days.Contains(day))
                    days.Add(day);
            }

            //Update Record in Payslip
            string finalMessage = "";
            // Each matching payslip gets the same count, and the retrieved record itself is sent
            // back as the update input with only DaysWorked replaced.
            foreach (var record in payRecords)
            {
                record.Fields[1].Value = days.Count;
                request = new ActionRequest()
                {
                    ActionName = "UpdateRecord",
                    Input = record,
                    SessionId = _sessionId
                };
                response = _service.Perform(request);
                // A failed update does not stop the loop; its message is appended with a newline
                // so every failure is reported together.
                if(!string.IsNullOrEmpty(response.ErrorMessage))
                    finalMessage = finalMessage + response.ErrorMessage + "\n";
            }

            if (!string.IsNullOrEmpty(finalMessage))
            {
                Console.Error.Write(finalMessage);
            }
        }
    }
}
