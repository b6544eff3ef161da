/*
 * Keeps one reusable RetrieveStats request and one UpdateRecord request bound to a service and
 * session, and recomputes ledger balances from sums of transaction entries. Initialize must be
 * called first. Each method replaces the shared requests' Input before performing them, so calls
 * must not overlap. CalculateProfitAndLoss sums entries for account types "3" and "4", gets the
 * stock balance through CalculateStockItemsBalance, and passes the combined figure to
 * CalculateLedgerBalance, which adds debit minus credit and stores the result on a ledger account.
 */
using System;
using RalvoRia.ActionServiceReference;

namespace Finance.TransferItemCalculation
{
	static class TransactionUtility
	{
		/// <summary>
		/// Assigned in Initialize together with the two requests; stays null until then.
		/// </summary>
		private static IActionService _service;
		/// <summary>
		/// Each query overwrites this request's Input, so an input set by an earlier call does not
		/// survive the next one.
		/// </summary>
		private static ActionRequest _statRequest;
		private static ActionRequest _updateRequest;

		public static void Initialize(IActionService service, string sessionId)
		{
			_service = service;
			_statRequest = new ActionRequest() { ActionName = "RetrieveStats", SessionId = sessionId };
			_updateRequest = new ActionRequest() { ActionName = "UpdateRecord", SessionId = sessionId };
		}

		public static void CalculateProfitAndLoss()
		{
			var c1 = new Condition()
			{
				FieldName = "AccountType",
				Operator = ConditionOperator.Equal,
				Values = new object[] { "3" }
			};

			_statRequest.Input = new Record()
			{
				EntityName = "Finance_TransactionEntry",
				Fields = new Field[2]
				{
					new Field() { Key = "Columns", Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount" },
					new Field()
					{
						Key = "Filter",
						Value = new Filter()
						{
							Conditions = new[] { c1 }
						}
					}
				}
			};

			var response = _service.Perform(_statRequest);
			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
				return;
			}

			var ds = response.Output as DataSheet;
			if (ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0)
			{
				var sum01 = ds.Data[0][0];
				var sum01amt = string.IsNullOrEmpty(sum01) ? decimal.Zero : decimal.Parse(sum01);
				var sum02 = ds.Data[0][1];
				var sum02amt = string.IsNullOrEmpty(sum02) ? decimal.Zero : decimal.Parse(sum02);

				// Changes the condition already attached to _statRequest, so the same request now
				// queries account type "4".
				c1.Values[0] = "4"; response = _service.Perform(_statRequest);
				if (!string.IsNullOrEmpty(response.ErrorMessage))
				{
					Console.Error.Write(response.ErrorMessage);
					return;
				}

				ds = response.Output as DataSheet;
				if (ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0)
				{
					sum01 = ds.Data[0][0];
					var sum11amt = string.IsNullOrEmpty(sum01) ? decimal.Zero : decimal.Parse(sum01);
					sum02 = ds.Data[0][1];
					var sum12amt = string.IsNullOrEmpty(sum02) ? decimal.Zero : decimal.Parse(sum02);

					// Income is credit minus debit for type "3", and expense is debit minus credit
					// for type "4". For example, credits 500 and debits 100 give income 400, and
					// debits 300 with credits 50 give expense 250.
					var income = sum02amt - sum01amt;
					var expense = sum11amt - sum12amt;

					// Runs only after both sums succeed; a null result from any failure inside
					// skips the ledger update.
					var stockItemsBalance = CalculateStockItemsBalance();
					if (stockItemsBalance != null)
					{
						// The negated total is added to that ledger's debit-minus-credit sum: with
						// income 400, stock balance 60 and expense 250 it adds -210.
						CalculateLedgerBalance(
							ledgerAccountId: "f57fb425-92fe-46b6-8cb4-6cce6aad4ecd",
							addToBalance: -(income + stockItemsBalance.Value - expense));
					}
				}
				else
				{
					Console.Error.Write("Entry Sum Expense Total Not Available!");
				}
			}
			else
			{
				Console.Error.Write("Entry Sum Income Total Not Available!");
			}
		}

		/// <summary>
		/// Sums TotalAmount over all stock items, adds it to the entry balance of a fixed ledger
		/// account, saves that balance, and returns it, or null if any step fails.
		/// </summary>
		private static decimal? CalculateStockItemsBalance()
		{
			_statRequest.Input = new Record()
			{
				EntityName = "Finance_StockItem",
				Fields = new Field[1]
				{
					new Field() { Key = "Columns", Value = "Get_Sum_TotalAmount" }
				}
			};

			var response = _service.Perform(_statRequest);
			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
				return null;
			}

			var ds = response.Output as DataSheet;
			if (ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0)
			{
				var sum01 = ds.Data[0][0];
				var stockItemBalance = string.IsNullOrEmpty(sum01) ? decimal.Zero : decimal.Parse(sum01);

				return CalculateLedgerBalance("3846713c-6755-4245-80f1-d172f8278030", stockItemBalance);
			}
			else
			{
				Console.Error.Write("Stock Items Sum Total Amount Not Available!");
				return null;
			}
		}

		/// <summary>
		/// The balance is the debit sum minus the credit sum plus addToBalance for entries on
		/// ledgerAccountId, for example 1000 - 400 + 60 = 660; it is saved to the ledger account
		/// and returned. Null means the query failed; the return value does not show whether the
		/// save succeeded.
		/// </summary>
		public static decimal? CalculateLedgerBalance(string ledgerAccountId, decimal addToBalance)
		{
			var c1 = new Condition()
			{
				FieldName = "LedgerAccountId",
				Operator = ConditionOperator.Equal,
				Values = new object[] { ledgerAccountId }
			};

			_statRequest.Input = new Record()
			{
				EntityName = "Finance_TransactionEntry",
				Fields = new Field[2]
				{
					new Field() { Key = "Columns", Value = "Get_Sum_DebitAmount,Get_Sum_CreditAmount" },
					new Field()
					{
						Key = "Filter",
						Value = new Filter()
						{
							Conditions = new[] { c1 }
						}
					}
				}
			};

			var response = _service.Perform(_statRequest);
			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
				return null;
			}

			var ds = response.Output as DataSheet;
			if (ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0)
			{
				var sum01 = ds.Data[0][0];
				var sum01amt = string.IsNullOrEmpty(sum01) ? decimal.Zero : decimal.Parse(sum01);
				var sum02 = ds.Data[0][1];
				var sum02amt = string.IsNullOrEmpty(sum02) ? decimal.Zero : decimal.Parse(sum02);

				var currentBalance = sum01amt - sum02amt + addToBalance;
				UpdateLeadgerAccount(ledgerAccountId, currentBalance);
				return currentBalance;
			}
			else
			{
				Console.Error.Write("Entry Sum Amount Details Not Available!");
				return null;
			}
		}

		/// <summary>
		/// A failed update is only written to standard error; the caller has already received the
		/// balance.
		/// </summary>
		private static void UpdateLeadgerAccount(string ledgerAccountId, decimal currentBalance)
		{
			_updateRequest.Input = new Record()
			{
				EntityName = "Finance_LedgerAccount",
				Fields = new Field[2]
				{
					new Field() { Key = "Finance_LedgerAccountId", Value = ledgerAccountId },
					new Field() { Key = "CurrentBalance", Value = currentBalance }
				}
			};

			var response = _service.Perform(_updateRequest);
			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
			}
		}
	}
}
