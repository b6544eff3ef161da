/*
 * Reads a LedgerInfo JSON object from the first command-line argument and then creates, updates or
 * deletes that ledger account's opening-balance transaction through the action service. Main sets
 * the shared static _service and _sessionId first, and both helpers depend on them. If date, state
 * and amount are all non-empty, SetOpeningTransaction writes the transaction. Otherwise, if a
 * transaction id is present, DeleteOpeningTransaction removes it, and if neither holds, nothing is
 * sent. Each service call that returns an error message writes it to standard error and skips the
 * steps after it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using RalvoRia.ActionServiceReference;

namespace Finance.LedgerAccountOpening
{
	/// <summary>
	/// Every member is a string, including the date and amount, and those strings are copied into
	/// the transaction record unchanged.
	/// </summary>
	[DataContract]
	public class LedgerInfo
	{
		[DataMember]
		public string LedgerAccountId;

		[DataMember]
		public string AccountName;

		[DataMember]
		public string OpeningBalanceTransactionId;

		[DataMember]
		public string OpeningBalanceState;

		[DataMember]
		public string OpeningBalanceDate;

		[DataMember]
		public string OpeningBalanceAmount;

		[DataMember]
		public string SessionId;

		[DataMember]
		public string ServiceUrl;
	}

	class Program
	{
		private static IActionService _service;
		private static string _sessionId;

		static void Main(string[] args)
		{
			LedgerInfo ledgerInfo;
			// Throws if no argument is given, and fails to deserialize if the argument is not a
			// JSON object matching LedgerInfo.
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LedgerInfo));
				ledgerInfo = (LedgerInfo)serializer.ReadObject(ms);
			}

			_service = ActionServiceFactory.GetService(ledgerInfo.ServiceUrl);
			_sessionId = ledgerInfo.SessionId;

			// All three values must be non-empty to write a transaction. For example, a set date
			// and amount with an empty state falls through to the delete branch whenever a
			// transaction id is present.
			if (!string.IsNullOrEmpty(ledgerInfo.OpeningBalanceDate) && !string.IsNullOrEmpty(ledgerInfo.OpeningBalanceState) && !string.IsNullOrEmpty(ledgerInfo.OpeningBalanceAmount))
			{
				SetOpeningTransaction(ledgerInfo);
			}
			else if (!string.IsNullOrEmpty(ledgerInfo.OpeningBalanceTransactionId))
			{
				DeleteOpeningTransaction(ledgerInfo.LedgerAccountId, ledgerInfo.OpeningBalanceTransactionId);
			}
		}

		private static void SetOpeningTransaction(LedgerInfo ledgerInfo)
		{
			// The parsed date only formats the narration, such as "05 Mar 2021", while the Date
			// field keeps the raw string. An unparsable date throws here, before any request is
			// sent.
			DateTime date = DateTime.Parse(ledgerInfo.OpeningBalanceDate);
			// Later steps set Fields[0], Fields[2] and Fields[3] by index, so reordering this
			// array would write ids into the wrong keys.
			Record balanceTransaction = new Record
			{
				EntityName = "Finance_Transaction",
				Fields = new[]
				{
					new Field { Key = "Finance_TransactionId", Value = null },
					new Field { Key = "TransactionType", Value = "4" },
					new Field { Key = "DebitLedgerAccountId", Value = null },
					new Field { Key = "CreditLedgerAccountId", Value = null },
					new Field { Key = "Date", Value = ledgerInfo.OpeningBalanceDate },
					new Field { Key = "Reference", Value = "[Auto] Opening Balance Trans." },
					new Field { Key = "TotalAmount", Value = ledgerInfo.OpeningBalanceAmount },
					new Field { Key = "CashFlow", Value = "0" },
					new Field { Key = "CashInAmount", Value = null },
					new Field { Key = "CashOutAmount", Value = null },
					new Field { Key = "ReceivableRefundableAmount", Value = null },
					new Field { Key = "PayableRefundableAmount", Value = null },
					new Field { Key = "Narration", Value = "Opening Balance for " + ledgerInfo.AccountName + " as on " + date.ToString("dd MMM yyyy") }
				}
			};
			ActionRequest request = new ActionRequest { Input = balanceTransaction, SessionId = _sessionId };
			// Only a newly created transaction needs its id written back to the ledger account
			// afterwards.
			bool createTransaction = false;
			if (!string.IsNullOrEmpty(ledgerInfo.OpeningBalanceTransactionId))
			{
				request.ActionName = "UpdateRecord";
				balanceTransaction.Fields[0].Value = ledgerInfo.OpeningBalanceTransactionId;
			}
			else
			{
				request.ActionName = "CreateRecord";
				createTransaction = true;
			}

			// A state of exactly "1" puts the ledger account on the debit side and the fixed
			// identifier on the credit side. Any other value, including "2" or "0", swaps the two
			// sides.
			if ("1".Equals(ledgerInfo.OpeningBalanceState))
			{
				balanceTransaction.Fields[2].Value = ledgerInfo.LedgerAccountId;
				balanceTransaction.Fields[3].Value = "bcbc2ae9-6a8c-4ea6-80ce-c7a5323e15fd";
			}
			else
			{
				balanceTransaction.Fields[2].Value = "bcbc2ae9-6a8c-4ea6-80ce-c7a5323e15fd";
				balanceTransaction.Fields[3].Value = ledgerInfo.LedgerAccountId;
			}

			ActionResponse response = _service.Perform(request);
			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
			}
			else if (createTransaction)
			{
				// The request object and record are reused for the follow-up call. If Output is
				// not a string, `as` yields null and the link field is sent as null.
				balanceTransaction.EntityName = "Finance_LedgerAccount";
				balanceTransaction.Fields = new[]
				{
					new Field { Key = "Finance_LedgerAccountId", Value = ledgerInfo.LedgerAccountId },
					new Field { Key = "OpeningBalanceTransactionId", Value = response.Output as String }
				};
				request.ActionName = "UpdateRecord";
				response = _service.Perform(request);
				if (!string.IsNullOrEmpty(response.ErrorMessage))
				{
					Console.Error.Write(response.ErrorMessage);
				}
			}
		}

		/// <summary>
		/// Unlinks the transaction from the ledger account first and deletes the transaction only
		/// if that update succeeds. A failed unlink therefore leaves both records as they were.
		/// </summary>
		private static void DeleteOpeningTransaction(string ledgerAccountId, string balanceTransactionId)
		{
			Record reset = new Record
			{
				EntityName = "Finance_LedgerAccount",
				Fields = new[]
				{
					new Field { Key = "Finance_LedgerAccountId", Value = ledgerAccountId },
					new Field { Key = "OpeningBalanceTransactionId", Value = null }
				}
			};
			ActionRequest request = new ActionRequest { ActionName = "UpdateRecord", Input = reset, SessionId = _sessionId };
			ActionResponse response = _service.Perform(request);

			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
			}
			else
			{
				// The same record is repurposed with only the key field, which is all the delete
				// action receives.
				reset.EntityName = "Finance_Transaction";
				reset.Fields = new[]
				{
					new Field { Key = "Finance_TransactionId", Value = balanceTransactionId }
				};
				request.ActionName = "DeleteRecord";
				response = _service.Perform(request);
				if (!string.IsNullOrEmpty(response.ErrorMessage))
				{
					Console.Error.Write(response.ErrorMessage);
				}
			}
		}
	}
}
