/*
 * Reads a JSON request from the first command-line argument, asks an action service for the
 * balances of one account group's direct sub-groups and ledger accounts up to an end date, and
 * writes the breakdown as JSON to standard output. Main deserializes DateRangeGroupInfo and stores
 * the service, session and end date in static fields. For some hard-coded group ids it first
 * computes an adjustment through AdjustStockItems or AdjustProfitAndLoss. It then totals each
 * sub-group with GetGroupTotal and lists ledger accounts with GetAccountsWithTotal, and both read
 * the shared adjustment fields and the shared end-date condition. Each query helper writes a
 * service error to standard error and returns null, and Main then stops without writing output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.Text;
using RalvoRia.ActionServiceReference;
using System.Runtime.Serialization.Json;

namespace Finance.BalanceSheetGroupDetail
{
    /// <summary>
    /// Request read from args[0]. All members are strings passed on to queries without parsing, and
    /// GroupType only changes the result when it equals Asset or Equity, ignoring case.
    /// </summary>
    [DataContract]
    public class DateRangeGroupInfo
    {
        [DataMember]
        public string EndDate;
        [DataMember]
        public string GroupId;
        [DataMember]
        public string GroupType;
        [DataMember]
        public string SessionId;
        [DataMember]
        public string ServiceUrl;
    }

    /// <summary>
    /// One output row, used for both sub-groups and ledger accounts. Amount has already been
    /// multiplied by the sign chosen in Main.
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
    /// Response written to standard output. TotalAmount is the signed sum of every sub-group total
    /// plus every listed account balance. Zero-total sub-groups are left out of SubGroups but still
    /// count toward that sum, adding nothing.
    /// </summary>
    [DataContract]
    public class ProfitAndLossDetailInfo
    {
        [DataMember]
        public GroupInfo[] SubGroups;
        [DataMember]
        public GroupInfo[] LedgerAccounts;
        [DataMember]
        public string GroupId;
        [DataMember]
        public decimal TotalAmount;
    }

    class Program
    {
        /// <summary>
        /// Shared end-date condition used by GetGroupTotal and GetAccountsWithTotal. Its Values
        /// stay unset until Main fills them, so those queries must run after that assignment.
        /// </summary>
        private static readonly Condition _conEndDate = new Condition { FieldName = "EntryDate", Operator = ConditionOperator.LessThanEqual };

        /// <summary>
        /// Ledger account whose balance receives the stock adjustment. Ids are compared after
        /// ToLowerInvariant, so this value and the group ids below must stay lowercase.
        /// </summary>
        private const string _stockItemAccountId = "3846713c-6755-4245-80f1-d172f8278030";
        private static readonly string[] _stockItemsGroupIds = new[] { "a9af89fe-baa2-4017-8496-8ad8e63f40d7", "084af66b-7452-41e9-8bac-86cef2610f14" };

        /// <summary>
        /// Ledger account and group used for the profit-and-loss adjustment, under the same
        /// lowercase comparison rule as the stock ids.
        /// </summary>
        private const string _profitAndLossAccountId = "f57fb425-92fe-46b6-8cb4-6cce6aad4ecd";
        private static readonly string[] _profitAndLossGroupIds = new[] { "4ea8f961-64aa-471a-b8c0-bdef3fd643fc" };

        private static IActionService _service;
        private static string _sessionId;

        /// <summary>
        /// Adjustment state set together by AdjustStockItems or AdjustProfitAndLoss. A null amount
        /// means no adjustment applies, and whenever the amount is set the account id and group ids
        /// are set with it.
        /// </summary>
        private static decimal? _adjustAmount;
        private static string _adjustAccountId;
        private static string[] _adjustGroupIds;

        static void Main(string[] args)
        {
            DateRangeGroupInfo input = null;
            // args[0] must hold the whole JSON object. A missing argument or malformed JSON throws
            // before any service call is made.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                var serializer = new DataContractJsonSerializer(typeof(DateRangeGroupInfo));
                input = (DateRangeGroupInfo)serializer.ReadObject(stream);
            }

            _service = ActionServiceFactory.GetService(input.ServiceUrl);
            _sessionId = input.SessionId;
            // Fills the shared date condition before any query that relies on it runs.
            _conEndDate.Values = new object[] { input.EndDate };

            // Balances below are computed as credit minus debit, so Asset groups get -1. For
            // example, debit 100 and credit 0 gives -100, which is reported as 100. Every other
            // group type, including Equity, keeps +1.
            var sign = (decimal)("Asset".Equals(input.GroupType, StringComparison.OrdinalIgnoreCase) ? -1 : 1);

            if (sign < 0)
            {
                // Only asset requests for one of the stock group ids get the stock adjustment. A
                // null amount after the call means the stock query failed, so Main exits. A zero
                // amount is cleared so that no adjustment row or addition happens later.
                if (Array.IndexOf(_stockItemsGroupIds, input.GroupId.ToLowerInvariant()) > -1)
                {
                    AdjustStockItems(input.EndDate);
                    if (!_adjustAmount.HasValue) return;
                    if (_adjustAmount.Value == 0) _adjustAmount = null;
                }
            }
            else if ("Equity".Equals(input.GroupType, StringComparison.OrdinalIgnoreCase) && Array.IndexOf(_profitAndLossGroupIds, input.GroupId.ToLowerInvariant()) > -1)
            {
                // Equity requests for the profit-and-loss group get that adjustment, and its
                // result is handled the same way as in the stock case.
                AdjustProfitAndLoss(input.EndDate);
                if (!_adjustAmount.HasValue) return;
                if (_adjustAmount.Value == 0) _adjustAmount = null;
            }

            // Rows are [id, name] for the direct children only. Null means the query failed.
            var subGroups = GetSubAccountGroups(input.GroupId);
            if (subGroups == null) return;

            var retSubGroups = new List<GroupInfo>(subGroups.Length);

            var grandTotalAmount = 0M;

            foreach (var grp in subGroups)
            {
                var groupId = grp[0];
                var amount = GetGroupTotal(groupId);
                // A failed total aborts the whole run, so partial JSON is never written.
                if (!amount.HasValue) return;

                var groupTotalAmount = amount.Value;

                // The adjustment is added to a sub-group whose own id appears in the adjustment
                // group list, before the zero check, so an adjustment can make an otherwise empty
                // sub-group appear.
                if (_adjustAmount != null && Array.IndexOf(_adjustGroupIds, groupId.ToLowerInvariant()) > -1)
                    groupTotalAmount += _adjustAmount.Value;

                // Zero totals are left out of the list, but the unsigned sum is still accumulated
                // on the next line.
                if (groupTotalAmount != 0)
                {
                    retSubGroups.Add(new GroupInfo
                    {
                        GroupId = groupId,
                        GroupName = grp[1],
                        Amount = sign * groupTotalAmount
                    });
                }
                grandTotalAmount += groupTotalAmount;
            }

            // grandTotalAmount is passed by ref so account balances, and any added adjustment row,
            // join the sub-group sum while still unsigned. The sign is applied once when the
            // result is built.
            var accounts = GetAccountsWithTotal(input.GroupId, sign, ref grandTotalAmount);
            if (accounts == null) return;

            var ret = new ProfitAndLossDetailInfo
            {
                SubGroups = retSubGroups.ToArray(),
                LedgerAccounts = accounts,
                GroupId = input.GroupId,
                TotalAmount = sign * grandTotalAmount,
            };

            // Serializes to UTF-8 JSON and writes it with no trailing newline.
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(ProfitAndLossDetailInfo));
                serializer.WriteObject(stream, ret);
                Console.Write(Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        /// <summary>
        /// Negates the stock balance. With the asset sign of -1, a stock balance of 50 becomes -50
        /// here and contributes +50 to the reported amount. If the stock query fails, the
        /// adjustment fields stay unset.
        /// </summary>
        private static void AdjustStockItems(string endDate)
        {
            var balance = GetStockBalance(endDate);
            if (balance == null) return;

            _adjustAmount = -balance;
            _adjustAccountId = _stockItemAccountId;
            _adjustGroupIds = _stockItemsGroupIds;
        }

        /// <summary>
        /// The adjustment is income minus expense plus the stock balance. For example, 200 + 50 =
        /// 250 is added to the credit-minus-debit total, and with the +1 sign for Equity it is
        /// reported as 250. If either query fails, the fields stay unset.
        /// </summary>
        private static void AdjustProfitAndLoss(string endDate)
        {
            var stockBalance = GetStockBalance(endDate);
            if (stockBalance == null) return;

            var profitAndLossAmount = GetIncomeMinusExpense();
            if (profitAndLossAmount == null) return;

            _adjustAmount = profitAndLossAmount + stockBalance;
            _adjustAccountId = _profitAndLossAccountId;
            _adjustGroupIds = _profitAndLossGroupIds;
        }

        /// <summary>
        /// Calculates income amount minus expense amount
        /// </summary>
        private static decimal? GetIncomeMinusExpense()
        {
            // Groups fetched with account type "3" are summed as income, and any failed group
            // total returns null for the whole result.
            var incomeGroups = GetTopAccountGroups("3");
            if (incomeGroups == null) return null;

            var incomes = new GroupInfo[incomeGroups.Length];
            var incomeAmount = 0M;
            for (var i = 0; i < incomeGroups.Length; i++)
            {
                var grp = incomeGroups[i];
                var incomeTotal = GetGroupTotal(grp[0]);
                if (incomeTotal == null) return null;

                incomes[i] = new GroupInfo
                {
                    GroupId = grp[0],
                    GroupName = grp[1],
                    Amount = incomeTotal.Value
                };
                incomeAmount += incomeTotal.Value;
            }
            // Groups fetched with account type "4" are summed as expense in the same way.
            var expenseGroups = GetTopAccountGroups("4");
            if (expenseGroups == null) return null;

            var expenses = new GroupInfo[expenseGroups.Length];
            var expenseAmount = 0M;
            for (var i = 0; i < expenseGroups.Length; i++)
            {
                var grp = expenseGroups[i];
                var expenseTotal = GetGroupTotal(grp[0]);
                if (expenseTotal == null) return null;

                expenses[i] = new GroupInfo
                {
                    GroupId = grp[0],
                    GroupName = grp[1],
                    Amount = -expenseTotal.Value
                };
                // Totals are credit minus debit, so an expense group with debit 300 has a total of
                // -300, and subtracting it makes expenseAmount 300.
                expenseAmount -= expenseTotal.Value;
            }
            // Continuing the example, income total 500 minus expenseAmount 300 gives 200.
            return incomeAmount - expenseAmount;
        }

        /// <summary>
        /// Returns [id, name] pairs for the groups with IsPrimaryGroup "1" and the given account
        /// type, or null after writing a service error.
        /// </summary>
        private static string[][] GetTopAccountGroups(string accountType)
        {
            var conAccType = new Condition
            {
                FieldName = "AccountType",
                Operator = ConditionOperator.Equal,
                Values = new object[] { accountType }
            };
            var conParentIsNull = new Condition
            {
                FieldName = "IsPrimaryGroup",
                Operator = ConditionOperator.Equal,
                Values = new object[] { "1" }
            };
            var fields = new[]
                             {
                                 new Field{Key = "Columns", Value = "Finance_AccountGroupId, GroupName"},
                                 new Field{Key = "Filter", Value = new Filter{Conditions = new [] { conAccType, conParentIsNull } } },
                             };

            var record = new Record { EntityName = "Finance_AccountGroup", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveMultipleRecords", Input = record, SessionId = _sessionId };

            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            // Assumes Output is a Record array whose first two fields follow the requested column
            // order: id, then name.
            var output = (Record[])response.Output;
            var ret = new string[output.Length][];
            for (int i = 0; i < output.Length; i++)
            {
                ret[i] = new[]
                             {
                                 output[i].Fields[0].Value as string,
                                 output[i].Fields[1].Value as string
                             };
            }
            return ret;
        }

        /// <summary>
        /// Calculates Sum(Stock Balance) as of Given Date
        /// </summary>
        private static decimal? GetStockBalance(string date)
        {
            #region Stock Purchase
            // Purchase amounts are summed first for TransferType 1 and then for -1, both on or
            // before the date. The result is the first sum minus the second.
            var conTransferType = new Condition
            {
                FieldName = "TransferType",
                Operator = ConditionOperator.Equal,
                Values = new object[] { 1 }
            };
            var conDate = new Condition
                              {
                                  FieldName = "TransferDate",
                                  Operator = ConditionOperator.LessThanEqual,
                                  Values = new object[] { date }
                              };
            var fields = new[]
                             {
                                 new Field{Key = "Columns", Value = "Get_Sum_PurchaseAmount"},
                                 new Field{Key = "Filter", Value = new Filter { Conditions = new [] { conTransferType, conDate } } },
                             };

            var record = new Record { EntityName = "Finance_TransferItem", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveStats", Input = record, SessionId = _sessionId };

            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            var ds = response.Output as DataSheet;
            // Missing or empty data is reported as an error instead of being treated as zero.
            var output = ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0 ? ds.Data : null;
            if (output == null)
            {
                Console.Error.Write("Items Sum Received Quantity Not Available!");
                return null;
            }

            var strAmount = output[0][0];
            // An empty cell, such as a sum over no rows, counts as 0.
            var receiveAmount = String.IsNullOrEmpty(strAmount) ? 0M : decimal.Parse(strAmount);
            #endregion

            #region Stock Issue
            // The condition is changed in place. This works because request still holds this same
            // Condition object through its filter, so the second call reuses the request unchanged
            // except for this value.
            conTransferType.Values[0] = -1;

            response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            ds = response.Output as DataSheet;
            output = ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0 ? ds.Data : null;
            if (output == null)
            {
                Console.Error.Write("Items Sum Issued Quantity Not Available!");
                return null;
            }

            strAmount = output[0][0];
            var issueAmount = String.IsNullOrEmpty(strAmount) ? 0M : decimal.Parse(strAmount);
            #endregion
            // For example, 120 received minus 70 issued gives a stock balance of 50.
            return receiveAmount - issueAmount;
        }

        /// <summary>
        /// Lists only groups whose ParentGroupId equals the given id, so grandchildren are not
        /// returned separately. Their balances reach the result through GetGroupTotal.
        /// </summary>
        private static string[][] GetSubAccountGroups(string parentGroupId)
        {
            var conAccountGroupId = new Condition
            {
                FieldName = "ParentGroupId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { parentGroupId }
            };
            var fields = new[]
                             {
                                 new Field{Key = "Columns", Value = "Finance_AccountGroupId, GroupName"},
                                 new Field{Key = "Filter", Value = new Filter{Conditions = new [] { conAccountGroupId } } },
                             };

            var record = new Record { EntityName = "Finance_AccountGroup", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveMultipleRecords", Input = record, SessionId = _sessionId };

            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            var output = (Record[])response.Output;
            var ret = new string[output.Length][];
            for (var i = 0; i < output.Length; i++)
            {
                ret[i] = new[]
                             {
                                 output[i].Fields[0].Value as string,
                                 output[i].Fields[1].Value as string
                             };
            }
            return ret;
        }

        /// <summary>
        /// Sums entries for ledger accounts in the group or in any of its descendant groups, up to
        /// the shared end date, and returns credit minus debit. Returns null on a service error or
        /// empty data.
        /// </summary>
        private static decimal? GetGroupTotal(string accountGroupId)
        {
            var joinLedgerAccount = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_LedgerAccount",
                ToAlias = "FLA",
                ToField = "FLA.Finance_LedgerAccountId",
                FromField = "LedgerAccountId"
            };
            var joinAccountGroup = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_AccountGroup",
                ToAlias = "FAG",
                ToField = "FAG.Finance_AccountGroupId",
                FromField = "FLA.AccountGroupId"
            };
            var conAccGroupIdEquals = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { accountGroupId }
            };
            // ChildOf takes the entity, its parent-link field and the ancestor id, which pulls in
            // nested groups at any depth.
            var conAccGroupIdChildOf = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId",
                Operator = ConditionOperator.ChildOf,
                Values = new object[] { "Finance_AccountGroup", "ParentGroupId", accountGroupId }
            };
            var filterAccGroup = new Filter
            {
                Operator = FilterOperator.Or,
                Conditions = new[] { conAccGroupIdEquals, conAccGroupIdChildOf }
            };
            // Combines the end date AND (group equals OR is a descendant).
            var conFilter = new Filter
            {
                Operator = FilterOperator.And,
                Conditions = new[] { _conEndDate },
                SubFilters = new[] { filterAccGroup }
            };

            var fields = new[]
                             {
                                 new Field{Key = "Columns", Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount"},
                                 new Field{Key = "Joins", Value = new[]{joinLedgerAccount, joinAccountGroup}},
                                 new Field{Key = "Filter", Value = conFilter},
                             };

            var record = new Record { EntityName = "Finance_TransactionEntry", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveStats", Input = record, SessionId = _sessionId };

            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            var ds = response.Output as DataSheet;
            var output = ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0 ? ds.Data : null;
            if (output == null)
            {
                Console.Error.Write("Entry Sum Amounts Not Available!");
                return null;
            }

            var strAmount = output[0][0];
            var debitAmount = String.IsNullOrEmpty(strAmount) ? 0M : decimal.Parse(strAmount);

            strAmount = output[0][1];
            var creditAmount = String.IsNullOrEmpty(strAmount) ? 0M : decimal.Parse(strAmount);

            // For example, debit 80 and credit 30 gives -50.
            return creditAmount - debitAmount;
        }

        /// <summary>
        /// Lists ledger accounts assigned directly to the group, since there is no ChildOf
        /// condition, with one row per account from GroupBy. totalAmount receives each unsigned
        /// balance, and the returned Amount values are signed.
        /// </summary>
        private static GroupInfo[] GetAccountsWithTotal(string accountGroupId, decimal sign, ref decimal totalAmount)
        {
            var joinLedgerAccount = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_LedgerAccount",
                ToAlias = "FLA",
                ToField = "FLA.Finance_LedgerAccountId",
                FromField = "LedgerAccountId"
            };
            var joinAccountGroup = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_AccountGroup",
                ToAlias = "FAG",
                ToField = "FAG.Finance_AccountGroupId",
                FromField = "FLA.AccountGroupId"
            };
            var conAccGroup = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { accountGroupId }
            };
            var conFilter = new Filter
            {
                Operator = FilterOperator.And,
                Conditions = new[] { conAccGroup, _conEndDate }
            };

            var fields = new[]
                             {
                                 new Field{Key = "Columns", Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount"},
                                 new Field{Key = "GroupBy", Value = "LedgerAccountId"},
                                 new Field{Key = "Joins", Value = new[]{joinLedgerAccount, joinAccountGroup}},
                                 new Field{Key = "Filter", Value = conFilter},
                             };

            var record = new Record { EntityName = "Finance_TransactionEntry", Fields = fields };
            var request = new ActionRequest { ActionName = "RetrieveStats", Input = record, SessionId = _sessionId };

            var response = _service.Perform(request);
            if (!String.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }

            var ds = response.Output as DataSheet;
            // Unlike the other queries, empty data is accepted here, so a group with no direct
            // accounts yields an empty array.
            var output = ds != null && ds.Data != null ? ds.Data : null;
            if (output == null)
            {
                Console.Error.Write("Entry Sum Amounts for LedgerAccounts Not Available!");
                return null;
            }

            // A single RetrieveRecord request is built once and reused, with Fields[1].Value
            // changed to each account id before every name lookup.
            var grpAccountName  = new ActionRequest {ActionName = "RetrieveRecord"};
            Record record2 = new Record
                                 {
                                     EntityName = "Finance_LedgerAccount",
                                     Fields =
                                         new[]
                                             {
                                                 new Field {Key = "Columns", Value = "AccountName"},
                                                 new Field {Key = "Finance_LedgerAccountId"}
                                             }
                                 };
            grpAccountName.Input = record2;
            grpAccountName.SessionId = _sessionId;

            var accounts = new List<GroupInfo>();
            var adjustmentIsApplicable = false;

            foreach (var grp in output)
            {
                // Row layout is [ledger account id, debit sum, credit sum], following GroupBy and
                // then Columns.
                var strAmount = grp[1];
                var debitAmount = String.IsNullOrEmpty(strAmount) ? 0M : decimal.Parse(strAmount);
                strAmount = grp[2];
                var creditAmount = String.IsNullOrEmpty(strAmount) ? 0M : decimal.Parse(strAmount);
                var balance = creditAmount - debitAmount;
                var ledgerAccountId = grp[0];

                // The adjustment goes to the row of the adjustment account. The flag records that
                // it was applied, so the fallback below does not add it a second time.
                if (_adjustAmount != null && _adjustAccountId.Equals(ledgerAccountId.ToLowerInvariant(), StringComparison.Ordinal))
                {
                    balance += _adjustAmount.Value;
                    adjustmentIsApplicable = true;
                }

                // Zero balances are skipped before the name lookup, so they cost no extra service
                // call.
                if (balance == 0) continue;

                record2.Fields[1].Value = ledgerAccountId;
                // The service error message is not checked here. A missing or malformed record
                // only leaves the account name null.
                response = _service.Perform(grpAccountName);
                var recAccount = response.Output as Record;
                var accountName = recAccount != null && recAccount.Fields != null && recAccount.Fields.Length >= 1
                                      ? recAccount.Fields[0].Value as string
                                      : null;
                accounts.Add(new GroupInfo
                {
                    GroupId = ledgerAccountId,
                    GroupName = accountName,
                    Amount = balance * sign
                });
                totalAmount += balance;
            }

            // When the adjustment account has no entries in this group, a row holding just the
            // adjustment is added. This only happens when the requested group is the first id in
            // the adjustment group list.
            if (!adjustmentIsApplicable && _adjustAmount != null && Array.IndexOf(_adjustGroupIds, accountGroupId.ToLowerInvariant()) == 0)
            {
                record2.Fields[1].Value = _adjustAccountId;
                response = _service.Perform(grpAccountName);
                var recAccount = response.Output as Record;
                var accountName = recAccount != null && recAccount.Fields != null && recAccount.Fields.Length >= 1
                                      ? recAccount.Fields[0].Value as string
                                      : null;
                accounts.Add(new GroupInfo
                                 {
                                     GroupId = _adjustAccountId,
                                     GroupName = accountName,
                                     Amount = _adjustAmount.Value * sign
                                 });
                // Adds the unsigned adjustment so the grand total stays consistent with the added
                // row.
                totalAmount += _adjustAmount.Value;
            }

            return accounts.ToArray();
        }
    }
}
