/*
 * Launches a marketing campaign from the command line. The first argument is a JSON object read
 * into CampaignInfo, and every remote step is one IActionService.Perform call carrying that
 * object's session id. Main first gathers the campaign's lead and contact ids from its member
 * lists. It then loads the campaign's owner, status, subject, sender details and message text into
 * static fields, taking the text from the campaign for SMS and from its template otherwise. For
 * each member it fetches the member record, fills placeholders, creates one activity and may
 * attach the merged content as a file; the campaign's Stage is set only if no step flagged
 * _hasErrorOccurred.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using RalvoRia.ActionServiceReference;
using FMCore = RalvoRia.ActionServiceReference;

namespace Marketing.LaunchCampaign
{
    /// <summary>
    /// Shape of the JSON passed as the first command-line argument; the serializer maps members by
    /// these names, and a member absent from the JSON stays null.
    /// </summary>
    [DataContract]
    public class CampaignInfo
    {
        [DataMember]
        public string CampaignId;
        [DataMember]
        public string CampaignType;
        [DataMember]
        public string ChannelType;
        [DataMember]
        public string SessionId;
        [DataMember]
        public string ServiceUrl;
    }

    class Program
    {
        /// <summary>
        /// Contact ids gathered by SetCampaignMemberList; AddToList keeps each id once, so a
        /// contact on two of the campaign's lists gets one activity.
        /// </summary>
        private static readonly List<string> _contactIds = new List<string>();
        /// <summary>
        /// Lead ids, kept apart from contacts because each kind is passed to CreateActivity with
        /// its own member type id.
        /// </summary>
        private static readonly List<string> _leadIds = new List<string>();
        private static readonly Regex _getFieldPlaceHolders = new Regex(@"\(@([a-z]|[A-Z])([a-z]|[A-Z]|[0-9]|_)*\)");
        /// <summary>
        /// Set once in Main from the campaign's ServiceUrl before any other method runs; every
        /// request below goes through it.
        /// </summary>
        private static IActionService _service;
        private static string _sessionId;
        private static string _channelType;
        /// <summary>
        /// This field and those below it are filled by SetCampaignDetails and SetTemplateDetails
        /// before CreateActivity reads them; any may stay null if the service returns no string for
        /// it.
        /// </summary>
        private static string _assignedUserId;
        private static string _status;
        private static string _subject;
        private static string _fromEmail;
        private static string _fromPhone;
        private static string _templateId;
        private static string _templateName;
        private static string _description;
        private static string _content;
        /// <summary>
        /// The template's output choice; CreateActivity attaches a file only for "3" (html) or "2"
        /// (pdf).
        /// </summary>
        private static string _mergeOutputTo;
        /// <summary>
        /// Set by a failed campaign lookup, member lookup or activity creation, and checked by Main
        /// to stop early. Failures in member-list, template and attachment calls are only written
        /// to standard error and leave it false.
        /// </summary>
        private static bool _hasErrorOccurred;

        static void Main(string[] args)
        {
            CampaignInfo campaignInfo;
            // args[0] must hold the whole JSON object; its UTF-8 bytes are wrapped in a stream
            // because the serializer reads from streams.
            using (var arguments = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                var deserializer = new DataContractJsonSerializer(typeof(CampaignInfo));
                campaignInfo = (CampaignInfo)deserializer.ReadObject(arguments);
            }

            if (string.IsNullOrEmpty(campaignInfo.CampaignId))
            {
                Console.Error.Write("Please select a campaign!");
                return;
            }
            // Only a CampaignType of exactly "2" gets past this ordinal check; " 2" or null fails.
            if (!"2".Equals(campaignInfo.CampaignType, StringComparison.Ordinal))
            {
                Console.Error.Write("Please select a direct marketing campaign!");
                return;
            }

            _service = ActionServiceFactory.GetService(campaignInfo.ServiceUrl);
            _sessionId = campaignInfo.SessionId;
            // An empty or missing ChannelType becomes "Task"; only "Email" and "SMS" get extra
            // fields in CreateActivity, so any other value creates activities with the base fields
            // alone.
            _channelType = !string.IsNullOrEmpty(campaignInfo.ChannelType) ? campaignInfo.ChannelType : "Task";

            // With no members there is nothing to send, so Main stops without a message and
            // without touching the campaign.
            SetCampaignMemberList(campaignInfo.CampaignId);
            if (_leadIds.Count < 1 && _contactIds.Count < 1)
            {
                return;
            }

            // Must follow the _channelType assignment, since SetCampaignDetails uses it to choose
            // between the campaign's SMS text and its template.
            SetCampaignDetails(campaignInfo.CampaignId);
            if (_hasErrorOccurred)
            {
                return;
            }

            // Each member is handled on its own; an error on one sets the flag but the loops go on
            // with the rest.
            foreach (var leadId in _leadIds)
            {
                CreateActivity(campaignInfo.CampaignId, "f1f04cd1-4bb7-4572-a6ae-d8394d9a36f2", leadId);
            }
            foreach (var contactId in _contactIds)
            {
                CreateActivity(campaignInfo.CampaignId, "05d270c2-ad67-4142-aca3-27ee3f47e9a7", contactId);
            }
            // Any failed member leaves the campaign's Stage unchanged, even though activities for
            // the other members were already created.
            if (_hasErrorOccurred)
            {
                return;
            }

            UpdateCampaignStage(campaignInfo.CampaignId);
        }

        /// <summary>
        /// Creates one activity for a member: loads the member record, merges it into subject and
        /// content, sends CreateRecord and, on success, may upload the merged content as an
        /// attachment.
        /// </summary>
        private static void CreateActivity(string campaignId, string memberType, string memberId)
        {
            // Example: member type T, member id M and campaign C give "T|M|C", which replaces
            // every (@TrackingId) in subject and content.
            var trackingId = string.Join("|", memberType, memberId, campaignId);
            var memberRecord = GetMemberRecord(memberType, memberId);
            // GetMemberRecord has already written the error and set the flag, so this member is
            // skipped.
            if (memberRecord == null)
            {
                return;
            }

            // Null or empty text yields "" without scanning; each member gets its own merged copy,
            // while _content and _subject stay unmerged for the next member.
            var content = string.IsNullOrEmpty(_content) ? "" : ProcessPlaceHolder(_content, trackingId, memberRecord);
            var subject = string.IsNullOrEmpty(_subject) ? "" : ProcessPlaceHolder(_subject, trackingId, memberRecord);

            var activityFields = new List<FMCore.Field>(new[]
                {
                    new FMCore.Field {Key = "ActivityType", Value = _channelType},
                    new FMCore.Field {Key = "RegardingType", Value = "0f74e029-c897-452a-b8ad-d2a9c652e77a"},
                    new FMCore.Field {Key = "RegardingId", Value = campaignId},
                    new FMCore.Field {Key = "Subject", Value = subject},
                    new FMCore.Field {Key = "Comments", Value = _description},
                    new FMCore.Field {Key = "Priority", Value = "1"},
                    new FMCore.Field {Key = "AssignedUserId", Value = _assignedUserId},
                    new FMCore.Field {Key = "Status", Value = _status},
                    new FMCore.Field {Key = "MemberType", Value = memberType},
                    new FMCore.Field {Key = "MemberId", Value = memberId}
                });
            // Ordinal, case-sensitive match: "email" would fall through and get no sender or body
            // fields.
            if (_channelType.Equals("Email", StringComparison.Ordinal))
            {
                activityFields.Add(new FMCore.Field { Key = "FromEmail", Value = _fromEmail });
                activityFields.Add(new FMCore.Field { Key = "EmailBody", Value = content });
                activityFields.Add(new FMCore.Field { Key = "EmailState", Value = "Send" });
            }
            else if (_channelType.Equals("SMS", StringComparison.Ordinal))
            {
                activityFields.Add(new FMCore.Field { Key = "FromPhone", Value = _fromPhone });
                activityFields.Add(new FMCore.Field { Key = "SMSMessage", Value = content });
                activityFields.Add(new FMCore.Field { Key = "SMSState", Value = "Send" });
            }

            var request = new FMCore.ActionRequest
                {
                    ActionName = "CreateRecord",
                    Input = new FMCore.Record
                        {
                            EntityName = "Business_Activity",
                            Fields = activityFields.ToArray()
                        },
                    SessionId = _sessionId
                };

            var response = _service.Perform(request);
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                // For SMS channels SetTemplateDetails is never called, so _templateName stays null
                // and no file is attached.
                if (!string.IsNullOrEmpty(_mergeOutputTo) && !string.IsNullOrEmpty(_templateName))
                {
                    // The CreateRecord Output is read as the new activity id; an Output that is
                    // not a string gives null.
                    var activityId = response.Output as string;
                    if (_mergeOutputTo.Equals("3", StringComparison.Ordinal)) //html
                    {
                        UploadAttachment(activityId, content, "html");
                    }
                    else if (_mergeOutputTo.Equals("2", StringComparison.Ordinal)) //pdf
                    {
                        UploadAttachment(activityId, content, "pdf");
                    }
                }
            }
            else
            {
                // The flag stops Main from updating the campaign stage once all members are
                // processed.
                Console.Error.Write(response.ErrorMessage);
                _hasErrorOccurred = true;
            }
        }

        /// <summary>
        /// Loads a member with all its columns in two or three calls. The same retrieveRecord
        /// object is the Input of request, so changing its entity name and fields reshapes the
        /// request before each repeated Perform.
        /// </summary>
        private static FMCore.Record GetMemberRecord(string memberType, string memberId)
        {
            var retrieveRecord = new FMCore.Record();
            retrieveRecord.EntityName = "System_Entity";
            retrieveRecord.Fields = new FMCore.Field[]
                {
                    new FMCore.Field {Key = "System_EntityId", Value = memberType},
                    new FMCore.Field {Key = "Columns", Value = "SystemName"}
                };
            var request = new FMCore.ActionRequest
                {
                    ActionName = "RetrieveRecord",
                    Input = retrieveRecord,
                    SessionId = _sessionId
                };

            var response = _service.Perform(request);
            // The first call asks System_Entity for the SystemName of the member type id; that
            // name is the entity the member is read from.
            var entityRecord = (FMCore.Record)response.Output;

            // Example: a SystemName of "X" makes the second request read entity X keyed by "XId"
            // equal to memberId, with Columns "*" for every field.
            retrieveRecord.EntityName = Convert.ToString(entityRecord.Fields[0].Value);
            retrieveRecord.Fields[0].Key = retrieveRecord.EntityName + "Id";
            retrieveRecord.Fields[0].Value = memberId;
            retrieveRecord.Fields[1].Value = "*";

            response = _service.Perform(request);
            // A missing Output, or one that is not a Record, counts as failure for this member.
            var memberRecord = response.Output as FMCore.Record;
            if (memberRecord == null)
            {
                Console.Error.Write(response.ErrorMessage);
                _hasErrorOccurred = true;
                return null;
            }
            // Keys are renamed so templates can use (@ContactName) and (@CompanyName); this match
            // ignores case, but GetFieldValue later compares keys exactly.
            for (var i = 0; i < memberRecord.Fields.Length; i++)
            {
                if ("FullName".Equals(memberRecord.Fields[i].Key, StringComparison.OrdinalIgnoreCase))
                {
                    memberRecord.Fields[i].Key = "ContactName";
                }
                else if ("AccountId".Equals(memberRecord.Fields[i].Key, StringComparison.OrdinalIgnoreCase))
                {
                    memberRecord.Fields[i].Key = "CompanyName";

                    // Reuses the request a third time to read the account's AccountName; if that
                    // returns no record or no fields, CompanyName keeps the raw AccountId value.
                    retrieveRecord.EntityName = "Business_Account";
                    retrieveRecord.Fields[0].Key = "Business_AccountId";
                    retrieveRecord.Fields[0].Value = Convert.ToString(memberRecord.Fields[i].Value);
                    retrieveRecord.Fields[1].Value = "AccountName";
                    response = _service.Perform(request);
                    var record = response.Output as FMCore.Record;
                    if (record != null && record.Fields.Length > 0)
                    {
                        memberRecord.Fields[i].Value = record.Fields[0].Value;
                    }
                }
            }
            return memberRecord;
        }

        private static string ProcessPlaceHolder(string input, string trackingId, FMCore.Record memberRecord)
        {
            var matches = _getFieldPlaceHolders.Matches(input);
            // Text without placeholders is returned exactly as given.
            if (matches.Count < 1)
            {
                return input;
            }

            var placeholders = new List<string>();
            foreach (Match match in matches)
            {
                if (!placeholders.Contains(match.Value))
                {
                    placeholders.Add(match.Value);
                }
            }

            var output = new StringBuilder(input);
            if (placeholders.Contains("(@TrackingId)"))
            {
                output.Replace("(@TrackingId)", trackingId);
                placeholders.Remove("(@TrackingId)");
            }
            foreach (var placeholder in placeholders)
            {
                // Example: "(@FirstName)" trims to "@FirstName", and Substring(1) drops the "@" to
                // give the field key "FirstName".
                var name = placeholder.Trim('(', ')').Substring(1);
                var value = Convert.ToString(GetFieldValue(memberRecord, name));
                output.Replace(placeholder, value);
            }
            // Last, "(@@" becomes "(@", so (@@Name) in a template comes out as the literal text
            // (@Name), never filled from the record.
            return output.Replace("(@@", "(@").ToString();
        }

        /// <summary>
        /// Linear search with exact, case-sensitive key comparison; returns the first matching
        /// field's value, or null when none matches.
        /// </summary>
        public static object GetFieldValue(FMCore.Record data, string fieldName)
        {
            for (var i = 0; i < data.Fields.Length; i++)
            {
                if (data.Fields[i].Key == fieldName)
                {
                    return data.Fields[i].Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Attaches content to the activity as a file named from the template, e.g. template name
        /// "Offer" with "pdf" gives "Offer.pdf"; the text is sent as UTF-8 bytes, and for pdf the
        /// request also carries ConvertTo "PDF".
        /// </summary>
        private static void UploadAttachment(string activityId, string content, string extension)
        {
            var activityFields = new List<FMCore.Field>(new[]
                {
                    new FMCore.Field {Key = "Business_ActivityId", Value = activityId},
                    new FMCore.Field {Key = "FileName", Value = _templateName + "." + extension},
                    new FMCore.Field {Key = "FileData", Value = Encoding.UTF8.GetBytes(content)}
                });
            if (extension.Equals("pdf", StringComparison.Ordinal))
            {
                activityFields.Add(new FMCore.Field {Key = "ConvertTo", Value = "PDF"});
            }

            var uploadRocordofFile = new FMCore.ActionRequest
                {
                    ActionName = "UploadAttachment",
                    Input = new FMCore.Record
                        {
                            EntityName = "Business_Activity",
                            Fields = activityFields.ToArray()
                        },
                    SessionId = _sessionId
                };
            var response = _service.Perform(uploadRocordofFile);
            // A failure here is only written to standard error; the activity stays created and the
            // campaign stage is still updated.
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
            }
        }

        /// <summary>
        /// Finds the Marketing_CampaignList rows whose FromRecordId is the campaign and, for each
        /// list id in their ToRecordId, collects that list's contacts and leads.
        /// </summary>
        private static void SetCampaignMemberList(string campaignId)
        {
            var retrieveCampaignMemberListCondition = new FMCore.Condition
                {
                    FieldName = "FromRecordId",
                    Operator = FMCore.ConditionOperator.Equal,
                    Values = new object[] { campaignId }
                };
            var retrieveCampaignMemberListCommand = new FMCore.ActionRequest
                {
                    ActionName = "RetrieveMultipleRecords",
                    Input = new FMCore.Record
                        {
                            EntityName = "Marketing_CampaignList",
                            Fields = new[]
                                {
                                    new FMCore.Field{Key="Columns", Value="ToRecordId"},
                                    new FMCore.Field{Key="Filter", Value=new FMCore.Filter { Conditions = new[] { retrieveCampaignMemberListCondition } }}
                                }
                        },
                    SessionId = _sessionId
                };
            var campaignMemberListRecords = _service.Perform(retrieveCampaignMemberListCommand);
            if (string.IsNullOrEmpty(campaignMemberListRecords.ErrorMessage))
            {
                // Each row's first field is the single requested column, ToRecordId.
                var campaignMemberLists = (FMCore.Record[])campaignMemberListRecords.Output;
                for (var i = 0; i < campaignMemberLists.Length; i++)
                {
                    var listId = Convert.ToString(campaignMemberLists[i].Fields[0].Value);
                    AddToList("Marketing_ListMemberContact", _contactIds, listId);
                    AddToList("Marketing_ListMemberLead", _leadIds, listId);
                }
            }
            else
            {
                // Nothing is collected on failure, so Main sees empty lists and stops.
                Console.Error.Write(campaignMemberListRecords.ErrorMessage);
            }
        }

        /// <summary>
        /// Adds the ToRecordId of each entityName row whose FromRecordId is listId, skipping ids
        /// already in list.
        /// </summary>
        private static void AddToList(string entityName, ICollection<string> list, string listId)
        {
            var retrieveListMemberCondition = new FMCore.Condition
                {
                    FieldName = "FromRecordId",
                    Operator = FMCore.ConditionOperator.Equal,
                    Values = new object[] {listId}
                };
            var retrieveListMemberCommand = new FMCore.ActionRequest
                {
                    ActionName = "RetrieveMultipleRecords",
                    Input = new FMCore.Record
                        {
                            EntityName = entityName,
                            Fields = new[]
                                {
                                    new FMCore.Field{Key="Columns", Value="ToRecordId"},
                                    new FMCore.Field{Key="Filter", Value=new FMCore.Filter { Conditions = new[] { retrieveListMemberCondition } }}
                                }
                        },
                    SessionId = _sessionId
                };
            var listMemberRecords = _service.Perform(retrieveListMemberCommand);
            if (string.IsNullOrEmpty(listMemberRecords.ErrorMessage))
            {
                var listMembers = (FMCore.Record[])listMemberRecords.Output;
                for (var i = 0; i < listMembers.Length; i++)
                {
                    var memberId = Convert.ToString(listMembers[i].Fields[0].Value);
                    if (!list.Contains(memberId))
                    {
                        list.Add(memberId);
                    }
                }
            }
            else
            {
                Console.Error.Write(listMemberRecords.ErrorMessage);
            }
        }

        /// <summary>
        /// Loads the campaign's settings into the static fields. Values are read by position, so
        /// the order of names in Columns must match the indexes below; a value that is not a string
        /// becomes null.
        /// </summary>
        private static void SetCampaignDetails(string campaignId)
        {
            var getRecordOfCampaign = new FMCore.ActionRequest
                {
                    ActionName = "RetrieveRecord",
                    Input = new FMCore.Record
                        {
                            EntityName = "Marketing_Campaign",
                            Fields = new[]
                                {
                                    new FMCore.Field{Key="Marketing_CampaignId", Value=campaignId},
                                    new FMCore.Field
                                        {
                                            Key = "Columns",
                                            Value = "AssignedUserId, Status, Subject, TemplateId, Description, FromEmail, FromPhone, SMSMessage"
                                        }
                                }
                        },
                    SessionId = _sessionId
                };
            var response = _service.Perform(getRecordOfCampaign);
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                var campaign = response.Output as FMCore.Record;
                if (campaign != null)
                {
                    _assignedUserId = campaign.Fields[0].Value as string;
                    _status = campaign.Fields[1].Value as string;
                    _subject = campaign.Fields[2].Value as string;
                    _templateId = campaign.Fields[3].Value as string;
                    _description = campaign.Fields[4].Value as string;
                    _fromEmail = campaign.Fields[5].Value as string;
                    _fromPhone = campaign.Fields[6].Value as string;
                    // SMS campaigns take their text from the SMSMessage column; other channels
                    // take content from the template if one is set, and otherwise keep _content
                    // null, giving activities an empty body.
                    if (_channelType.Equals("SMS", StringComparison.Ordinal))
                    {
                        _content = campaign.Fields[7].Value as string;
                    }
                    else if (!string.IsNullOrEmpty(_templateId))
                    {
                        SetTemplateDetails(_templateId);
                    }
                }
            }
            else
            {
                Console.Error.Write(response.ErrorMessage);
                _hasErrorOccurred = true;
            }
        }

        /// <summary>
        /// Reads Content, SystemName and MergeOutputTo by position into _content, _templateName and
        /// _mergeOutputTo; on error they stay null, so activities still get created but with no
        /// body or attachment.
        /// </summary>
        private static void SetTemplateDetails(string templateId)
        {
            var getRecordOfTemplate = new FMCore.ActionRequest
                {
                    ActionName = "RetrieveRecord",
                    Input = new FMCore.Record
                        {
                            EntityName = "Marketing_Template",
                            Fields = new[]
                                {
                                    new FMCore.Field {Key = "Marketing_TemplateId", Value = templateId},
                                    new FMCore.Field {Key = "Columns", Value = "Content, SystemName, MergeOutputTo"}
                                }
                        },
                    SessionId = _sessionId
                };
            var response = _service.Perform(getRecordOfTemplate);
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                var campaignTemplate = response.Output as FMCore.Record;
                if (campaignTemplate != null)
                {
                    _content = campaignTemplate.Fields[0].Value as string;
                    _templateName = campaignTemplate.Fields[1].Value as string;
                    _mergeOutputTo = campaignTemplate.Fields[2].Value as string;
                }
            }
            else
            {
                Console.Error.Write(response.ErrorMessage);
            }
        }

        /// <summary>
        /// Sets the campaign's Stage field to "3"; Main calls this only after every activity was
        /// created without a flagged error, and a failure here is only written to standard error.
        /// </summary>
        private static void UpdateCampaignStage(string campaignId)
        {
            var updateCampaign = new FMCore.ActionRequest
                {
                    ActionName = "UpdateRecord",
                    Input = new FMCore.Record
                        {
                            EntityName = "Marketing_Campaign",
                            Fields = new[]
                                {
                                    new FMCore.Field {Key = "Marketing_CampaignId", Value = campaignId},
                                    new FMCore.Field {Key = "Stage", Value = "3"}
                                }
                        },
                    SessionId = _sessionId
                };
            var response = _service.Perform(updateCampaign);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
            }
        }
    }
}
