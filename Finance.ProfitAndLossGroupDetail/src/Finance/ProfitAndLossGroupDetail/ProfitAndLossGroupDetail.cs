/*
 * Reads a JSON request from the first command-line argument, queries a remote action service, and
 * writes a JSON profit-and-loss breakdown for one account group to standard output. Main parses
 * the input and stores the service, session and date values in static fields that every query
 * helper reuses. It then lists the child groups, sums each child's entries, and sums the ledger
 * accounts attached directly to the group. A service error or a missing sum is written to standard
 * error and ends the run with nothing on standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using RalvoRia.ActionServiceReference;

namespace Finance.ProfitAndLossGroupDetail
{
    /// <summary>
    /// Input contract read from args[0]; the dates stay strings and go unparsed into the EntryDate
    /// conditions.
    /// </summary>
    [DataContract]
    public class DateRangeGroupInfo
    {
        [DataMember]
        public string StartDate;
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
    /// Used for both child groups and ledger accounts; in ledger rows GroupId holds the ledger
    /// account id and GroupName the account name.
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

    [DataContract]
    public class ProfitAndLossDetailInfo
    {
        [DataMember]
        public GroupInfo[] SubGroups;
        [DataMember]
        public GroupInfo[] LedgerAccounts;
        [DataMember]
        public string GroupId;
        /// <summary>
        /// Sign-adjusted sum of every child-group and direct-account amount, including ones left
        /// out of the lists because they were zero.
        /// </summary>
        [DataMember]
        public decimal TotalAmount;
    }
    class Program
    {
        /// <summary>
        /// Set once in Main; every helper calls Perform on it, so Main must assign it before the
        /// first query.
        /// </summary>
        private static IActionService _service;
        private static string _sessionId;
        /// <summary>
        /// These two condition objects are shared by every date-filtered query; Main fills their
        /// Values before any filter uses them.
        /// </summary>
        private static readonly Condition _conStartDate = new Condition{FieldName = "EntryDate", Operator = ConditionOperator.GreaterThanEqual};
        private static readonly Condition _conEndDate = new Condition{FieldName = "EntryDate", Operator = ConditionOperator.LessThanEqual};
        static void Main(string[] args)
        {
            DateRangeGroupInfo dateRangeInfo;
            // If no argument is given, args[0] throws before any service call is made.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                var ser = new DataContractJsonSerializer(typeof(DateRangeGroupInfo));
                dateRangeInfo = (DateRangeGroupInfo)ser.ReadObject(stream);
            }
            _service = ActionServiceFactory.GetService(dateRangeInfo.ServiceUrl);
            _sessionId = dateRangeInfo.SessionId;
            _conStartDate.Values = new object[] { dateRangeInfo.StartDate };
            _conEndDate.Values = new object[] { dateRangeInfo.EndDate };
            // Amounts are kept as credit minus debit and flipped only for expense groups, compared
            // without regard to case; e.g. "expense" with credit 100 and debit 250 gives raw -150,
            // reported as 150.
            decimal sign = "Expense".Equals(dateRangeInfo.GroupType, StringComparison.OrdinalIgnoreCase) ? -1 : 1;
            string[][] accountGroups = GetSubAccountGroups(dateRangeInfo.GroupId);
            // Null means the service error has already been written to standard error.
            if (accountGroups == null) return;
            var groupsList = new List<GroupInfo>(accountGroups.Length);
            decimal totalAmount = 0;
            foreach (var oSchemaDrariraAccountGroup in accountGroups)
            {
                // Each entry is [groupId, groupName] as built by GetSubAccountGroups.
                decimal? amount = GetGroupTotal(oSchemaDrariraAccountGroup[0]);
                // One failed group total stops the whole run, so partial results are never
                // written.
                if (!amount.HasValue) return;
                // Zero-sum groups are left out of SubGroups; adding zero to the total below has no
                // effect.
                if(amount.Value != decimal.Zero)
                    groupsList.Add(new GroupInfo { GroupId = oSchemaDrariraAccountGroup[0], GroupName = oSchemaDrariraAccountGroup[1], Amount = sign*amount.Value });
                // The raw, unsigned amount is accumulated here; the sign is applied once when the
                // result is built.
                totalAmount += amount.Value;
            }
            // totalAmount is passed by ref so the direct accounts' raw amounts add to the same
            // running sum.
            GroupInfo[] ledgerAccounts = GetAccountsWithTotal(dateRangeInfo.GroupId, sign, ref totalAmount);
            if (ledgerAccounts == null) return;
            var finalResult = new ProfitAndLossDetailInfo
            {
                SubGroups = groupsList.ToArray(),
                LedgerAccounts = ledgerAccounts,
                GroupId = dateRangeInfo.GroupId,
                TotalAmount = sign * totalAmount
            };
            // Serialized to memory first, then written as UTF-8 text with no trailing newline.
            using (var stream = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(ProfitAndLossDetailInfo));
                ser.WriteObject(stream, finalResult);
                Console.Write(Encoding.UTF8.GetString(stream.ToArray()));
            }

        }
        /// <summary>
        /// Returns one [id, name] pair per group whose ParentGroupId equals the argument, an empty
        /// array when there are none, or null after writing a service error.
        /// </summary>
        static private string[][] GetSubAccountGroups(string parentGroupId)
        {
            var condition = new Condition
            {
                FieldName = "ParentGroupId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { parentGroupId }
            };
            
            var fields = new[]
            {
                new Field {Key = "Columns", Value = "Finance_AccountGroupId, GroupName"},
                new Field {Key = "Filter", Value = new Filter {Conditions = new[] {condition}}}
            };
            var record = new Record
            {
                EntityName = "Finance_AccountGroup",
                Fields = fields
            };
            var request = new ActionRequest
            {
                ActionName = "RetrieveMultipleRecords",
                Input = record,
                SessionId = _sessionId
            };
            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }
            // The cast works because the REST performer converts an object[] output into Record[].
            Record[] groups = (Record[])response.Output;
            var result = new string[groups.Length][];
            for(int n=0;n<groups.Length;n++)
            {
                // Relies on the returned fields following the order of the Columns list: id first,
                // then name.
                result[n] = new[] { groups[n].Fields[0].Value as string, groups[n].Fields[1].Value as string };
            }
            return result;
        }

        /// <summary>
        /// Sums debit and credit of entries in the date range whose ledger account belongs to the
        /// group or to any group below it. Returns credit minus debit, or null after writing an
        /// error.
        /// </summary>
        static private decimal? GetGroupTotal(string accountGroupId)
        {
            // The joins chain entry to ledger account to account group, so that conditions on
            // FAG.Finance_AccountGroupId can filter the entries.
            var ledgerAccountsJoin = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_LedgerAccount",
                ToAlias = "FLA",
                ToField = "FLA.Finance_LedgerAccountId",
                FromField = "LedgerAccountId"
            };
            var groupsJoin = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_AccountGroup",
                ToAlias = "FAG",
                ToField = "FAG.Finance_AccountGroupId",
                FromField = "FLA.AccountGroupId"
            };
                    
            var conSameGroup = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { accountGroupId }
            };
            // ChildOf takes the entity, its parent-link field and the root id, so it matches
            // descendant groups and conSameGroup covers the root itself.
            var conChildGroups = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId",
                Operator = ConditionOperator.ChildOf,
                Values = new object[] { "Finance_AccountGroup", "ParentGroupId", accountGroupId }
            };
            // Resulting filter: date range AND (the group itself OR any descendant group).
            var filter = new Filter
            {
                Operator = FilterOperator.And,
                Conditions = new[] { _conStartDate, _conEndDate },
                SubFilters = new[]
                {
                    new Filter
                    {
                        Operator = FilterOperator.Or,
                        Conditions = new[] { conSameGroup, conChildGroups }
                    }
                }
            };
            var fields = new[]
            {
                new Field {Key = "Columns", Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount"},
                new Field {Key = "Joins", Value = new[] {ledgerAccountsJoin, groupsJoin}},
                new Field {Key = "Filter", Value = filter}
            };
            var record = new Record
            {
                EntityName = "Finance_TransactionEntry",
                Fields = fields
            };

            var request = new ActionRequest
            {
                ActionName = "RetrieveStats",
                Input = record,
                SessionId = _sessionId
            };
            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }
            var group = response.Output as DataSheet;
            var data = group?.Data;
            // A result with no row or an empty first row counts as unavailable; column 0 is the
            // debit sum and column 1 the credit sum.
            if ((data != null) && (data.Length > 0) && (data[0].Length > 0))
            {
                string sDebit = data[0][0];
                // An empty sum string, as when no entries match, is read as zero.
                decimal debit = string.IsNullOrEmpty(sDebit) ? 0 : decimal.Parse(sDebit);
                string sCredit = data[0][1];
                decimal credit = string.IsNullOrEmpty(sCredit) ? 0 : decimal.Parse(sCredit);
                // e.g. debit "40.00" and credit "100.00" give 60.
                return credit - debit;
            }
            else
            {
                Console.Error.Write("Entry Sum Amounts Not Available!");
                return null;
            }
        }
        /// <summary>
        /// Per-account sums for accounts attached directly to the group only, with no descendants.
        /// Adds each nonzero raw amount to totalAmount and returns signed entries, or null after
        /// writing an error.
        /// </summary>
        static private GroupInfo[] GetAccountsWithTotal(string accountGroupId, decimal sign, ref decimal totalAmount)
        {
            var ledgerAccountsJoin = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_LedgerAccount",
                ToAlias = "FLA",
                ToField = "FLA.Finance_LedgerAccountId",
                FromField = "LedgerAccountId"
            };
            var groupsJoin = new Join
            {
                Operator = JoinOperator.Inner,
                ToEntity = "Finance_AccountGroup",
                ToAlias = "FAG",
                ToField = "FAG.Finance_AccountGroupId",
                FromField = "FLA.AccountGroupId"
            };
            var conGroup = new Condition
            {
                FieldName = "FAG.Finance_AccountGroupId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { accountGroupId }
            };
            var filter = new Filter
            {
                Operator = FilterOperator.And,
                Conditions = new[] { conGroup, _conStartDate, _conEndDate },
            };
            var fields = new[]
            {
                new Field {Key = "Columns", Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount"},
                new Field { Key = "GroupBy", Value = "LedgerAccountId" },
                new Field {Key = "Joins", Value = new[] {ledgerAccountsJoin, groupsJoin}},
                new Field {Key = "Filter", Value = filter}
            };
            var record = new Record
            {
                EntityName = "Finance_TransactionEntry",
                Fields = fields
            };
            var request = new ActionRequest
            {
                ActionName = "RetrieveStats",
                Input = record,
                SessionId = _sessionId
            };
            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return null;
            }
            var result = response.Output as DataSheet;
            string[][] data;
            // An empty Data array passes this check and yields an empty result, not null.
            if ((result == null) || ((data = result.Data) == null))
            {
                Console.Error.Write("Entry Sum Amounts for LedgerAccounts Not Available!");
                return null;
            }
            // A single request is reused for every row; only the id in Fields[1] changes between
            // calls.
            var request2 = new ActionRequest
            {
                ActionName = "RetrieveRecord",
                Input = new Record
                {
                    EntityName = "Finance_LedgerAccount",
                    Fields = new[]
                    {
                        new Field {Key = "Columns", Value = "AccountName"},
                        new Field {Key = "Finance_LedgerAccountId", Value = null}
                    }
                },
                SessionId = _sessionId
            }; 
            var groupsList = new List<GroupInfo>();
            for (int n = 0; n<data.Length; n++)
            {
                string sDebit = data[n][1];
                decimal debit = string.IsNullOrEmpty(sDebit) ? 0 : decimal.Parse(sDebit);
                string sCredit = data[n][2];
                decimal credit = string.IsNullOrEmpty(sCredit) ? 0 : decimal.Parse(sCredit);
                decimal amount = credit - debit;
                // Zero-amount accounts are skipped before the name lookup, so they cost no extra
                // call.
                if (amount == decimal.Zero) continue;
                request2.Input.Fields[1].Value = data[n][0];
                response = _service.Perform(request2);
                Record ledgerAccount = response.Output as Record;
                // When the output is not a Record with at least one field, the name is null and
                // the account is still listed.
                string accountName = ledgerAccount?.Fields == null || ledgerAccount.Fields.Length < 1 ? null : ledgerAccount.Fields[0].Value as string;
                groupsList.Add(new GroupInfo { GroupId = data[n][0], GroupName = accountName, Amount = sign*amount });
                // The raw amount is added; Main applies the sign to the combined total.
                totalAmount += amount;
            }
            return groupsList.ToArray();
        }
    }
}
