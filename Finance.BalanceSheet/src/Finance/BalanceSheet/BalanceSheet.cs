/*
 * Builds a balance sheet as of a given end date by querying a remote action service, then prints
 * the result as JSON to standard output. Main reads the connection details and the date from a
 * JSON first argument and stores the service and session in static fields. It also sets the shared
 * end-date condition that every ledger query reuses. It first derives a stock balance and an
 * income-minus-expense figure, then totals each top-level asset, liability and equity group,
 * folding stock into the stock groups and profit into the profit-and-loss equity group. Any helper
 * that fails writes a message to standard error and returns null, and Main then stops without
 * printing anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using RalvoRia.ActionServiceReference;

namespace Finance.BalanceSheet
{
    /// <summary>
    /// Input contract read from the first command-line argument; EndDate is sent to the service
    /// unchanged as the upper bound for entry and transfer dates.
    /// </summary>
    [DataContract]
    public class DateRangeInfo
    {
        [DataMember]
        public string EndDate;
        [DataMember]
        public string SessionId;
        [DataMember]
        public string ServiceUrl;
    }

    /// <summary>
    /// One top-level account group with its signed amount, as written to the output.
    /// </summary>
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
    
    /// <summary>
    /// Output contract; TotalLiabilityEquity is set to TotalLiability plus TotalEquity.
    /// </summary>
    [DataContract]
    public class ProfitAndLossInfo
    {
        [DataMember]
        public GroupInfo[] Assets;
        [DataMember]
        public GroupInfo[] Liabilities;
        [DataMember]
        public GroupInfo[] Equities;
        [DataMember]
        public decimal TotalAsset;
        [DataMember]
        public decimal TotalLiability;
        [DataMember]
        public decimal TotalEquity;
        [DataMember]
        public decimal TotalLiabilityEquity;
    }

    class Program
    {
        /// <summary>
        /// Shared "entry date on or before" condition whose Values stay unset until Main fills them
        /// with the end date, so GetGroupTotal must not run before that.
        /// </summary>
        private static readonly Condition _conEndDate = new Condition { FieldName = "EntryDate", Operator = ConditionOperator.LessThanEqual };
        /// <summary>
        /// Lower-case asset group ids whose totals are reduced by the opening stock; each group id
        /// is lowercased before it is matched against these.
        /// </summary>
        private static readonly string[] _stockItemsGroupIds = new[] { "a9af89fe-baa2-4017-8496-8ad8e63f40d7", "084af66b-7452-41e9-8bac-86cef2610f14" };
        /// <summary>
        /// Lower-case equity group id that receives the profit-and-loss figure.
        /// </summary>
        private static readonly string[] _profitAndLossGroupIds = new[] { "4ea8f961-64aa-471a-b8c0-bdef3fd643fc" };
        /// <summary>
        /// Assigned once in Main and used by every request; all helpers assume both are already
        /// set.
        /// </summary>
        private static IActionService _service;
        private static string _sessionId;

        private static void Main(string[] args)
        {
            DateRangeInfo dateRange;
            // args[0] must hold a JSON object with EndDate, SessionId and ServiceUrl; if the
            // argument is missing, this throws before any query runs.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                var jsonSerializer = new DataContractJsonSerializer(typeof (DateRangeInfo));
                dateRange = (DateRangeInfo) jsonSerializer.ReadObject(stream);
            }
            _service = ActionServiceFactory.GetService(dateRange.ServiceUrl);
            _sessionId = dateRange.SessionId;
            // This must happen before any GetGroupTotal call, because those filters reference this
            // same condition instance.
            _conEndDate.Values = new object[] { dateRange.EndDate };

            var stockBalance = GetStockBalance(dateRange.EndDate);
            if (stockBalance == null) return;
            var incomeMinusExpense = GetIncomeMinusExpense();
            if (incomeMinusExpense == null) return;
            var openingStock = stockBalance.Value;
            // Example: a stock balance of 200 and income minus expense of 500 give a
            // profit-and-loss of 700, which is added later to the profit-and-loss equity group.
            var profitAndLoss = incomeMinusExpense.Value + stockBalance.Value;

            // Groups with account type "1" are treated as assets here, and "2" and "5" below are
            // treated as liabilities and equities.
            var assetAccountGroups = GetTopAccountGroups("1");
            if (assetAccountGroups == null) return;
            var assets = new GroupInfo[assetAccountGroups.Length];
            decimal totalAsset = 0;
            for (var i = 0; i < assetAccountGroups.Length; i++)
            {
                var assetAccountGroup = assetAccountGroups[i];
                var groupId = assetAccountGroup[0];
                var groupTotal = GetGroupTotal(groupId);
                if (groupTotal == null) return;
                var amount = groupTotal.Value;
                // GetGroupTotal returns credit minus debit, so a debit-heavy group comes back
                // negative; subtracting the stock makes it more negative, and the sign is flipped
                // when stored. Example: a total of -400 with opening stock 50 becomes -450 and is
                // reported as 450.
                if (openingStock != 0 && Array.IndexOf(_stockItemsGroupIds, groupId.ToLowerInvariant()) > -1)
                {
                    amount -= openingStock;
                }
                assets[i] = new GroupInfo {GroupId = groupId, GroupName = assetAccountGroup[1], Amount = -amount};
                totalAsset -= amount;
            }

            var liabilityAccountGroups = GetTopAccountGroups("2");
            if (liabilityAccountGroups == null) return;
            var liabilities = new GroupInfo[liabilityAccountGroups.Length];
            decimal totalLiability = 0;
            for (var i = 0; i < liabilityAccountGroups.Length; i++)
            {
                var liabilityAccountGroup = liabilityAccountGroups[i];
                var groupTotal = GetGroupTotal(liabilityAccountGroup[0]);
                if (groupTotal == null) return;
                // Liabilities keep the credit-minus-debit sign unchanged.
                liabilities[i] = new GroupInfo { GroupId = liabilityAccountGroup[0], GroupName = liabilityAccountGroup[1], Amount = groupTotal.Value };
                totalLiability += groupTotal.Value;
            }

            var equityAccountGroups = GetTopAccountGroups("5");
            if (equityAccountGroups == null) return;
            var equities = new GroupInfo[equityAccountGroups.Length];
            decimal totalEquity = 0;
            for (var i = 0; i < equityAccountGroups.Length; i++)
            {
                var liabilityAccountGroup = equityAccountGroups[i];
                var groupId = liabilityAccountGroup[0];
                var groupTotal = GetGroupTotal(groupId);
                if (groupTotal == null) return;
                var amount = groupTotal.Value;
                // Only the listed group gets the profit added, and a zero profit skips the lookup.
                if (profitAndLoss != 0 && Array.IndexOf(_profitAndLossGroupIds, groupId.ToLowerInvariant()) > -1)
                {
                    amount += profitAndLoss;
                }
                equities[i] = new GroupInfo { GroupId = groupId, GroupName = liabilityAccountGroup[1], Amount = amount };
                totalEquity += amount;
            }

            var profitAndLossInfo = new ProfitAndLossInfo
                {
                    Assets = assets,
                    Liabilities = liabilities,
                    Equities = equities,
                    TotalAsset = totalAsset,
                    TotalLiability =  totalLiability,
                    TotalEquity = totalEquity,
                    TotalLiabilityEquity = totalLiability + totalEquity,
                };
            // DataContractJsonSerializer writes the DataMember fields above as the JSON member
            // names.
            using (var stream = new MemoryStream())
            {
                var jsonSerializer = new DataContractJsonSerializer(typeof(ProfitAndLossInfo));
                jsonSerializer.WriteObject(stream, profitAndLossInfo);
                Console.Write(Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        /// <summary>
        /// Returns one {id, name} pair for each primary group of the given account type, taken from
        /// the first two fields of each record in the order of the Columns value. On a service
        /// error it writes the error to standard error and returns null.
        /// </summary>
        private static string[][] GetTopAccountGroups(string accountType)
        {
            var conAccountType = new Condition
            {
                FieldName = "AccountType",
                Operator = ConditionOperator.Equal,
                Values = new object[] { accountType },
            };
            var conPrimaryGroup = new Condition
            {
                FieldName = "IsPrimaryGroup",
                Operator = ConditionOperator.Equal,
                Values = new object[] { "1" },
            };
            var fields = new[]
                    {
                        new Field{ Key = "Columns", Value = "Finance_AccountGroupId, GroupName" },
                        new Field {Key = "Filter", Value = new Filter{Conditions = new[]{conAccountType, conPrimaryGroup}}},
                    };
            var input = new Record { EntityName = "Finance_AccountGroup", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveMultipleRecords", Input = input, SessionId = _sessionId };
            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }
            // ActionServicePerformer converts an object[] output to Record[], and this cast relies
            // on that.
            var records = (Record[])response.Output;
            var strings = new string[records.Length][];
            for (int i = 0; i < records.Length; i++)
            {
                strings[i] = new[] { records[i].Fields[0].Value as string, records[i].Fields[1].Value as string };
            }
            return strings;
        }

        /// <summary>
        /// Sums debit and credit over all transaction entries dated on or before the end date whose
        /// ledger account belongs to the given group, or to a group below it through the ChildOf
        /// condition on ParentGroupId. Returns credit minus debit, or null on a service error or an
        /// empty result.
        /// </summary>
        private static decimal? GetGroupTotal(string accountGroupId)
        {
            var join1 = new Join { Operator = JoinOperator.Inner, ToEntity = "Finance_LedgerAccount", ToAlias = "FLA", ToField = "FLA.Finance_LedgerAccountId", FromField = "LedgerAccountId" };
            var join2 = new Join { Operator = JoinOperator.Inner, ToEntity = "Finance_AccountGroup", ToAlias = "FAG", ToField = "FAG.Finance_AccountGroupId", FromField = "FLA.AccountGroupId" };
            var conGroup = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId",
                Operator = ConditionOperator.Equal,
                Values = new object[] {accountGroupId},
            };
            var conChildOf = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId", 
                Operator = ConditionOperator.ChildOf, 
                Values = new object[] {"Finance_AccountGroup", "ParentGroupId", accountGroupId},
            };
            var filter1 = new Filter { Operator = FilterOperator.Or, Conditions = new[] { conGroup, conChildOf } };
            // The end-date condition is ANDed with the subfilter that matches the group or its
            // child groups.
            var filter2 = new Filter{ Operator = FilterOperator.And, Conditions = new[] {_conEndDate}, SubFilters = new[] {filter1} };
            var fields = new[]
                             {
                                 new Field {Key = "Columns", Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount"},
                                 new Field {Key = "Joins", Value = new[] {join1, join2}},
                                 new Field {Key = "Filter", Value = filter2},
                             };
            var input = new Record { EntityName = "Finance_TransactionEntry", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveStats", Input = input, SessionId = _sessionId };
            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }
            var sheet = response.Output as DataSheet;
            var data = sheet != null ? sheet.Data : null;
            if (data != null && data.Length != 0 && data[0].Length != 0)
            {
                string value0 = data[0][0], value1 = data[0][1];
                // An empty sum string counts as zero; Decimal.Parse uses the current culture and
                // throws on any other non-numeric text.
                var debitSum = String.IsNullOrEmpty(value0) ? 0 : Decimal.Parse(value0);
                var creditSum = String.IsNullOrEmpty(value1) ? 0 : Decimal.Parse(value1);
                return creditSum - debitSum;
            }
            Console.Error.Write("Entry Sum Amounts Not Available!");
            return null;
        }

        /// <summary>
        /// Returns the summed purchase amount of type 1 transfers minus that of type -1 transfers,
        /// both dated on or before the given date, by sending the same request twice. Example: 800
        /// received and 300 issued give 500.
        /// </summary>
        private static decimal? GetStockBalance(string date)
        {
            var conPurchase = new Condition {FieldName = "TransferType", Operator = ConditionOperator.Equal, Values = new object[] {1}};
            var conTransferDate = new Condition { FieldName = "TransferDate", Operator = ConditionOperator.LessThanEqual, Values = new object[] { date } };
            var fields = new[]
                             {
                                 new Field {Key = "Columns", Value = "Get_Sum_PurchaseAmount"},
                                 new Field
                                     {
                                         Key = "Filter",
                                         Value = new Filter {Conditions = new[] {conPurchase, conTransferDate}}
                                     },
                             };
            var input = new Record { EntityName = "Finance_TransferItem", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveStats", Input = input, SessionId = _sessionId };
            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }
            var sheet = response.Output as DataSheet;
            var data = sheet != null ? sheet.Data : null;
            if (data != null && data.Length != 0 && data[0].Length != 0)
            {
                var value = data[0][0];
                var sumReceived = String.IsNullOrEmpty(value) ? 0 : Decimal.Parse(value);
                // Changing the value inside the existing condition alters the request already
                // built, so the second Perform call reuses it with only the transfer type
                // switched.
                conPurchase.Values[0] = -1;
                response = _service.Perform(request);
                if (!String.IsNullOrEmpty(response.ErrorMessage))
                {
                    Console.Error.Write(response.ErrorMessage);
                    return null;
                }
                sheet = response.Output as DataSheet;
                data = sheet != null ? sheet.Data : null;
                if (data != null && data.Length != 0 && data[0].Length != 0)
                {
                    value = data[0][0];
                    var sumIssued = String.IsNullOrEmpty(value) ? 0 : Decimal.Parse(value);
                    return sumReceived - sumIssued;
                }
                Console.Error.Write("Items Sum Issued Quantity Not Available!");
                return null;
            }
            Console.Error.Write("Items Sum Received Quantity Not Available!");
            return null;
        }

        /// <summary>
        /// Sums credit minus debit over type "3" groups and debit minus credit over type "4"
        /// groups, then returns the difference, passing up null from any failed lookup. Example:
        /// income groups at 1000 and one expense group at -300 give a totalExpense of 300 and a
        /// result of 700.
        /// </summary>
        private static decimal? GetIncomeMinusExpense()
        {
            var incomeAccountGroups = GetTopAccountGroups("3");
            if (incomeAccountGroups == null) return null;
            decimal totalIncome = 0;
            for (var i = 0; i < incomeAccountGroups.Length; i++)
            {
                var incomeAccountGroup = incomeAccountGroups[i];
                var groupTotal = GetGroupTotal(incomeAccountGroup[0]);
                if (groupTotal == null) return null;
                totalIncome += groupTotal.Value;
            }

            var expenseAccountGroups = GetTopAccountGroups("4");
            if (expenseAccountGroups == null) return null;
            decimal totalExpense = 0;
            for (var i = 0; i < expenseAccountGroups.Length; i++)
            {
                var expenseAccountGroup = expenseAccountGroups[i];
                var groupTotal = GetGroupTotal(expenseAccountGroup[0]);
                if (groupTotal == null) return null;
                // Subtracting flips the credit-minus-debit sign, so totalExpense grows with net
                // debits.
                totalExpense -= groupTotal.Value;
            }
            return totalIncome - totalExpense;
        }
    }
}
