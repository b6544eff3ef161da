/*
 * Records a purchase-invoice finance transaction and then its stock transfer items through a
 * remote action service. Main reads a JSON TransactionInfo from the first command-line argument,
 * normalizes a few values, and sets the static service and session used by every later request.
 * CreateTransaction sends one Finance_Transaction record. Only if that returns an id does
 * CreateTransferItems fetch the invoice's product line items and create one Finance_TransferItem
 * per qualifying item. Every failure is written to standard error rather than thrown, and the run
 * carries on or stops quietly.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using RalvoRia.ActionServiceReference;

namespace FinancePurchase.RecordTransaction
{
    class Program
    {
        /// <summary>
        /// Shared by CreateRecord and CreateTransferItems, so Main must set it before either is
        /// called.
        /// </summary>
        static IActionService _service;
        static string _sessionId;

        static void Main(string[] args)
        {
            TransactionInfo transactionInfo;
            // The argument is JSON text, encoded as UTF-8 so the contract serializer can read it
            // as a stream.
            using (var stringStream = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                var serializer = new DataContractJsonSerializer(typeof(TransactionInfo));
                transactionInfo = (TransactionInfo)serializer.ReadObject(stringStream);
            }

            // Without an invoice id nothing is sent to the service; the message goes to standard
            // error and the program ends.
            if (string.IsNullOrEmpty(transactionInfo.InvoiceId))
            {
                Console.Error.Write("Please select an Invoice!");
                return;
            }

            _service = ActionServiceFactory.GetService(transactionInfo.ServiceUrl);
            _sessionId = transactionInfo.SessionId;
            // The prefixed number becomes the Reference of both the transaction and every transfer
            // item.
            transactionInfo.InvoiceNumber = "PI: " + transactionInfo.InvoiceNumber;
            // The date string gets a midnight UTC time appended, and the same value is reused as
            // TransferDate.
            transactionInfo.TransactionDate = transactionInfo.TransactionDate + "T00:00:00Z";

            //common rules to any kind of transaction
            //TransactionType, Date, Reference and PurchaseInvoiceId should come

            SetNullForEmpty(ref transactionInfo.DebitAddAmount);
            // Empty strings in these optional fields are sent as null; fields not listed here,
            // such as DebitAmount or TotalAmount, go out exactly as received.
            SetNullForEmpty(ref transactionInfo.DebitAddLedgerAccountId);

            SetNullForEmpty(ref transactionInfo.TaxPercentage);

            SetNullForEmpty(ref transactionInfo.InputTaxAmount);
            SetNullForEmpty(ref transactionInfo.InputTaxLedgerAccountId);
            SetNullForEmpty(ref transactionInfo.InputTaxAddAmount);
            SetNullForEmpty(ref transactionInfo.InputTaxAddLedgerAccountId);

            SetNullForEmpty(ref transactionInfo.CashAmount);
            SetNullForEmpty(ref transactionInfo.CashLedgerAccountId);

            SetNullForEmpty(ref transactionInfo.BankAmount);
            SetNullForEmpty(ref transactionInfo.BankLedgerAccountId);

            SetNullForEmpty(ref transactionInfo.DueAmount);
            SetNullForEmpty(ref transactionInfo.DueLedgerAccountId);

            SetNullForEmpty(ref transactionInfo.StockGroupId);

            // Holds the new transaction's id, or null when CreateRecord reported an error.
            string transferMaterialId = CreateTransaction(transactionInfo);
            //After creating transaction document
            //we have to create the transfer materials transaction

            if (!string.IsNullOrEmpty(transferMaterialId))
            {
                //When the create transaction goes success then only create transfer items
                CreateTransferItems(transactionInfo, transferMaterialId);
            }

        }

        /// <summary>
        /// A null value stays null and "" becomes null; a string of spaces has length above zero
        /// and is kept.
        /// </summary>
        private static void SetNullForEmpty(ref string field)
        {
            if (field != null && field.Length < 1)
                field = null;
        }

        /// <summary>
        /// Every value is the raw string from the input JSON except Narration, which is
        /// percent-decoded, so "%20" arrives as a space.
        /// </summary>
        private static string CreateTransaction(TransactionInfo transactionInfo)
        {
            var transactionFields = new[]
                              {
                                  new Field { Key="TransactionType", Value=transactionInfo.TransactionType },
                                  new Field { Key="Date", Value=transactionInfo.TransactionDate },
                                  new Field { Key="Reference", Value=transactionInfo.InvoiceNumber },

                  //here we are preparing the debit side

                                  new Field { Key="DebitAmount", Value=transactionInfo.DebitAmount }, //Decimal
                                  new Field { Key="DebitLedgerAccountId", Value=transactionInfo.DebitLedgerAccountId }, //Guid
                                  new Field { Key="DebitAddAmount", Value=transactionInfo.DebitAddAmount }, //Decimal
                                  new Field { Key="DebitAddLedgerAccountId", Value=transactionInfo.DebitAddLedgerAccountId }, //Guid

                  //here we are preparing tax type and tax percentage 
                                  new Field { Key="TaxType", Value=transactionInfo.TaxType }, //int TaxType enum
                                  new Field { Key="TaxPercentage", Value=transactionInfo.TaxPercentage }, //Decimal

                  //here we are preparing the input tax side

                                  new Field { Key="InputTaxAmount", Value=transactionInfo.InputTaxAmount }, //Decimal
                                  new Field { Key="InputTaxLedgerAccountId", Value=transactionInfo.InputTaxLedgerAccountId }, //Guid
                                  new Field { Key="InputTaxAddAmount", Value=transactionInfo.InputTaxAddAmount }, //Decimal
                                  new Field { Key="InputTaxAddLedgerAccountId", Value=transactionInfo.InputTaxAddLedgerAccountId }, //Guid

                  //Calculate the total amount in Screen side

                                  new Field { Key="TotalAmount", Value=transactionInfo.TotalAmount }, //Decimal

                  //here we are preparing the payment or receipt side

                                  new Field { Key="PaymentReceiptMode", Value=transactionInfo.PaymentReceiptMode }, //int PaymentReceiptMode enum

                                  new Field { Key="CashAmount", Value=transactionInfo.CashAmount }, //Decimal
                                  new Field { Key="CashLedgerAccountId", Value=transactionInfo.CashLedgerAccountId }, //Guid

                                  new Field { Key="BankAmount", Value=transactionInfo.BankAmount }, //Decimal
                                  new Field { Key="BankLedgerAccountId", Value=transactionInfo.BankLedgerAccountId }, //Guid

                                  new Field { Key="DueAmount", Value=transactionInfo.DueAmount}, //Decimal
                                  new Field { Key="DueLedgerAccountId", Value=transactionInfo.DueLedgerAccountId }, //Guid

                                  new Field {Key="CashFlow", Value=transactionInfo.CashFlow}, //int CashFlow enum
                                  new Field { Key="CashOutAmount", Value=transactionInfo.CashOutAmount }, //Decimal

                                  new Field { Key="Narration", Value=transactionInfo.Narration == null ? null : Uri.UnescapeDataString(transactionInfo.Narration) },

                                  new Field { Key="PurchaseInvoiceId", Value=transactionInfo.InvoiceId } //Guid
                              };

            // Returns the id from CreateRecord, or null on a service error.
            var inputRecord = new Record
            {
                EntityName="Finance_Transaction",
                Fields=transactionFields,
            };

            return CreateRecord(inputRecord);
        }

        /// <summary>
        /// Stops without creating anything if the line-item query fails, though the transaction
        /// created before this call remains.
        /// </summary>
        private static void CreateTransferItems(TransactionInfo transactionInfo, string transferMaterialId)
        {
            //Get Line Items of Record
            var purchaseProductCondition = new Condition
                                         {
                                             FieldName = "InvoiceId",
                                             Operator = ConditionOperator.Equal,
                                             Values = new object[] { transactionInfo.InvoiceId }
                                         };

            // The order of Columns fixes the field indices read below: 0 ProductId, 1 ProductCode,
            // 2 UnitId, 3 Quantity, 4 BaseAmount, 5 ItemType.
            var queryFields = new[]
                                {
    new Field {Key = "Columns", Value = "ProductId, ProductCode, UnitId, Quantity, BaseAmount, ItemType"},
    new Field
    {
        Key = "Filter",
        Value = new Filter
        {
            Conditions = new[] { purchaseProductCondition }
        }
    }
};

            var purchaseLineItem = new Record
            {
                EntityName = "Purchase_ProductLineItem",
                Fields = queryFields
            };

            // Uses the session id that Main stored.
            var queryLineItemRequest = new ActionRequest { ActionName = "RetrieveMultipleRecords", Input = purchaseLineItem, SessionId = _sessionId };

            var queryLineItemResponse = _service.Perform(queryLineItemRequest);

            if (!String.IsNullOrEmpty(queryLineItemResponse.ErrorMessage))
            {
                Console.Error.Write(queryLineItemResponse.ErrorMessage);
                return;
            }

            // A single record is reused for all items: fields 0 to 3 stay fixed and fields 4 to 13
            // are overwritten on each pass. This works because CreateRecord serializes the record
            // before the next pass changes it.
            var transferItemRecord = new Record
                                            {
                                                EntityName = "Finance_TransferItem",
                                                Fields = new[]
                                                              {
                    new Field{Key="TransferType", Value = "1"}, //Purchase
                    new Field{Key="TransferDate",Value = transactionInfo.TransactionDate},
                    new Field{Key="TransactionId", Value = transferMaterialId},
                    new Field{Key="Reference",Value = transactionInfo.InvoiceNumber},

                    new Field {Key="ProductId"},
                    new Field {Key="ProductCode"},
                    new Field {Key="UnitId"},
                    new Field { Key="Quantity"},
                    new Field { Key="RatePerUnit"},
                    new Field { Key="Amount"},
                    new Field { Key="PurchaseRatePerUnit"},
                    new Field { Key="PurchaseAmount"},
                    new Field { Key="ItemType"},
                    new Field { Key="StockGroupId" }
                }
                                            };

            // The cast depends on ActionServicePerformer having turned a returned object[] into
            // Record[].
            var purchaseProducts = (Record[])queryLineItemResponse.Output;

            foreach (var purchaseProduct in purchaseProducts)
            {
                int itemTypeNumber;
                // Items whose type is not numeric, or is numeric and at most 5, are kept; for
                // example "3" and "abc" pass, while "7" is skipped.
                if(!int.TryParse(purchaseProduct.Fields[5].Value as string, out itemTypeNumber) || itemTypeNumber <= 5)
                {
                    transferItemRecord.Fields[4].Value = purchaseProduct.Fields[0].Value;//product id                
                    transferItemRecord.Fields[5].Value = purchaseProduct.Fields[1].Value;//product code                
                    transferItemRecord.Fields[6].Value = purchaseProduct.Fields[2].Value;//unit id                
                    transferItemRecord.Fields[7].Value = purchaseProduct.Fields[3].Value;//quantity

                    decimal quantity = Convert.ToDecimal(purchaseProduct.Fields[3].Value);
                    // The unit rate is BaseAmount divided by Quantity, so 250 over 4 gives 62.5. A
                    // quantity of zero gives 0 instead of a division error.
                    decimal ratePerUnit = quantity != decimal.Zero ? Convert.ToDecimal(purchaseProduct.Fields[4].Value) / quantity: 0;

                    transferItemRecord.Fields[8].Value = ratePerUnit;//rate per unit
                    transferItemRecord.Fields[9].Value = purchaseProduct.Fields[4].Value;//amount

                    // The purchase rate and amount repeat the values in fields 8 and 9.
                    transferItemRecord.Fields[10].Value = ratePerUnit;//purhcase rate per unit
                    transferItemRecord.Fields[11].Value = purchaseProduct.Fields[4].Value;//purchase amount
                    transferItemRecord.Fields[12].Value = purchaseProduct.Fields[5].Value;//item type 
                    // This can be null if the input field was empty.
                    transferItemRecord.Fields[13].Value = transactionInfo.StockGroupId;//stock group

                    // The returned id is ignored; a failed item is written to standard error and
                    // the loop goes on to the next one.
                    CreateRecord(transferItemRecord);
                }
            }
        }

        /// <summary>
        /// On success it returns Output only when it is a string, and null otherwise. On error it
        /// writes the message to standard error and returns null.
        /// </summary>
        private static string CreateRecord(Record input)
        {
            var request = new ActionRequest { ActionName = "CreateRecord", Input = input, SessionId = _sessionId };

            var response = _service.Perform(request);

            if (String.IsNullOrEmpty(response.ErrorMessage))
                return response.Output as string;

            Console.Error.Write(response.ErrorMessage);
            return null;
        }
    }

    /// <summary>
    /// Every member is a string bound by name from the input JSON; a missing member stays null.
    /// </summary>
    [DataContract]
    public class TransactionInfo
    {
        [DataMember]
        public string InvoiceNumber;
        [DataMember]
        public string TransactionDate;

        [DataMember]
        public string DebitAmount;
        [DataMember]
        public string DebitLedgerAccountId;

        [DataMember]
        public string DebitAddAmount;
        [DataMember]
        public string DebitAddLedgerAccountId;

        [DataMember]
        public string TaxPercentage;

        [DataMember]
        public string TaxType;

        [DataMember]
        public string InputTaxAmount;
        [DataMember]
        public string InputTaxLedgerAccountId;

        [DataMember]
        public string InputTaxAddAmount;
        [DataMember]
        public string InputTaxAddLedgerAccountId;
        [DataMember]
        public string TotalAmount;

        [DataMember]
        public string PaymentReceiptMode;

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
        public string TransactionType;
        [DataMember]
        public string CashFlow;

        [DataMember]
        public string CashOutAmount;

        [DataMember]
        public string StockGroupId;

        [DataMember]
        public string Narration;

        [DataMember]
        public string InvoiceId;

        [DataMember]
        public string SessionId;

        [DataMember]
        public string ServiceUrl;
    }
}
