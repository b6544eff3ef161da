/*
 * Builds a profit and loss report for a date range read as JSON from the first argument and prints
 * it as JSON to standard output. Main sets the shared service, the session id and the values of
 * the two static date conditions. It then asks GetGroupInfos for incomes and expenses; that method
 * gets the top-level groups from GetTopAccountGroups and each group's credit minus debit from
 * GetGroupTotal. GetStockBalance then gives the closing and opening stock. Any query failure
 * writes a message to standard error and returns null, and Main then stops without printing a
 * report.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using RalvoRia;
using RalvoRia.ActionServiceReference;


namespace Finance.ProfitAndLoss
{
    class Program
    {
        /// <summary>
        /// Set once in Main before any query; every helper sends its requests through this shared
        /// instance.
        /// </summary>
        private static IActionService _service;

        /// <summary>
        /// Copied into each ActionRequest so the service runs every query under the caller's
        /// session.
        /// </summary>
        private static string _sessionId;

        /// <summary>
        /// Shared lower date bound for every GetGroupTotal filter. Main fills its Values, and each
        /// group query reuses this same instance, so Values must be set before the first call.
        /// </summary>
        private static readonly Condition _conStartDate = new Condition
                                                          {
                                                              FieldName = "EntryDate",
                                                              Operator = ConditionOperator.GreaterThanEqual
                                                          };

        /// <summary>
        /// Inclusive upper date bound, paired with _conStartDate in each GetGroupTotal filter.
        /// </summary>
        private static readonly Condition _conEndDate = new Condition
                                                        {
                                                            FieldName = "EntryDate",
                                                            Operator = ConditionOperator.LessThanEqual
                                                        };

        static void Main(string[] args)
        {
            DateRangeInfo dateRangeInfo;

            // args[0] must hold DateRangeInfo as JSON, or the index throws before any query. The
            // dates stay strings and are sent to the service unchanged.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
                dateRangeInfo = (DateRangeInfo) new DataContractJsonSerializer(typeof (DateRangeInfo)).ReadObject(ms);

            // This must come before any helper call, since all of them use _service and
            // _sessionId.
            _service = ActionServiceFactory.GetService(dateRangeInfo.ServiceUrl);
            _sessionId = dateRangeInfo.SessionId;
            // Filling the shared conditions here is what gives every GetGroupTotal call its date
            // range.
            _conStartDate.Values = new object[] {dateRangeInfo.StartDate};
            _conEndDate.Values = new object[] { dateRangeInfo.EndDate };

            decimal incomeTotalAmount;
            // Sign 1 keeps group totals as credit minus debit, so credit balances show as positive
            // income.
            var incomes = GetGroupInfos("3", 1, out incomeTotalAmount);
            // Null means a query failed and its error is already on standard error, so no report
            // is printed.
            if (incomes == null)
                return;

            decimal expenseTotalAmount;
            // Sign -1 turns credit minus debit into debit minus credit, so debit-heavy expense
            // groups come out positive. For example, a group with debit 500 and credit 100 gives
            // -400, which is reported as 400.
            var expenses = GetGroupInfos("4", -1, out expenseTotalAmount);
            if (expenses == null)
                return;
            
            // Closing stock counts transfers up to EndDate and opening stock those before StartDate, so
            // TotalStock is the change in stock over the range.
            decimal? closingBalance = GetStockBalance(dateRangeInfo.EndDate, ConditionOperator.LessThanEqual);
            // A null balance means GetStockBalance has already written its error.
            if (closingBalance == null)
                return;

            // LessThan keeps transfers dated on StartDate out of the opening figure, while the
            // closing figure counts them, so they fall inside the change.
            decimal? openingBalance = GetStockBalance(dateRangeInfo.StartDate, ConditionOperator.LessThan);
            if (openingBalance == null)
                return;

            // Example: income 10000, expense 7000, closing 3000 and opening 2500 give TotalStock
            // 500 and TotalAmount 10000 + 3000 - 2500 - 7000 = 3500.
            var profitAndLoss = new ProfitAndLossInfo
                                {
                                    Incomes = incomes,
                                    StockBalance = new StockInfo { ClosingBalance = closingBalance.Value, OpeningBalance = openingBalance.Value },
                                    Expenses = expenses,
                                    TotalIncome = incomeTotalAmount,
                                    TotalExpense = expenseTotalAmount,
                                    TotalStock = closingBalance.Value - openingBalance.Value,
                                    TotalAmount = incomeTotalAmount + closingBalance.Value - openingBalance.Value - expenseTotalAmount
                                };

            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ProfitAndLossInfo)).WriteObject(ms, profitAndLoss);

                // The JSON is the only text written to standard output, with no trailing newline;
                // all error messages go to standard error.
                Console.Write(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        /// <summary>
        /// Returns one GroupInfo per top-level group of accountType, in the order the service lists
        /// them, with each Amount and the out total multiplied by sign. If the group list fails it
        /// returns null and totalAmount stays 0. If a later group total fails it returns null and
        /// discards the groups already built, and totalAmount then holds an unsigned partial sum.
        /// No groups give an empty array and a total of 0.
        /// </summary>
        private static GroupInfo[] GetGroupInfos(string accountType, int sign, out decimal totalAmount)
        {
            totalAmount = 0;
            var accountGroups = GetTopAccountGroups(accountType);
            if (accountGroups == null)
                return null;

            var returnValue = new GroupInfo[accountGroups.Length];
            // Each group costs one RetrieveStats request to the service.
            for (int x = 0; x < accountGroups.Length; x++)
            {
                string[] accountGroup = accountGroups[x];

                // accountGroup[0] is the id and accountGroup[1] the name, matching the column
                // order requested in GetTopAccountGroups.
                decimal? groupTotal = GetGroupTotal(accountGroup[0]);

                if (groupTotal == null)
                    return null;

                returnValue[x] = new GroupInfo
                                 {
                                     GroupId = accountGroup[0],
                                     GroupName = accountGroup[1],
                                     Amount = sign*groupTotal.Value
                                 };
                // The total is summed unsigned and signed once after the loop, which equals the
                // sum of the signed Amounts.
                totalAmount += groupTotal.Value;
            }
            totalAmount = sign*totalAmount;
            return returnValue;
        }

        /// <summary>
        /// Retrieves the groups whose AccountType equals the given value and whose IsPrimaryGroup
        /// equals "1", and returns them as [id, name] rows. It returns null after writing the
        /// service's error message to standard error.
        /// </summary>
        private static string[][] GetTopAccountGroups(string accountType)
        {
            var conAccountType = new Condition
                                 {
                                     FieldName = "AccountType",
                                     Operator = ConditionOperator.Equal,
                                     Values = new object[] {accountType}
                                 };

            var conIsPrimaryGroup = new Condition
                                    {
                                        FieldName = "IsPrimaryGroup",
                                        Operator = ConditionOperator.Equal,
                                        Values = new object[] {"1"}
                                    };

            // The Columns order fixes the field order in each returned record, which the loop
            // below reads by index.
            var fields = new[]
                         {
                             new Field
                             {
                                 Key = "Columns",
                                 Value = "Finance_AccountGroupId, GroupName"
                             },
                             new Field
                             {
                                 Key = "Filter",
                                 Value = new Filter
                                         {
                                             Conditions = new[] {conAccountType, conIsPrimaryGroup}
                                         }
                             }
                         };

            var returnValue = new Record
                              {
                                  EntityName = "Finance_AccountGroup",
                                  Fields = fields
                              };

            var request = new ActionRequest
                          {
                              ActionName = "RetrieveMultipleRecords",
                              Input = returnValue,
                              SessionId = _sessionId,
                          };

            ActionResponse response = _service.Perform(request);
            // Failures arrive in ErrorMessage rather than as exceptions, so a non-empty message is
            // the only error signal checked here.
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            // The direct cast works because ActionServicePerformer turns an object[] output into
            // Record[]; an empty record list gives an empty table.
            var records = (Record[]) response.Output;
            var stringTable = new string[records.Length][];
            for (int x = 0; x < records.Length; x++)
                stringTable[x] = new[] {records[x].Fields[0].Value as string, records[x].Fields[1].Value as string};

            return stringTable;
        }

        /// <summary>
        /// Sums DebitAmount and CreditAmount of the transaction entries in the shared date range
        /// whose ledger account belongs to the group, or to a group matched by the ChildOf
        /// condition, and returns credit minus debit. It returns null after writing to standard
        /// error if the service reports an error or sends no usable data row.
        /// </summary>
        private static decimal? GetGroupTotal(string accountGroupId)
        {
            // Links each transaction entry to its ledger account (alias FLA), then that account to
            // its group (alias FAG), so the conditions can test the group id.
            var joinTransactionEntry = new Join
                                       {
                                           Operator = JoinOperator.Inner,
                                           ToEntity = "Finance_LedgerAccount",
                                           ToAlias = "FLA",
                                           ToField = "FLA.Finance_LedgerAccountId",
                                           FromField = "LedgerAccountId"
                                       };

            var joinLedgerAccount = new Join
                                    {
                                        Operator = JoinOperator.Inner,
                                        ToEntity = "Finance_AccountGroup",
                                        ToAlias = "FAG",
                                        ToField = "FAG.Finance_AccountGroupId",
                                        FromField = "FLA.AccountGroupId"
                                    };

            var conAccountGroup = new Condition
                                            {
                                                FieldName = "FAG.Finance_AccountGroupId",
                                                Operator = ConditionOperator.Equal,
                                                Values = new object[] { accountGroupId }
                                            };

            var conChildAccountGroup = new Condition
                                       {
                                           FieldName = "FAG.Finance_AccountGroupId",
                                           Operator = ConditionOperator.ChildOf,
                                           Values =
                                               new object[] { "Finance_AccountGroup", "ParentGroupId", accountGroupId }
                                       };

            // OR-ing the equality and ChildOf conditions counts entries posted to the group itself
            // and those the ChildOf test matches through Finance_AccountGroup.ParentGroupId.
            var subFilter = new Filter
                            {
                                Operator = FilterOperator.Or,
                                Conditions = new[] { conAccountGroup, conChildAccountGroup }
                            };

            // The group test is AND-ed with the shared date conditions, bounding both ends
            // inclusively.
            var filter = new Filter
                         {
                             Operator = FilterOperator.And,
                             SubFilters = new[] {subFilter},
                             Conditions = new[] {_conStartDate, _conEndDate}
                         };

            var fields = new[]
                         {
                             new Field
                             {
                                 // Row 0 of the result holds the two sums in this column order:
                                 // debit first, then credit.
                                 Key = "Columns",
                                 Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount"
                             },
                             new Field
                             {
                                 Key = "Joins",
                                 Value = new[] {joinTransactionEntry, joinLedgerAccount}
                             },
                             new Field
                             {
                                 Key = "Filter",
                                 Value = filter
                             }
                         };

            var returnValue = new Record
                              {
                                  EntityName = "Finance_TransactionEntry",
                                  Fields = fields
                              };

            var request = new ActionRequest
                          {
                              ActionName = "RetrieveStats",
                              Input = returnValue,
                              SessionId = _sessionId,
                          };

            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            var dataSheet = response.Output as DataSheet;

            string[][] stringTable = null;

            if (dataSheet != null)
                stringTable = dataSheet.Data;

            // A missing DataSheet, no rows, or an empty first row all count as failure.
            if (stringTable == null || stringTable.Length == 0 || stringTable[0].Length == 0)
            {
                Console.Error.Write("Entry Sum Amounts Not Available!");
                return null;
            }

            string creditStr = stringTable[0][1];
            string debitStr = stringTable[0][0];
            // An empty sum, as when no entries match, counts as 0, and decimal.Parse uses the
            // current culture. Example: debit 250 and credit 900 return 650.
            decimal debit = string.IsNullOrEmpty(debitStr) ? 0 : decimal.Parse(debitStr);
            decimal credit = string.IsNullOrEmpty(creditStr) ? 0 : decimal.Parse(creditStr);

            return credit - debit;

        }

        /// <summary>
        /// Runs the same query twice, first with TransferType 1 as received and then with -1 as
        /// issued, and returns received minus issued for transfers whose TransferDate matches date
        /// under dateOperator.
        /// </summary>
        private static decimal? GetStockBalance(string date, ConditionOperator dateOperator)
        {
            // This condition is created per call, so changing its Values below affects only this
            // call's request.
            var conTransferType = new Condition
                                  {
                                      FieldName = "TransferType",
                                      Operator = ConditionOperator.Equal,
                                      Values = new object[] {1}
                                  };

            var conTransferDate = new Condition
                                  {
                                      FieldName = "TransferDate",
                                      Operator = dateOperator,
                                      Values = new object[] {date}
                                  };

            var fields = new[]
                         {
                             new Field
                             {
                                 // There is a single column, so row 0 holds the summed
                                 // PurchaseAmount.
                                 Key = "Columns",
                                 Value = "Get_Sum_PurchaseAmount"
                             },
                             new Field
                             {
                                 Key = "Filter",
                                 Value = new Filter
                                         {
                                             Conditions = new[] {conTransferType, conTransferDate}
                                         }
                             }
                         };

            var returnValue = new Record
                              {
                                  EntityName = "Finance_TransferItem",
                                  Fields = fields
                              };

            var request = new ActionRequest
                          {
                              ActionName = "RetrieveStats",
                              Input = returnValue,
                              SessionId = _sessionId,
                          };

            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            // Only a DataSheet output carries the sum; any other output type is treated as missing
            // data.
            var dataSheet = response.Output as DataSheet;

            string[][] stringTable = null;

            if (dataSheet != null)
                stringTable = dataSheet.Data;

            if (stringTable == null || stringTable.Length == 0 || stringTable[0].Length == 0)
            {
                Console.Error.Write("Items Sum Received Quantity Not Available!");
                return null;
            }

            string value = stringTable[0][0];
            // No matching transfers give an empty value, which is read as 0.
            var received = string.IsNullOrEmpty(value) ? 0 : decimal.Parse(value);

            // The request still references this condition, so resending the same request object
            // repeats the query for TransferType -1 with everything else unchanged.
            conTransferType.Values[0] = -1;
            response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            dataSheet = response.Output as DataSheet;
            if (dataSheet != null)
                stringTable = dataSheet.Data;

            // dataSheet is tested again because stringTable still holds the first query's data
            // when the second output is not a DataSheet.
            if (dataSheet == null || stringTable == null || stringTable.Length == 0 || stringTable[0].Length == 0)
            {
                Console.Error.Write("Items Sum Issued Quantity Not Available!");
                return null;
            }

            value = stringTable[0][0];
            var issued = string.IsNullOrEmpty(value) ? 0 : decimal.Parse(value);

            // Example: 1200 received and 800 issued give 400.
            return received - issued;
        }
    }
}
