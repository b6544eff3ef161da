/*
 * Reads an ItemInfo object from JSON in the first command-line argument, connects to the service
 * and session it names, and recomputes totals through that action service. Main first refreshes
 * the ItemsTotalAmount of a transaction or transfer from the sum of its transfer items. It then
 * either recalculates the given stock item, or finds or creates a matching stock item, links it to
 * the transfer item and recalculates it. Recalculating nets received against issued quantities and
 * amounts, saves the stock item, and on success runs TransactionUtility's profit-and-loss
 * calculation. Every request uses the shared _service and _sessionId that Main sets first, and
 * errors are written to standard error, ending that branch without throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using RalvoRia.ActionServiceReference;

namespace Finance.TransferItemCalculation
{
	/// <summary>
	/// Payload that DataContractJsonSerializer fills from args[0]; members missing from the JSON
	/// stay null, and Main's IsNullOrEmpty checks treat them as absent.
	/// </summary>
	[DataContract]
	public class ItemInfo
	{
		[DataMember]
		public string TransactionId;
		[DataMember]
		public string TransferId;
		[DataMember]
		public string TransferItemId;
		[DataMember]
		public string StockItemId;
		[DataMember]
		public string ProductId;
		[DataMember]
		public string UnitId;
		[DataMember]
		public string StockGroupId;
		[DataMember]
		public string SessionId;
		[DataMember]
		public string ServiceUrl;
	}

	class Program
	{
		/// <summary>
		/// Set once in Main from ItemInfo.ServiceUrl and used by every request built in this class.
		/// </summary>
		private static IActionService _service;
		/// <summary>
		/// Copied into each ActionRequest built here and also handed to
		/// TransactionUtility.Initialize.
		/// </summary>
		private static string _sessionId;

		static void Main(string[] args)
		{
			var itemInfo = default(ItemInfo);
			// args[0] must hold the whole JSON object; it is encoded as UTF-8 bytes because the
			// serializer reads from a stream.
			using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(args[0])))
			{
				var serializer = new DataContractJsonSerializer(typeof(ItemInfo));
				itemInfo = (ItemInfo)serializer.ReadObject(stream);
			}

			_service = ActionServiceFactory.GetService(itemInfo.ServiceUrl);
			_sessionId = itemInfo.SessionId;

			// Must run before UpdateStockItem can reach CalculateProfitAndLoss, which performs the
			// requests created here.
			TransactionUtility.Initialize(_service, _sessionId);

			// TransactionId takes precedence, so when both ids are set only the transaction's
			// total is refreshed; when neither is set, no parent total changes.
			if (!string.IsNullOrEmpty(itemInfo.TransactionId))
			{
				UpdateItemsTotalAmount("Finance_Transaction", "TransactionId", itemInfo.TransactionId);
			}
			else if (!string.IsNullOrEmpty(itemInfo.TransferId))
			{
				UpdateItemsTotalAmount("Finance_TransferMaterial", "TransferId", itemInfo.TransferId);
			}

			// A known StockItemId skips the lookup; otherwise the stock item is matched by
			// product, unit and stock group, and that path also links it to TransferItemId.
			if (!string.IsNullOrEmpty(itemInfo.StockItemId))
			{
				CalculateStockItem(itemInfo.StockItemId);
			}
			else
			{
				FindStockItem(itemInfo.TransferItemId, itemInfo.ProductId, itemInfo.UnitId, itemInfo.StockGroupId);
			}
		}

		/// <summary>
		/// Sums Amount over Finance_TransferItem rows whose lookupField equals lookupValue and
		/// writes the sum to the parent record as ItemsTotalAmount, with Status set to "1". The
		/// parent key is parentEntity + "Id", so "Finance_Transaction" becomes
		/// "Finance_TransactionId".
		/// </summary>
		static void UpdateItemsTotalAmount(string parentEntity, string lookupField, string lookupValue)
		{
			var c1 = new Condition()
			{
				FieldName = lookupField,
				Operator = ConditionOperator.Equal,
				Values = new object[]
				{
					lookupValue
				}
			};

			var filter = new Filter()
			{
				Operator = FilterOperator.And,
				Conditions = new[] { c1 }
			};

			var fields = new Field[2]
			{
				new Field() { Key = "Columns", Value = "Get_Sum_Amount" },
				new Field() { Key = "Filter", Value = filter }
			};

			var input = new Record()
			{
				EntityName = "Finance_TransferItem",
				Fields = fields
			};

			var request1 = new ActionRequest()
			{
				ActionName = "RetrieveStats",
				Input = input,
				SessionId = _sessionId
			};

			var response1 = _service.Perform(request1);
			if (!string.IsNullOrEmpty(response1.ErrorMessage))
			{
				Console.Error.Write(response1.ErrorMessage);
				return;
			}

			// RetrieveStats returns a DataSheet; row 0, column 0 holds the one requested sum.
			var ds = response1.Output as DataSheet;
			if (ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0)
			{
				var sum01 = ds.Data[0][0];
				// An empty sum, as when no items match, is stored as zero instead of being parsed.
				var itemsTotalAmount = string.IsNullOrEmpty(sum01) ? decimal.Zero : decimal.Parse(sum01);

				fields = new Field[3]
				{
					new Field() { Key = parentEntity + "Id", Value = lookupValue },
					new Field() { Key = "ItemsTotalAmount", Value = itemsTotalAmount },
					new Field() { Key = "Status", Value = "1" }
				};

				var input2 = new Record()
				{
					EntityName = parentEntity,
					Fields = fields
				};

				var request2 = new ActionRequest()
				{
					ActionName = "UpdateRecord",
					Input = input2,
					SessionId = _sessionId
				};

				_service.Perform(request2);
			}
			else
			{
				Console.Error.Write("Items Sum Amount Not Available!");
			}
		}

		/// <summary>
		/// Looks for a Finance_StockItem with the same product and unit and either the same stock
		/// group or, when stockGroupId is null or empty, no stock group. If one matches, its id is
		/// linked to the transfer item; if none does, a new stock item is created.
		/// </summary>
		static void FindStockItem(string transferItemId, string productId, string transferUnitId, string stockGroupId)
		{
			var c1 = new Condition()
			{
				FieldName = "ProductId",
				Operator = ConditionOperator.Equal,
				Values = new object[] { productId }
			};
			var c2 = new Condition()
			{
				FieldName = "UnitId",
				Operator = ConditionOperator.Equal,
				Values = new object[] { transferUnitId }
			};
			// Starts as IsNull so that items without a stock group match only stock items that
			// also have none; it switches to Equal when a group is given.
			var c3 = new Condition()
			{
				FieldName = "StockGroupId",
				Operator = ConditionOperator.IsNull
			};
			if (!string.IsNullOrEmpty(stockGroupId))
			{
				c3.Operator = ConditionOperator.Equal;
				c3.Values = new object[] { stockGroupId };
			}

			var filter = new Filter()
			{
				Operator = FilterOperator.And,
				Conditions = new[] { c1, c2, c3 }
			};

			var fields = new Field[2]
			{
				new Field() { Key = "Columns", Value = "Finance_StockItemId" },
				new Field() { Key = "Filter", Value = filter }
			};

			var input = new Record()
			{
				EntityName = "Finance_StockItem",
				Fields = fields
			};

			var request1 = new ActionRequest()
			{
				ActionName = "RetrieveMultipleRecords",
				Input = input,
				SessionId = _sessionId
			};

			var response1 = _service.Perform(request1);
			if (!string.IsNullOrEmpty(response1.ErrorMessage))
			{
				Console.Error.Write(response1.ErrorMessage);
				return;
			}

			var result = response1.Output as Record[];
			if (result != null && result.Length > 0)
			{
				// Only the first match is used; its first field is the single requested
				// Finance_StockItemId column.
				var stockItemId = result[0].Fields[0].Value as string;
				SetStockItemId(transferItemId, stockItemId);
			}
			else
			{
				CreateStockItem(transferItemId, productId, transferUnitId, stockGroupId);
			}
		}

		/// <summary>
		/// Writes the stock item id onto the transfer item, and only if that update succeeds
		/// recalculates the stock item's totals.
		/// </summary>
		static void SetStockItemId(string transferItemId, string stockItemId)
		{
			var fields = new Field[2]
			{
				new Field() { Key = "Finance_TransferItemId", Value = transferItemId },
				new Field() { Key = "StockItemId", Value = stockItemId }
			};

			var input = new Record()
			{
				EntityName = "Finance_TransferItem",
				Fields = fields
			};

			var request = new ActionRequest()
			{
				ActionName = "UpdateRecord",
				Input = input,
				SessionId = _sessionId
			};

			var response = _service.Perform(request);
			if (string.IsNullOrEmpty(response.ErrorMessage))
			{
				CalculateStockItem(stockItemId);
			}
			else
			{
				Console.Error.Write(response.ErrorMessage);
			}
		}

		/// <summary>
		/// Creates a stock item with TotalQuantity "0" and a name taken from the transfer item,
		/// then links it through SetStockItemId, which also recalculates it. An empty stockGroupId
		/// is sent as null so the record matches FindStockItem's IsNull search later. The
		/// CreateRecord output is read as the new record's id.
		/// </summary>
		static void CreateStockItem(string transferItemId, string productId, string transferUnitId, string stockGroupId)
		{
			var fields = new Field[5]
			{
				new Field() { Key = "ProductId", Value = productId },
				new Field() { Key = "UnitId", Value = transferUnitId },
				new Field() { Key = "StockGroupId", Value = stockGroupId == string.Empty ? null : stockGroupId },
				new Field() { Key = "ItemName", Value = GetItemNameFrom("Finance_TransferItem", transferItemId) },
				new Field() { Key = "TotalQuantity", Value = "0" }
			};

			var input = new Record()
			{
				EntityName = "Finance_StockItem",
				Fields = fields
			};

			var request = new ActionRequest()
			{
				ActionName = "CreateRecord",
				Input = input,
				SessionId = _sessionId
			};

			var response = _service.Perform(request);
			if (string.IsNullOrEmpty(response.ErrorMessage))
			{
				var stockItemId = response.Output as string;
				SetStockItemId(transferItemId, stockItemId);
			}
			else
			{
				Console.Error.Write(response.ErrorMessage);
			}
		}

		/// <summary>
		/// Works out a stock item's position from its transfer items: quantity and purchase amount
		/// summed where TransferType is 1, minus the same sums where it is -1. For example,
		/// receipts of 10 units for 100 and issues of 4 units for 40 give quantity 6, amount 60 and
		/// average rate 10.
		/// </summary>
		static void CalculateStockItem(string stockItemId)
		{
			var c1 = new Condition()
			{
				FieldName = "TransferType",
				Operator = ConditionOperator.Equal,
				Values = new object[] { 1 }
			};
			var c2 = new Condition()
			{
				FieldName = "StockItemId",
				Operator = ConditionOperator.Equal,
				Values = new object[] { stockItemId }
			};

			var fields = new Field[2]
			{
				new Field() { Key = "Columns", Value = "Get_Sum_Quantity, Get_Sum_PurchaseAmount" },
				new Field()
				{
					Key = "Filter",
					Value = new Filter()
					{
						Conditions = new[] { c1, c2 }
					}
				}
			};

			var input = new Record()
			{
				EntityName = "Finance_TransferItem",
				Fields = fields
			};

			var request = new ActionRequest()
			{
				ActionName = "RetrieveStats",
				Input = input,
				SessionId = _sessionId
			};

			var response = _service.Perform(request);
			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
				return;
			}

			var ds = response.Output as DataSheet;
			if (ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0)
			{
				var sum01 = ds.Data[0][0];
				var sum01qty = string.IsNullOrEmpty(sum01) ? decimal.Zero : decimal.Parse(sum01);
				var sum02 = ds.Data[0][1];
				var sum02amt = string.IsNullOrEmpty(sum02) ? decimal.Zero : decimal.Parse(sum02);

				// Reuses the same request after changing the TransferType value in place, so the
				// second query differs from the first only in that value.
				c1.Values[0] = -1; response = _service.Perform(request);
				if (!string.IsNullOrEmpty(response.ErrorMessage))
				{
					Console.Error.Write(response.ErrorMessage);
					return;
				}

				ds = response.Output as DataSheet;
				if (ds != null && ds.Data != null && ds.Data.Length > 0 && ds.Data[0].Length > 0)
				{
					sum01 = ds.Data[0][0];
					var sum11qty = string.IsNullOrEmpty(sum01) ? decimal.Zero : decimal.Parse(sum01);
					sum02 = ds.Data[0][1];
					var sum11amt = string.IsNullOrEmpty(sum02) ? decimal.Zero : decimal.Parse(sum02);

					var totalQuantity = sum01qty - sum11qty;
					var totalAmount = sum02amt - sum11amt;
					// A net quantity of zero or below gives an average rate of zero instead of
					// dividing.
					var averageRate = totalQuantity > decimal.Zero ? totalAmount / totalQuantity : decimal.Zero;

					UpdateStockItem(stockItemId, totalQuantity, averageRate, totalAmount);
				}
				else
				{
					Console.Error.Write("Items Sum Issued Quantity Not Available!");
				}
			}
			else
			{
				Console.Error.Write("Items Sum Received Quantity Not Available!");
			}
		}

		/// <summary>
		/// Saves the item name, net quantity, average rate and amount on the stock item, and only
		/// after a successful update recalculates profit and loss.
		/// </summary>
		static void UpdateStockItem(string stockItemId, decimal totalQuantity, decimal averageRate, decimal totalAmount)
		{
			var fields = new Field[5]
			{
				new Field() { Key = "Finance_StockItemId", Value = stockItemId },
				new Field() { Key = "ItemName", Value = GetItemNameFrom("Finance_StockItem", stockItemId) },
				new Field() { Key = "TotalQuantity", Value = totalQuantity },
				new Field() { Key = "AverageRate", Value = averageRate },
				new Field() { Key = "TotalAmount", Value = totalAmount }
			};

			var input = new Record()
			{
				EntityName = "Finance_StockItem",
				Fields = fields
			};

			var request = new ActionRequest()
			{
				ActionName = "UpdateRecord",
				Input = input,
				SessionId = _sessionId
			};

			var response = _service.Perform(request);
			if (!string.IsNullOrEmpty(response.ErrorMessage))
			{
				Console.Error.Write(response.ErrorMessage);
			}
			else
			{
				TransactionUtility.CalculateProfitAndLoss();
			}
		}

		/// <summary>
		/// Reads the product and stock group display texts from the given record, keyed by
		/// entityName + "Id", and joins them as "product - group", or returns the product text
		/// alone when the group is null. For example, "Bolt" and "Steel" give "Bolt - Steel". If no
		/// record comes back, it returns "Unknown".
		/// </summary>
		static string GetItemNameFrom(string entityName, string recordId)
		{
			var fields = new Field[2]
			{
				new Field() { Key = entityName + "Id", Value = recordId },
				new Field() { Key = "Columns", Value = "Get_Text_ProductId,Get_Text_StockGroupId" }
			};

			var input = new Record()
			{
				EntityName = entityName,
				Fields = fields
			};

			var request = new ActionRequest()
			{
				ActionName = "RetrieveRecord",
				Input = input,
				SessionId = _sessionId
			};

			var response = _service.Perform(request);
			var record = response.Output as Record;
			return record == null
				? "Unknown"
				: record.Fields[1].Value != null 
					? record.Fields[0].Value?.ToString() + " - " + record.Fields[1].Value?.ToString()
					: (string)record.Fields[0].Value;
		}
	}
}
