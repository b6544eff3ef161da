/*
 * Converts one lead record into a contact, an account and an opportunity through a remote action
 * service, driven by a JSON command-line argument. Main parses the argument, loads the lead, and
 * then runs the steps in a fixed order: contact, account, the contact-to-account link, the lead
 * update, and finally the opportunity check. The created record IDs and an error flag are kept in
 * static fields so later steps can reference what earlier steps produced, which is why that order
 * matters. Every service call carries the same session ID. Error messages returned by the service
 * are written to standard error instead of stopping the run.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using RalvoRia.ActionServiceReference;

namespace Business.ConvertLead
{
    /// <summary>
    /// Shape of the JSON passed as the first command-line argument; the three flags choose which
    /// records Main creates.
    /// </summary>
    [DataContract]
    public class LeadInfo
    {
        [DataMember]
        public bool CreateContact;
        [DataMember]
        public bool CreateAccount;
        [DataMember]
        public bool CreateOpportunity;
        /// <summary>
        /// Comma-separated list; Main accepts it only when it holds exactly one ID.
        /// </summary>
        [DataMember]
        public string LeadIds;
        [DataMember]
        public string SessionId;
        [DataMember]
        public string ServiceUrl;
    }

    class Program
    {
        /// <summary>
        /// Set once in Main before any record call; every helper sends its requests through it.
        /// </summary>
        private static IActionService _service;
        private static string _sessionId;
        /// <summary>
        /// Filled by CreateContact on success and read by CreateAccount, UpdateContact, UpdateLead
        /// and CreateOpportunity; stays null if no contact was created.
        /// </summary>
        private static string _contactRecordId;
        /// <summary>
        /// Filled by CreateAccount on success; otherwise it stays null, and the later steps send
        /// that null as is.
        /// </summary>
        private static string _accountRecordId;
        /// <summary>
        /// Set when contact or account creation returns an error; it suppresses only UpdateContact,
        /// not the lead update or the opportunity check.
        /// </summary>
        private static bool _errorFlag;

        static void Main(string[] args)
        {
            LeadInfo info;

            // The whole JSON payload arrives as the first argument and is encoded as UTF-8 bytes
            // for the deserializer.
            using (var dataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(args[0])))
            {
                var jsonSerializer = new DataContractJsonSerializer(typeof(LeadInfo));
                info = (LeadInfo)jsonSerializer.ReadObject(dataStream);
            }

            // Null or empty LeadIds ends the run with a message on standard error and no service
            // calls.
            if (string.IsNullOrEmpty(info.LeadIds))
            {
                Console.Error.Write("Please select a lead record");
                return;
            }

            // Example: "a1,b2" splits into two entries and is rejected, while "a1" gives one; a
            // trailing comma such as "a1," also yields two entries ("a1" and "") and is rejected.
            string[] leadIds = info.LeadIds.Split(',');
            if (leadIds.Length != 1)
            {
                Console.Error.Write("Please select single lead record");
                return;
            }
            string leadId = leadIds[0];

            // The service and session must be set before GetLeadRecord, the first call that uses
            // them.
            _service = ActionServiceFactory.GetService(info.ServiceUrl);
            _sessionId = info.SessionId;
            // Null covers both a service error and a lead whose status is not active.
            Record lead = GetLeadRecord(leadId);
            if (lead == null)
            {
                Console.Error.Write("Please select active lead record");
                return;
            }

            // The contact goes first so its ID is available as the account's primary contact.
            if (info.CreateContact) CreateContact(lead);
            if (info.CreateAccount) CreateAccount(lead);
            // Links the new contact to the new account only when both were requested and neither
            // creation reported an error.
            if (info.CreateAccount && info.CreateContact && (!_errorFlag)) UpdateContact();
            // Runs no matter which records were requested or whether creation failed, and stores
            // whatever IDs are held, possibly null.
            UpdateLead(leadId);
            // The opportunity comes last so it can carry the account and contact IDs set above.
            if (info.CreateOpportunity) CheckSales(lead);
        }

        /// <summary>
        /// Linear, case-insensitive search over the record's fields that returns the first match's
        /// value, or null when the key is absent, so missing lead columns become null field values
        /// downstream. Requires data.Fields to be non-null.
        /// </summary>
        private static object GetFieldValue(Record data, string fieldName)
        {
            for (int i = 0; i < data.Fields.Length; i++)
            {
                if (fieldName.Equals(data.Fields[i].Key, StringComparison.OrdinalIgnoreCase))
                    return data.Fields[i].Value;
            }
            return null;
        }

        /// <summary>
        /// Copies the lead's name, address and contact fields into a new Business_Contact with
        /// Status 1, then keeps the returned ID for the later steps.
        /// </summary>
        private static void CreateContact(Record lead)
        {
            Field[] fields = new Field[]
            {
                new Field { Key = "AddressName", Value = GetFieldValue(lead, "AddressName") },
                new Field { Key = "AddressLine1", Value = GetFieldValue(lead, "AddressLine1") },
                new Field { Key = "AddressLine2", Value = GetFieldValue(lead, "AddressLine2") },
                new Field { Key = "AddressLine3", Value = GetFieldValue(lead, "AddressLine3") },
                new Field { Key = "AddressType", Value = GetFieldValue(lead, "AddressType") },
                new Field { Key = "City", Value = GetFieldValue(lead, "City") },
                new Field { Key = "Province", Value = GetFieldValue(lead, "Province") },
                new Field { Key = "Country", Value = GetFieldValue(lead, "Country") },
                new Field { Key = "PostalCode", Value = GetFieldValue(lead, "PostalCode") },
                new Field { Key = "Email", Value = GetFieldValue(lead, "Email") },
                new Field { Key = "Phone", Value = GetFieldValue(lead, "Phone") },
                new Field { Key = "FirstName", Value = GetFieldValue(lead, "FirstName") },
                new Field { Key = "LastName", Value = GetFieldValue(lead, "LastName") },
                new Field { Key = "JobTitle", Value = GetFieldValue(lead, "JobTitle") },
                new Field { Key = "Salutation", Value = GetFieldValue(lead, "Salutation") },
                new Field { Key = "CreatedBy", Value = GetFieldValue(lead, "CreatedBy") },
                new Field { Key = "AssignedUserId", Value = GetFieldValue(lead, "AssignedUserId") },
                new Field { Key = "Status", Value = 1 },
            };

            Record contact = new Record
            {
                EntityName = "Business_Contact",
                Fields = fields
            };

            ActionRequest request = new ActionRequest
            {
                ActionName = "CreateRecord",
                Input = contact,
                SessionId = _sessionId
            };

            // Perform blocks until the service answers; an empty ErrorMessage is taken as success.
            ActionResponse response = _service.Perform(request);
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                // Output of CreateRecord is read as the new record's ID; a non-string output
                // leaves the ID null.
                _contactRecordId = response.Output as string;
            }
            else
            {
                Console.Error.Write(response.ErrorMessage);
                _errorFlag = true;
            }
        }

        /// <summary>
        /// Creates a Business_Account from the lead and links it to the contact created earlier in
        /// this run, if there is one.
        /// </summary>
        private static void CreateAccount(Record lead)
        {
            // The ?? operator skips only null, and "as string" turns non-string values into null.
            // Example: CompanyName null and ContactName "Acme" gives "Acme"; CompanyName "" stops
            // here with "" and falls through to the next check.
            string accountName = (GetFieldValue(lead, "CompanyName") as string) ??
                                 (GetFieldValue(lead, "ContactName") as string);

            // Null parts concatenate as empty text, so FirstName "Ana" with no LastName gives "Ana
            // ", which Trim turns into "Ana"; with neither name the account name is an empty
            // string.
            if (string.IsNullOrEmpty(accountName))
                accountName = (GetFieldValue(lead, "FirstName") + " " + GetFieldValue(lead, "LastName")).Trim();

            // PrimaryContactId is null when no contact was requested or its creation failed.
            Field[] fields = new Field[]
            {
                new Field { Key = "AccountName", Value = accountName },
                new Field { Key = "PrimaryContactId", Value = _contactRecordId },

                new Field { Key = "AddressName", Value = GetFieldValue(lead, "AddressName") },
                new Field { Key = "AddressLine1", Value = GetFieldValue(lead, "AddressLine1") },
                new Field { Key = "AddressLine2", Value = GetFieldValue(lead, "AddressLine2") },
                new Field { Key = "AddressLine3", Value = GetFieldValue(lead, "AddressLine3") },
                new Field { Key = "AddressType", Value = GetFieldValue(lead, "AddressType") },
                new Field { Key = "City", Value = GetFieldValue(lead, "City") },
                new Field { Key = "Province", Value = GetFieldValue(lead, "Province") },
                new Field { Key = "Country", Value = GetFieldValue(lead, "Country") },
                new Field { Key = "PostalCode", Value = GetFieldValue(lead, "PostalCode") },
                new Field { Key = "Email", Value = GetFieldValue(lead, "Email") },
                new Field { Key = "Phone", Value = GetFieldValue(lead, "Phone") },
                new Field { Key = "Description", Value = GetFieldValue(lead, "Description") },
                new Field { Key = "Website", Value = GetFieldValue(lead, "Website") },
                new Field { Key = "CreatedBy", Value = GetFieldValue(lead, "CreatedBy") },
                new Field { Key = "AssignedUserId", Value = GetFieldValue(lead, "AssignedUserId") },
                new Field { Key = "Status", Value = 1 },
            };

            Record account = new Record
            {
                EntityName = "Business_Account",
                Fields = fields
            };

            ActionRequest request = new ActionRequest
            {
                ActionName = "CreateRecord",
                Input = account,
                SessionId = _sessionId
            };

            ActionResponse response = _service.Perform(request);
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                _accountRecordId = response.Output as string;
            }
            else
            {
                Console.Error.Write(response.ErrorMessage);
                _errorFlag = true;
            }
        }

        /// <summary>
        /// Sets AccountId on the contact created in this run; Business_ContactId identifies which
        /// record UpdateRecord changes. Errors are printed but do not set the error flag.
        /// </summary>
        private static void UpdateContact()
        {
            Field[] fields = new Field[]
            {
                new Field { Key = "Business_ContactId", Value = _contactRecordId },
                new Field { Key = "AccountId", Value = _accountRecordId }
            };

            Record contact = new Record
            {
                EntityName = "Business_Contact",
                Fields = fields
            };

            ActionRequest request = new ActionRequest
            {
                ActionName = "UpdateRecord",
                Input = contact,
                SessionId = _sessionId
            };

            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
            }
        }

        /// <summary>
        /// Writes fixed Stage and Status values onto the lead, together with the account and
        /// contact IDs from this run, keyed by Business_LeadId.
        /// </summary>
        private static void UpdateLead(string leadId)
        {
            Field[] fields = new Field[]
            {
                new Field { Key = "Business_LeadId", Value = leadId },
                new Field { Key = "ExistingAccountId", Value = _accountRecordId },
                new Field { Key = "ExistingContactId", Value = _contactRecordId },
                new Field { Key = "Stage", Value = "3" },
                new Field { Key = "Status", Value = "2" },
            };

            Record lead = new Record
            {
                EntityName = "Business_Lead",
                Fields = fields
            };

            ActionRequest request = new ActionRequest
            {
                ActionName = "UpdateRecord",
                Input = lead,
                SessionId = _sessionId
            };

            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
            }
        }

        /// <summary>
        /// Creates a Sales_Opportunity from the lead's topic, budget and purchase fields, tied to
        /// the account and contact from this run; only CheckSales calls it.
        /// </summary>
        private static void CreateOpportunity(Record lead)
        {
            // The lead's EstimatedBudget column is stored under the opportunity's EstimatedAmount
            // key.
            Field[] fields = new Field[]
            {
                new Field { Key = "Topic", Value = GetFieldValue(lead, "Topic") },
                new Field { Key = "AccountId", Value = _accountRecordId },
                new Field { Key = "ContactId", Value = _contactRecordId },
                new Field { Key = "EstimatedAmount", Value = GetFieldValue(lead, "EstimatedBudget") },
                new Field { Key = "PurchaseTimeframe", Value = GetFieldValue(lead, "PurchaseTimeframe") },
                new Field { Key = "PurchaseProcess", Value = GetFieldValue(lead, "PurchaseProcess") },
                new Field { Key = "Status", Value = "1" },
                new Field { Key = "Stage", Value = "1" },
                new Field { Key = "AssignedUserId", Value = GetFieldValue(lead, "AssignedUserId") },
                new Field { Key = "Description", Value = GetFieldValue(lead, "Description") },
            };

            Record opportunity = new Record
            {
                EntityName = "Sales_Opportunity",
                Fields = fields
            };

            ActionRequest request = new ActionRequest
            {
                ActionName = "CreateRecord",
                Input = opportunity,
                SessionId = _sessionId
            };

            ActionResponse response = _service.Perform(request);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
            }
        }

        /// <summary>
        /// Looks up System_Entity rows whose SystemName equals Sales_Opportunity and creates the
        /// opportunity only if at least one row comes back, so nothing is created when that entity
        /// is absent.
        /// </summary>
        private static void CheckSales(Record lead)
        {
            Condition condition = new Condition
            {
                FieldName = "SystemName",
                Operator = ConditionOperator.Equal,
                Values = new object[] { "Sales_Opportunity" }
            };

            Filter filter = new Filter
            {
                Conditions = new Condition[] { condition }
            };

            // Columns limits the query to SystemName, and Filter carries the single equality
            // condition.
            Field[] fields = new Field[]
            {
                new Field { Key = "Columns", Value = "SystemName" },
                new Field { Key = "Filter", Value = filter }
            };

            Record table = new Record
            {
                EntityName = "System_Entity",
                Fields = fields
            };

            ActionRequest request = new ActionRequest
            {
                ActionName = "RetrieveMultipleRecords",
                Input = table,
                SessionId = _sessionId
            };

            ActionResponse response = _service.Perform(request);
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                // The performer converts array outputs into Record[], which this cast expects; any
                // other output type yields null and skips creation, as does an empty array.
                Record[] results = response.Output as Record[];
                if ((results != null) && (results.Length > 0))
                    CreateOpportunity(lead);
            }
            else
            {
                Console.Error.Write(response.ErrorMessage);
            }
        }

        /// <summary>
        /// Retrieves the listed lead columns by ID and returns the record only when its status
        /// reads "1"; otherwise it returns null.
        /// </summary>
        private static Record GetLeadRecord(string leadId)
        {
            // Status is named first in Columns, and the check below reads Fields[0], so keep
            // Status first when editing this list.
            Field[] fields = new Field[]
            {
                new Field {Key = "Business_LeadId", Value = leadId},                
                new Field { Key = "Columns", Value = "Status,Website,AddressName,AddressLine1,AddressLine2,AddressLine3,AddressType,AssignedUserId,City,CompanyName,ContactName,Country,CreatedBy,Description,Email,FirstName,LastName,JobTitle,Phone,PostalCode,Province,Salutation,Topic,EstimatedBudget,PurchaseTimeframe,PurchaseProcess" }
            };

            Record lead = new Record
            {
                EntityName = "Business_Lead",
                Fields = fields
            };

            ActionRequest request = new ActionRequest
            {
                ActionName = "RetrieveRecord",
                Input = lead,
                SessionId = _sessionId
            };

            ActionResponse response = _service.Perform(request);
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                // A successful RetrieveRecord output is cast directly to Record, which throws
                // InvalidCastException for any other type. The string Equals below matches only
                // the string "1", not a numeric 1.
                Record output = (Record)response.Output;

                // 1 = Active
                if ("1".Equals(output.Fields[0].Value))
                    return output;
            }
            else
            {
                Console.Error.Write(response.ErrorMessage);
            }
            return null;
        }

    }

}
