/*
 * Answers data queries named by the "table" and "action" query-string values and writes the result
 * as an ActionResponse. The handler turns off caching and rejects requests missing either value.
 * The reserved table "fetchall" is answered at once from values AuthHelper resolves for the
 * session user. Any other table first has its schema loaded with a GetSchema request and must have
 * an Id column. The same record and actionRequest objects are then refilled for FetchOne,
 * FetchGroup, FetchFilter or FetchWhere, run through AuthHelper.PerformAction, and the response is
 * written back.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Web.ActionServiceReference;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Web.Handlers
{
    public class Data : IHttpHandler
    {

        /// <summary>
        /// Query-string keys; the literal "groupBy" and "filter" strings used as Field keys further
        /// down are separate from these constants.
        /// </summary>
        const string columns = "columns";
        const string sn = "sn";
        const string groupBy = "groupBy";
        const string filter = "filter";

        /// <summary>
        /// Reuse is possible because the handler keeps no per-request state in fields; everything
        /// is read through AppContext.Current inside ProcessRequest.
        /// </summary>
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            var appContext = AppContext.Current;

            var appResponse = appContext.Response;
            // No caching and a zero max age, so each request fetches current data rather than a
            // stored copy.
            appResponse.SetCacheControl(HttpCacheability.NoCache, TimeSpan.Zero);

            var requestQuery = appContext.Request.QueryString;

            var table = requestQuery["table"];
            if (string.IsNullOrEmpty(table))
            {
                AuthHelper.WriteResponse(appContext, new ActionResponse()
                    { ErrorMessage = "Parameter 'table' is missing." });
                return;
            }
            
            var action = requestQuery["action"];

            if (string.IsNullOrEmpty(action))
            {
                AuthHelper.WriteResponse(appContext, new ActionResponse()
                    { ErrorMessage = "Parameter 'action' is missing." });
                return;
            }

            // The match is ordinal and case-sensitive, so "FetchAll" would instead be looked up as
            // an ordinary table; "fetchall" never reaches the schema lookup.
            if ("fetchall".Equals(table, StringComparison.Ordinal))
            {
                List<string> output = new List<string>();

                // Null when the item is absent or not a string; it is passed unchanged to every
                // resolver below.
                var sessionUserId = appContext.Items["userId"] as string;

                // An action not listed here adds nothing, so the reply carries an empty Output
                // array rather than an error.
                switch (action)
                {
                    // Output holds two entries in fixed order: the value from ResolveAt first,
                    // then the one from ResolvePercent.
                    case "View_PrimaryContact":

                        string lastName = AuthHelper.ResolveAt(appContext, sessionUserId);
                        
                        output.Add(lastName);

                        string primaryEmail = AuthHelper.ResolvePercent(appContext, sessionUserId);
                        
                        output.Add(primaryEmail);

                        break;

                    case "Cont_Email":

                        string[] emails = AuthHelper.ResolveCaret(appContext, sessionUserId)
                            .Split('|');

                        foreach (string email in emails)
                        {
                            if (!string.IsNullOrEmpty(email))
                            {
                                output.Add(email);
                            }
                        }

                        break;

                    case "Cont_Phone":

                        string[] phoneNumbers = AuthHelper.ResolvePlus(appContext, sessionUserId)
                            .Split('|');

                        foreach (string phoneNumber in phoneNumbers)
                        {
                            if (!string.IsNullOrEmpty(phoneNumber))
                            {
                                output.Add(phoneNumber);
                            }
                        }

                        break;

                    case "Cont_Address":

                        // A single value is added as is, with no splitting or empty check, unlike
                        // the email and phone cases.
                        string address = AuthHelper.ResolveQuestion(appContext, sessionUserId);

                        output.Add(address);

                        break;

                    case "Cont_Contact":

                        string contactEmail = AuthHelper.ResolveHash(appContext, sessionUserId);

                        output.Add(contactEmail);

                        break;
                }

                // Reached for every fetchall action, including unmatched ones.
                AuthHelper.WriteResponse(appContext, new ActionResponse()
                    { Output = output.ToArray() });

                return;
            }

            var record = new Record()
            {
                EntityName = table
            };
            
            // The record carries only EntityName here; both objects are mutated and sent again for
            // the actual fetch.
            var actionRequest = new ActionRequest()
            {
                ActionName = "GetSchema",  
                Input =  record
            };

            var dataSheet = AuthHelper.LoadDataSheet("entity", table, appContext, actionRequest);
                

            // The second schema entry is read as the list of column names and checked for "Id".
            List<string> schema = new List<string>(dataSheet.Schema[1]);

            // FetchOne below looks up rows by "<table>.Id", so a table without Id is refused
            // before any fetch.
            if (!schema.Contains("Id"))
            {
                AuthHelper.WriteResponse(appContext, new ActionResponse()
                    { ErrorMessage = "A column 'Id' is missing in table " + table });

                return;
            }

            var serialNumber = requestQuery[sn];
            var groupByColumn = requestQuery[groupBy];
            var filterColumn = requestQuery[filter];
            var params_Str = requestQuery["params"];

            // Only the first present option is used, in the order sn, groupBy, filter, then the
            // where fallback; for example table=orders&sn=5&groupBy=City gives FetchOne with
            // orders.Id=5 and ignores groupBy.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                record.Fields = new Field[]
                {
                    new Field()
                    {
                        Key = "select",
                        Value = action
                    },
                    new Field()
                    {
                        Key = $"{table}.Id",
                        Value = serialNumber
                    }
                };

                actionRequest.ActionName = "FetchOne";
            }
            else if (!string.IsNullOrEmpty(groupByColumn))
            {
                record.Fields = new Field[]
                {
                    new Field()
                    {
                        Key = "select",
                        Value = action
                    },
                    new Field()
                    {
                        Key = "groupBy",
                        Value = groupByColumn
                    }
                };

                actionRequest.ActionName = "FetchGroup";
            }
            else if (!string.IsNullOrEmpty(filterColumn))
            {
                // The params string becomes a Filter only when it is non-empty; otherwise the
                // filter field carries null.
                Filter paramsFilter = string.IsNullOrEmpty(params_Str)
                    ? null
                    : QueryStringParser.BuildFilter(params_Str);

                // Query-string lookups are case-insensitive, so the "Params" entry receives the
                // same raw string that was parsed into paramsFilter; keys absent from the request
                // give null values.
                record.Fields = new Field[]
                {
                    new Field()
                    {
                        Key = "select",
                        Value = action
                    },
                    new Field()
                    {
                        Key = "filter.columnName",
                        Value = filterColumn
                    },
                    new Field()
                    {
                        Key = "filter",
                        Value = paramsFilter
                    },
                    new Field()
                    {
                        Key = "IsCount",
                        Value = requestQuery["IsCount"]
                    },
                    new Field()
                    {
                        Key = "IsAverage",
                        Value = requestQuery["IsAverage"]
                    },
                    new Field()
                    {
                        Key = "Params",
                        Value = requestQuery["Params"]
                    },
                    new Field()
                    {
                        Key = "columnList",
                        Value = requestQuery["columnList"]
                    },
                    new Field()
                    {
                        Key = "orderBy",
                        Value = requestQuery["orderBy"]
                    }
                };

                actionRequest.ActionName = "FetchFilter";
            }
            else
            {
                Filter whereFilter = string.IsNullOrEmpty(params_Str)
                    ? null
                    : QueryStringParser.BuildFilter(params_Str);
                string isCount = requestQuery["IsCount"];
                string isAverage = requestQuery["IsAverage"];
                string condition = requestQuery["where"];

                // In this branch action is a comma-separated column list; for action "Name,Age"
                // the first column is "Name".
                string[] columnNames = action.Split(',');
                string firstColumn = columnNames[0];
                // Only a null groupBy falls back to the first column; an empty "groupBy=" also
                // reaches this branch and leaves columnName empty.
                string columnName = requestQuery[groupBy] ?? firstColumn;

                if (condition != null)
                {
                    // The condition is parsed against the requested column names; when it names no
                    // field, it applies to the first column.
                    var pFilter = QueryStringParser.ParseCondition(condition, columnNames);

                    if (string.IsNullOrEmpty(pFilter.FieldName))
                    {
                        pFilter.FieldName = firstColumn;
                    }

                    Filter filter2 = new Filter()
                    {
                        Operator = FilterOperator.And,
                        Conditions = new[] { pFilter }
                    };

                    // With params and where both given, the result is an AND of the params filter
                    // and a one-condition AND filter; with where alone, just the latter.
                    if (whereFilter != null)
                    {
                        Filter filter1 = new Filter()
                        {
                            Operator = FilterOperator.And,
                            SubFilters = new[] { whereFilter, filter2 }
                        };
                        whereFilter = filter1;
                    }
                    else
                    {
                        whereFilter = filter2;
                    }
                }
                
                record.Fields = new Field[]
                {
                    new Field()
                    {
                        // "columnName" gets the whole comma-separated action string, while
                        // "columnList" below gets the single column chosen above.
                        Key = "columnName",
                        Value = action
                    },
                    new Field()
                    {
                        Key = "filter",
                        Value = whereFilter
                    },
                    new Field()
                    {
                        Key = "IsCount",
                        Value = isCount
                    },
                    new Field()
                    {
                        Key = "IsAverage",
                        Value = isAverage
                    },
                    new Field()
                    {
                        Key = "columnList",
                        Value = columnName
                    }
                };

                actionRequest.ActionName = "FetchWhere";
            }

            // The response from PerformAction is written unchanged, whatever it contains.
            var actionResponse = AuthHelper.PerformAction(appContext, actionRequest);

            AuthHelper.WriteResponse(appContext, actionResponse);
        }
    }
}
