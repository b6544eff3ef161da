/*
 * Reads one JSON-encoded transaction from the first command-line argument, turns it into credit
 * and debit ledger postings, and replaces that transaction's existing entries through a remote
 * action service. Main deserializes the input, binds the service and session, and fetches the
 * current entry ids. SolveTransactionEntries then fills four static parallel lists according to
 * the transaction type. CreateTransactionEntries looks up each account's type, deletes the old
 * entries and posts one entry record per list position. The lists, entry ids and session id are
 * shared static state, so each run handles a single transaction and the steps must run in this
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.ServiceModel;
using RalvoRia.ActionServiceReference;

namespace Finance.TransactionSolution
{
    /// <summary>
    /// Every value arrives as a string, and amounts are passed to the service without being parsed.
    /// A member missing from the JSON stays null. An empty or null amount or account id drops the
    /// optional posting it belongs to.
    /// </summary>
    [DataContract]
    public class TransactionInfo
    {
        [DataMember]
        public string TransactionId;
        [DataMember]
        public string TransactionType;
        [DataMember]
        public string Date;
        [DataMember]
        public string DebitLedgerAccountId;
        [DataMember]
        public string DebitAddLedgerAccountId;
        [DataMember]
        public string CreditLedgerAccountId;
        [DataMember]
        public string CreditAddLedgerAccountId;
        [DataMember]
        public string CashAmount;
        [DataMember]
        public string CashLedgerAccountId;
        [DataMember]
        public string BankAmount;
        [DataMember]
        public string BankLedgerAccountId;
        [DataMember]
        public string DueAmount;
        [DataMember]
        public string DueLedgerAccountId;
        [DataMember]
        public string TotalAmount;
        [DataMember]
        public string DebitAmount;
        [DataMember]
        public string DebitAddAmount;
        [DataMember]
        public string CreditAmount;
        [DataMember]
        public string CreditAddAmount;
        [DataMember]
        public string InputTaxAmount;
        [DataMember]
        public string InputTaxLedgerAccountId;
        [DataMember]
        public string InputTaxAddAmount;
        [DataMember]
        public string InputTaxAddLedgerAccountId;
        [DataMember]
        public string OutputTaxAmount;
        [DataMember]
        public string OutputTaxLedgerAccountId;
        [DataMember]
        public string OutputTaxAddAmount;
        [DataMember]
        public string OutputTaxAddLedgerAccountId;
        /// <summary>
        /// Sent as the SessionId of every service request the program makes.
        /// </summary>
        [DataMember]
        public string SessionId;
        /// <summary>
        /// The factory keeps only the part up to and including the last slash and appends its own
        /// endpoint name.
        /// </summary>
        [DataMember]
        public string ServiceUrl;
    }
    internal class Program
    {
        /// <summary>
        /// Set once in Main and used by every request method below.
        /// </summary>
        private static IActionService _service;
        private static string _sessionId;
        /// <summary>
        /// Starts empty, so CreateTransactionEntries deletes nothing unless Main stores ids fetched
        /// from the service.
        /// </summary>
        private static string[] _transEntryIds = new string[0];

        /// <summary>
        /// The credit id list and the credit amount list are parallel: index i of one belongs with
        /// index i of the other. Every add happens in pairs, which keeps the two lists the same
        /// length.
        /// </summary>
        private static readonly List<string> _creditAccountIds = new List<string>();
        private static readonly List<string> _creditAmounts = new List<string>();
        /// <summary>
        /// The debit lists follow the same pairing rule as the credit lists.
        /// </summary>
        private static readonly List<string> _debitAccountIds = new List<string>();
        private static readonly List<string> _debitAmounts = new List<string>();

        private static void Main(string[] args)
        {
            TransactionInfo transInfo;

            // The argument is turned into UTF-8 bytes because the JSON serializer reads from a
            // stream.
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(TransactionInfo));
                transInfo = (TransactionInfo)ser.ReadObject(ms);
            }

            _service = ActionServiceFactory.GetService(transInfo.ServiceUrl);
            _sessionId = transInfo.SessionId;

            var transEntryIds = GetTransactionEntries(transInfo.TransactionId);
            // Null covers two cases: a service error, or an existing entry whose EntryMode is not
            // "1". Either way the run ends before anything is deleted or posted.
            if (transEntryIds == null) return;

            // An empty array means the transaction has no entries yet, so nothing is deleted
            // before posting.
            _transEntryIds = transEntryIds;

            // Old entries are removed once the account types are known, before new ones are
            // posted. A failure after the deletes leaves the transaction with fewer entries than before.
            SolveTransactionEntries(transInfo);
        }
        /// <summary>
        /// Chooses the postings by the TransactionType code. Types "1" and "4", and any other code,
        /// post TotalAmount once on each side. Types "2" and "5" debit the main account, the
        /// optional additional account and any input taxes, then credit cash and bank; type "5"
        /// also credits the due account. Types "3" and "6" mirror this with credits, output taxes,
        /// and cash, bank and due debits. Example, type "2" with DebitAmount "100", InputTaxAmount
        /// "10", CashAmount "60" and BankAmount "50": debits are [debit 100, input tax 10], and
        /// credits are [cash 60, bank 50].
        /// </summary>
        private static void SolveTransactionEntries(TransactionInfo transInfo)
        {
            // The ordinal comparison is exact, so a null code, or one with spaces or other
            // characters, falls through to the final else branch.
            if ("1".Equals(transInfo.TransactionType, StringComparison.Ordinal))
            {
                _creditAccountIds.Add(transInfo.CreditLedgerAccountId);
                _creditAmounts.Add(transInfo.TotalAmount);

                _debitAccountIds.Add(transInfo.DebitLedgerAccountId);
                _debitAmounts.Add(transInfo.TotalAmount);
            }
            else if ("2".Equals(transInfo.TransactionType, StringComparison.Ordinal))
            {
                _debitAccountIds.Add(transInfo.DebitLedgerAccountId);
                _debitAmounts.Add(transInfo.DebitAmount);

                // The additional debit is added only when both its account id and its amount are
                // non-empty; a half-filled pair is dropped without notice.
                if (!string.IsNullOrEmpty(transInfo.DebitAddLedgerAccountId) && !string.IsNullOrEmpty(transInfo.DebitAddAmount))
                {
                    _debitAccountIds.Add(transInfo.DebitAddLedgerAccountId);
                    _debitAmounts.Add(transInfo.DebitAddAmount);
                }

                // For purchase-side types, input taxes are posted on the debit side, after the
                // main and additional debits.
                AddInputTaxes(transInfo);

                // Passing false leaves the due amount out, so type "2" is balanced only by cash
                // and bank credits.
                AddAmounts(transInfo, _creditAccountIds, _creditAmounts, false);
            }
            else if ("3".Equals(transInfo.TransactionType, StringComparison.Ordinal))
            {
                _creditAccountIds.Add(transInfo.CreditLedgerAccountId);
                _creditAmounts.Add(transInfo.CreditAmount);

                if (!string.IsNullOrEmpty(transInfo.CreditAddLedgerAccountId) && !string.IsNullOrEmpty(transInfo.CreditAddAmount))
                {
                    _creditAccountIds.Add(transInfo.CreditAddLedgerAccountId);
                    _creditAmounts.Add(transInfo.CreditAddAmount);
                }

                AddOutputTaxes(transInfo);

                AddAmounts(transInfo, _debitAccountIds, _debitAmounts, false);
            }
            else if ("4".Equals(transInfo.TransactionType, StringComparison.Ordinal))
            {
                _creditAccountIds.Add(transInfo.CreditLedgerAccountId);
                _creditAmounts.Add(transInfo.TotalAmount);

                _debitAccountIds.Add(transInfo.DebitLedgerAccountId);
                _debitAmounts.Add(transInfo.TotalAmount);
            }
            else if ("5".Equals(transInfo.TransactionType, StringComparison.Ordinal))
            {
                _debitAccountIds.Add(transInfo.DebitLedgerAccountId);
                _debitAmounts.Add(transInfo.DebitAmount);

                if (!string.IsNullOrEmpty(transInfo.DebitAddLedgerAccountId) && !string.IsNullOrEmpty(transInfo.DebitAddAmount))
                {
                    _debitAccountIds.Add(transInfo.DebitAddLedgerAccountId);
                    _debitAmounts.Add(transInfo.DebitAddAmount);
                }

                AddInputTaxes(transInfo);

                // Unlike type "2", type "5" also credits the due account when both its amount and
                // id are set.
                AddAmounts(transInfo, _creditAccountIds, _creditAmounts, true);
            }
            else if ("6".Equals(transInfo.TransactionType, StringComparison.Ordinal))
            {
                _creditAccountIds.Add(transInfo.CreditLedgerAccountId);
                _creditAmounts.Add(transInfo.CreditAmount);

                if (!string.IsNullOrEmpty(transInfo.CreditAddLedgerAccountId) && !string.IsNullOrEmpty(transInfo.CreditAddAmount))
                {
                    _creditAccountIds.Add(transInfo.CreditAddLedgerAccountId);
                    _creditAmounts.Add(transInfo.CreditAddAmount);
                }

                AddOutputTaxes(transInfo);

                // Type "6" adds the due account to the debit side, mirroring type "5".
                AddAmounts(transInfo, _debitAccountIds, _debitAmounts, true);
            }
            else
            {
                // Reached by any unmatched code, including a null one, and posts exactly like type
                // "1".
                _creditAccountIds.Add(transInfo.CreditLedgerAccountId);
                _creditAmounts.Add(transInfo.TotalAmount);

                _debitAccountIds.Add(transInfo.DebitLedgerAccountId);
                _debitAmounts.Add(transInfo.TotalAmount);
            }

            // Called last, so both sides are complete before account types are looked up.
            CreateTransactionEntries(transInfo.TransactionId, transInfo.Date);
        }
        /// <summary>
        /// The two input tax pairs are checked separately, and each needs both amount and account
        /// id non-empty. So the additional tax can be posted even when the main one is absent.
        /// </summary>
        private static void AddInputTaxes(TransactionInfo transInfo)
        {
            if (!string.IsNullOrEmpty(transInfo.InputTaxAmount) && !string.IsNullOrEmpty(transInfo.InputTaxLedgerAccountId))
            {
                _debitAccountIds.Add(transInfo.InputTaxLedgerAccountId);
                _debitAmounts.Add(transInfo.InputTaxAmount);
            }
            if (!string.IsNullOrEmpty(transInfo.InputTaxAddAmount) && !string.IsNullOrEmpty(transInfo.InputTaxAddLedgerAccountId))
            {
                _debitAccountIds.Add(transInfo.InputTaxAddLedgerAccountId);
                _debitAmounts.Add(transInfo.InputTaxAddAmount);
            }
        }
        /// <summary>
        /// Mirrors AddInputTaxes but appends to the credit lists, with the same independent check
        /// for each pair.
        /// </summary>
        private static void AddOutputTaxes(TransactionInfo transInfo)
        {
            if (!string.IsNullOrEmpty(transInfo.OutputTaxAmount) && !string.IsNullOrEmpty(transInfo.OutputTaxLedgerAccountId))
            {
                _creditAccountIds.Add(transInfo.OutputTaxLedgerAccountId);
                _creditAmounts.Add(transInfo.OutputTaxAmount);
            }
            if (!string.IsNullOrEmpty(transInfo.OutputTaxAddAmount) && !string.IsNullOrEmpty(transInfo.OutputTaxAddLedgerAccountId))
            {
                _creditAccountIds.Add(transInfo.OutputTaxAddLedgerAccountId);
                _creditAmounts.Add(transInfo.OutputTaxAddAmount);
            }
        }
        /// <summary>
        /// Appends postings to whichever side the caller passes, always in the order cash, bank,
        /// then due (when addDue is set). Each posting needs both its amount and its account id
        /// non-empty. Example: CashAmount "60" with an empty BankLedgerAccountId adds only the cash
        /// posting.
        /// </summary>
        private static void AddAmounts(TransactionInfo transInfo, List<string> accountIds, List<string> amounts, bool addDue)
        {
            if (!string.IsNullOrEmpty(transInfo.CashAmount) && !string.IsNullOrEmpty(transInfo.CashLedgerAccountId))
            {
                accountIds.Add(transInfo.CashLedgerAccountId);
                amounts.Add(transInfo.CashAmount);
            }
            if (!string.IsNullOrEmpty(transInfo.BankAmount) && !string.IsNullOrEmpty(transInfo.BankLedgerAccountId))
            {
                accountIds.Add(transInfo.BankLedgerAccountId);
                amounts.Add(transInfo.BankAmount);
            }
            if (addDue && !string.IsNullOrEmpty(transInfo.DueAmount) && !string.IsNullOrEmpty(transInfo.DueLedgerAccountId))
            {
                accountIds.Add(transInfo.DueLedgerAccountId);
                amounts.Add(transInfo.DueAmount);
            }
        }
        /// <summary>
        /// Checks every account id against the looked-up types before any deletion, so an unknown
        /// or null id ends the run with the old entries still in place. After that point, a service
        /// error on one posting is only logged, and the loops carry on.
        /// </summary>
        private static void CreateTransactionEntries(string transactionId, string date)
        {
            var accIdTypes = GetAccountTypes();
            // If the account lookup fails, nothing is deleted or posted.
            if (accIdTypes == null) return;
            // Credit and debit ids are checked together; one bad id on either side stops the run.
            var allIds = new List<string>(_creditAccountIds);
            allIds.AddRange(_debitAccountIds);
            foreach (var id in allIds)
            {
                // The null test must come first, because Dictionary.ContainsKey throws on a null
                // key. The dictionary ignores case, so an id that differs from the stored one only
                // in letter case passes.
                if (id == null || !accIdTypes.ContainsKey(id))
                {
                    Console.Error.Write("Ledger account not found: " + id);
                    return;
                }
            }
            // Old entries are deleted only after every id has passed the check above.
            if (_transEntryIds.Length > 0)
                DeleteTransactionEntries(_transEntryIds);
            // The loops below set values by array index 0 to 5, so reordering these fields would
            // send values under the wrong keys.
            Record input = new Record
            {
                EntityName = "Finance_TransactionEntry",
                Fields = new[]
                    {
                        new Field { Key = "AccountingState", Value = null },
                        new Field { Key = "LedgerAccountId", Value = null },
                        new Field { Key = "AccountType", Value = null },
                        new Field { Key = "Amount", Value = null },
                        new Field { Key = "DebitAmount", Value = null },
                        new Field { Key = "CreditAmount", Value = null },
                        new Field { Key = "TransactionId", Value = transactionId },
                        new Field { Key = "EntryDate", Value = date },
                        new Field { Key = "EntryMode", Value = "1" },
                    }
            };
            // The request holds a reference to input, so each change to input.Fields before
            // Perform changes what is sent. A single request object serves every posting.
            ActionRequest req = new ActionRequest
            {
                ActionName = "CreateRecord",
                Input = input,
                SessionId = _sessionId
            };
            // Credit postings use AccountingState "-1" and DebitAmount "0" for the whole loop.
            // Amount and CreditAmount both take the posting's amount.
            input.Fields[0].Value = "-1";
            input.Fields[4].Value = "0";
            int c = _creditAccountIds.Count;
            for (int i = 0; i < c; i++)
            {
                var accId = _creditAccountIds[i];
                var accAmount = _creditAmounts[i];
                input.Fields[1].Value = accId;
                // Every account id was checked above, so the lookup always finds a type.
                input.Fields[2].Value = accIdTypes[accId];
                input.Fields[3].Value = accAmount;
                input.Fields[5].Value = accAmount;
                // A failed posting is written to stderr, and earlier postings stay in place.
                ActionResponse resp = _service.Perform(req);
                if (!string.IsNullOrEmpty(resp.ErrorMessage))
                    Console.Error.Write(resp.ErrorMessage);
            }
            // Switching to debits flips AccountingState and resets CreditAmount, which the credit
            // loop left holding its last amount.
            input.Fields[0].Value = "1";
            input.Fields[5].Value = "0";
            int d = _debitAccountIds.Count;
            for (int i = 0; i < d; i++)
            {
                var accId = _debitAccountIds[i];
                var accAmount = _debitAmounts[i];
                input.Fields[1].Value = accId;
                input.Fields[2].Value = accIdTypes[accId];
                input.Fields[3].Value = accAmount;
                input.Fields[4].Value = accAmount;
                ActionResponse resp = _service.Perform(req);
                if (!string.IsNullOrEmpty(resp.ErrorMessage))
                    Console.Error.Write(resp.ErrorMessage);
            }
        }
        /// <summary>
        /// Fetches AccountType for all credit and debit account ids in one RetrieveMultipleRecords
        /// call with an In condition, credit ids first. It returns null on a service error and an
        /// empty dictionary when nothing is found. Otherwise it returns a case-insensitive map from
        /// ledger account id to type, reading the id from each record's first field and the type
        /// from its second, the order given in the Columns string.
        /// </summary>
        private static Dictionary<string, string> GetAccountTypes()
        {
            var la = _creditAccountIds.Count;
            var lb = _debitAccountIds.Count;
            // An account used on both sides appears twice in the In list.
            object[] values = new object[la + lb];
            for (var i = 0; i < la; i++)
            {
                values[i] = _creditAccountIds[i];
            }
            for (var i = 0; i < lb; i++)
            {
                values[i + la] = _debitAccountIds[i];
            }
            Condition condition = new Condition
            {
                FieldName = "Finance_LedgerAccountId",
                Operator = ConditionOperator.In,
                Values = values
            };
            Filter filter = new Filter
            {
                Operator = FilterOperator.And,
                Conditions = new[] { condition }
            };
            Record input = new Record
            {
                EntityName = "Finance_LedgerAccount",
                Fields = new[]
                {
                    new Field { Key = "Columns", Value = "Finance_LedgerAccountId,AccountType" },
                    new Field { Key = "Filter", Value = filter },
                }
            };
            ActionRequest req = new ActionRequest
            {
                ActionName = "RetrieveMultipleRecords",
                Input = input,
                SessionId = _sessionId
            };
            ActionResponse resp = _service.Perform(req);
            if (!string.IsNullOrEmpty(resp.ErrorMessage))
            {
                Console.Error.Write(resp.ErrorMessage);
                return null;
            }
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var records = resp.Output as Record[];
            // An empty result still returns a dictionary rather than null, so
            // CreateTransactionEntries reports the first id as not found instead of treating this
            // as a lookup failure.
            if (records == null || records.Length < 1) return dict;
            for (var i = 0; i < records.Length; i++)
            {
                var accId = (string)records[i].Fields[0].Value;
                var accType = records[i].Fields[1].Value as string;
                dict.Add(accId, accType);
            }
            return dict;
        }
        /// <summary>
        /// Sends one DeleteRecord per id, reusing the same request and rewriting only the id field.
        /// A failed delete is logged, and the remaining deletes still run.
        /// </summary>
        private static void DeleteTransactionEntries(string[] transEntryIds)
        {
            Record input = new Record
            {
                EntityName = "Finance_TransactionEntry",
                Fields = new[]
                {
                    new Field { Key = "Finance_TransactionEntryId" }
                }
            };
            ActionRequest req = new ActionRequest
            {
                ActionName = "DeleteRecord",
                Input = input,
                SessionId = _sessionId
            };
            for (var i = 0; i < transEntryIds.Length; i++)
            {
                input.Fields[0].Value = transEntryIds[i];
                ActionResponse resp = _service.Perform(req);
                if (!string.IsNullOrEmpty(resp.ErrorMessage))
                    Console.Error.Write(resp.ErrorMessage);
            }
        }
        /// <summary>
        /// Returns the ids of all entries linked to transactionId, or an empty array when there are
        /// none. It returns null when the service reports an error or when any entry's EntryMode is
        /// not "1". Entries posted by CreateTransactionEntries carry EntryMode "1", so a
        /// transaction holding an entry of any other mode is left untouched.
        /// </summary>
        private static string[] GetTransactionEntries(string transactionId)
        {
            Condition condition = new Condition
            {
                FieldName = "TransactionId",
                Operator = ConditionOperator.Equal,
                Values = new object[] { transactionId }
            };
            Filter filter = new Filter
            {
                Operator = FilterOperator.And,
                Conditions = new[] { condition }
            };
            Field[] fields =
            {
                new Field {Key = "Columns", Value = "Finance_TransactionEntryId, EntryMode"},
                new Field {Key = "Filter", Value = filter},
            };
            Record input = new Record
            {
                EntityName = "Finance_TransactionEntry",
                Fields = fields
            };
            ActionRequest req = new ActionRequest
            {
                ActionName = "RetrieveMultipleRecords",
                Input = input,
                SessionId = _sessionId
            };
            ActionResponse resp = _service.Perform(req);
            if (!string.IsNullOrEmpty(resp.ErrorMessage))
            {
                Console.Error.Write(resp.ErrorMessage);
                return null;
            }
            var records = resp.Output as Record[];
            if (records == null || records.Length < 1) return new string[0];
            var ids = new string[records.Length];
            for (var i = 0; i < records.Length; i++)
            {
                ids[i] = records[i].Fields[0].Value as string;
                var mode = records[i].Fields[1].Value as string;
                // A missing mode also counts as not "1". The early return discards any ids already
                // collected.
                if (!"1".Equals(mode, StringComparison.Ordinal)) return null;
            }

            return ids;
        }
    }
}
