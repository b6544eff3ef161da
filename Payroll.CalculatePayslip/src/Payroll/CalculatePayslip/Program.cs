/*
 * Totals a payslip's components and writes the totals back to the payslip through the action
 * service. Main parses its first argument as JSON into a PayslipComponentInfo and stops with a
 * message on standard error if no payslip id is given. It then sends a RetrieveMultipleRecords
 * request for the payslip's components. Each amount goes to the allowance total when its type
 * reads "1" and to the deductions total otherwise. An UpdateRecord request then stores both totals
 * and their difference, and any reported service error is written to standard error before Main
 * returns.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using Zenmero.Solutions.ActionServiceReference;

namespace Payroll.CalculatePayslip
{
    internal class Program
    {
        /// <summary>
        /// Set once in Main from the parsed argument and reused by both requests.
        /// </summary>
        private static IActionService _service;
        private static string _sessionId;
        private static string _payslipId;

        // Args: "{\"ServiceUrl\":\"http://localhost:8004/RESTService.svc\",\"SessionId\":\"123-456\",\"PayslipId\":\"789-012\"}"
        static void Main(string[] args)
        {
            PayslipComponentInfo componentInfo;

            // Deserialize the JSON string into a PayslipComponentInfo object
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                // args[0] must exist and hold a JSON object; with no argument or malformed JSON,
                // Main throws instead of writing a message.
                var serializer = new DataContractJsonSerializer(typeof(PayslipComponentInfo));
                componentInfo = (PayslipComponentInfo) serializer.ReadObject(ms);
            }

            if (string.IsNullOrEmpty(componentInfo.PayslipId))
            {
                Console.Error.Write("Please select a Payslip!");
                return;
            }

            _service = ActionServiceFactory.GetService(componentInfo.ServiceUrl);
            _sessionId = componentInfo.SessionId;
            _payslipId = componentInfo.PayslipId;

            // Retrieve all PayslipComponents
            var condition = new Condition { FieldName = "PayslipId", Operator = ConditionOperator.Equal, Values = new object[] { _payslipId } };
            var filter = new Filter { Conditions = new[] { condition } };
            // The loop below reads Fields[0] as the type and Fields[1] as the amount, so it relies
            // on each record's fields arriving in this column order.
            var fields = new[]
                             {
                                 new Field {Key = "Columns", Value = "ComponentType, ComponentAmount"},
                                 new Field {Key = "Filter", Value = filter}
                             };
            var data = new Record { EntityName = "Payroll_PayslipComponent", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveMultipleRecords", Input = data, SessionId = _sessionId };
            var response = _service.Perform(request);

            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return;
            }

            // Loop through the PayslipComponents and get the total of Allowances and Deductions
            var components = response.Output as Record[];
            decimal totalAllowance = 0.0m;
            decimal totalDeductions = 0.0m;

            // components is null when Output is not a Record array, and then this loop throws.
            for (int i = 0; i < components.Length; i++)
            {
                var component = components[i];
                var componentType = Convert.ToString(component.Fields[0].Value);
                var amount = Convert.ToDecimal(component.Fields[1].Value);

                // Types are compared as strings, so only "1" counts as an allowance; for types
                // "1", "2", "1" with amounts 100, 30, 50 the allowance is 150, deductions 30 and
                // payout 120.
                switch (componentType)
                {
                    // If ComponentType is 'Allowance (1)'
                    case "1":
                        totalAllowance += amount;
                        break;

                    // Any other ComponentType is a Deduction
                    default:
                        totalDeductions += amount;
                        break;
                }
            }

            // Update the Payslip with the calculated totals
            fields = new[]
                         {
                             new Field {Key = "TotalAllowance", Value = totalAllowance},
                             new Field {Key = "TotalDeductions", Value = totalDeductions},
                             new Field {Key = "TotalPayout", Value = totalAllowance - totalDeductions},
                             new Field {Key = "Payroll_PayslipId", Value = _payslipId}
                         };
            data = new Record { EntityName = "Payroll_Payslip", Fields = fields };
            request = new ActionRequest { ActionName = "UpdateRecord", Input = data, SessionId = _sessionId };
            response = _service.Perform(request);

            // An error beginning with Fields['Payroll_PayslipId'] is not reported, so such a
            // response is treated like success.
            if (!(string.IsNullOrEmpty(response.ErrorMessage) || response.ErrorMessage.StartsWith("Fields['Payroll_PayslipId']")))
            {
                Console.Error.Write(response.ErrorMessage);
                return;
            }
        }
    }
}
