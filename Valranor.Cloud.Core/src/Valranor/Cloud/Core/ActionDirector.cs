/*
 * Sets up sessions, then routes named actions and their plug-ins for each request. Connect checks
 * the caller's credential record, creates a RequestContext, writes login details to the user
 * record and may enforce an IP allow list. Direct enters an existing context and loads the action
 * record, which is cached per name. It checks the action's domain, then calls Execute. Execute
 * runs an optional validator, the before plug-ins ('<'), the action itself, the queued script and
 * directory flushes, and the after plug-ins ('>'). ThreadScope.Initialize comes before each
 * Execute call, and Disconnect or FinalizeRequest release it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Extensions;
 
namespace Valranor.Cloud.Core
{
    public class ActionDirector
    {
        /// <summary>
        /// Returns the value from RequestContext.Create, or just the client IP for the main
        /// application. Each failed check throws ArgumentException, so the user record is only
        /// updated after every credential check has passed.
        /// </summary>
        public string Connect(string clientIpAddress, Record data)
        {
            var domainName = data.GetFieldValue(FieldNames.DomainName) as string;
            if (string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException(Map.ActionDirector.Strings.DomainNameMustBeSpecified);
            }

            var applicationName = data.GetFieldValue(FieldNames.Application) as string;
            // The main application returns here, before any credential lookup, and no context is
            // created for it.
            if (string.Equals(ApplicationNames.Main, applicationName, StringComparison.OrdinalIgnoreCase))
            {
                return clientIpAddress;
            }

            // This first context has no user id. It is kept if ResolveRecord reports the record as
            // validated; otherwise it is evicted and recreated below with the resolved user id.
            var result = RequestContext.Create(domainName, string.Empty, clientIpAddress, new[] { applicationName });

            var credentialsData = RecordStore.ResolveRecord(data, out var validated);
            if (validated)
            {
                return result;
            }

            RequestContext.Evict(result);

            var userName = data.GetFieldValue(FieldNames.UserName) as string;
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException(Map.Security.Authentication.ErrorMessages.UserNameNotSpecified);
            }

            // Fields of the credential record are read by position: 0 user id, 1 the value
            // compared with the hash, 2 disabled flag, 3 allow-list flag, 4 comma-separated IP
            // list.
            var creUserName = credentialsData.Fields[1].Value as string;
            if (string.IsNullOrEmpty(creUserName))
            {
                throw new ArgumentException(Map.Security.Authentication.ErrorMessages.UserNameNotSpecifiedInCredentials);
            }

            // The hash of the supplied user name must equal field 1 exactly, using ordinal
            // comparison. A mismatch throws the same message as an empty field.
            string password = LicenseStore.ComputeHash(userName);
            if (!creUserName.Equals(password, StringComparison.Ordinal))
            {
                throw new ArgumentException(Map.Security.Authentication.ErrorMessages.UserNameNotSpecifiedInCredentials);
            }

            var disabled = Convert.ToBoolean(credentialsData.Fields[2].Value);
            if (disabled)
            {
                throw new ArgumentException(Map.Security.Authentication.ErrorMessages.AccountDisabled);
            }

            var credUserId = credentialsData.Fields[0].Value as string;
            result = RequestContext.Create(domainName, credUserId, clientIpAddress, new[] { applicationName });

            // LastLogin is stored as UTC text in PrimitiveNames.DateTimeFormat, and the single
            // sign-on id is added only when one was supplied.
            var fieldList = new List<Field>(new[]
            {
                new Field{Key = FieldNames.UserId, Value = credUserId},
                new Field{Key = FieldNames.LastLogin, Value = DateTime.UtcNow.ToString(PrimitiveNames.DateTimeFormat)},
                new Field{Key = "LastIpAddress", Value = clientIpAddress},
            });
            var ssoId = data.GetFieldValue(FieldNames.SingleSignOnId) as string;

            if (!string.IsNullOrEmpty(ssoId))
            {
                fieldList.Add(new Field {Key = FieldNames.SingleSignOnId, Value = ssoId});
            }

            var command = new Record
            {
                EntityName = Default.Entities.Users,
                Fields = fieldList.ToArray()
            };

            // The update goes through Execute with validateData false, so no validator runs, but
            // the before and after plug-ins for the update action still do.
            var updateAction = GetActionRecord(CommonActions.Names.UpdateRecord);
            ThreadScope.Initialize();
            Execute(updateAction, command, false);

            // When the current context is enabled, the IP allow list is skipped completely.
            if (RequestContext.Current.IsEnabled)
            {
                return result;
            }

            var enforceWhitelist = Convert.ToBoolean(credentialsData.Fields[3].Value);
            if (!enforceWhitelist)
            {
                return result;
            }

            var ipAddresses = new List<string>(Convert.ToString(credentialsData.Fields[4].Value).Replace(Literals.Space, string.Empty).Split(','));
            if (string.IsNullOrEmpty(clientIpAddress) || !ipAddresses.Contains(clientIpAddress))
            {
                throw new ArgumentException(string.Format(Common.Messages.AccessibilityNotGrantedFromIpAddress, clientIpAddress));
            }

            return result;
        }

        /// <summary>
        /// Releases the thread scope first, then evicts the session from RequestContext.
        /// </summary>
        public void Disconnect(string sessionId)
        {
            ThreadScope.Release();
            RequestContext.Evict(sessionId);
        }

        /// <summary>
        /// Returns whatever the action's Perform returns. The context must be entered before
        /// GetActionRecord, because the action cache is read through NamedCache.Current.
        /// </summary>
        public object Direct(string sessionId, string clientIp, string actionName, Record data)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new ArgumentException(Map.ActionDirector.Strings.InvalidSessionId);
            }

            RequestContext.Enter(sessionId, clientIp);

            var actionData = GetActionRecord(actionName);
            if (actionData == null)
            {
                throw new ArgumentException(Map.ActionDirector.Strings.InvalidActionName);
            }

            // Admin-only actions skip the domain check. Any other action needs its DomainName to
            // equal the request's EntityName, ignoring case.
            var adminOnly = Convert.ToBoolean(actionData.GetFieldValue(FieldNames.AdminOnly));

            var domain = actionData.GetFieldValue(FieldNames.DomainName) as string;
            if (!adminOnly && !string.Equals(domain, data.EntityName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(Map.Actions.ErrorMessages.DomainNameMismatch);
            }

            ThreadScope.Initialize();
            return Execute(actionData, data, true);
        }

        public void FinalizeRequest()
        {
            ThreadScope.Release();
        }

        /// <summary>
        /// The validator may replace the request, and the plug-ins and action then get the replaced
        /// record. Plug-ins are looked up by the action's Id and filtered according to its Kind.
        /// </summary>
        internal static object Execute(Record actionData, Record request, bool validateData)
        {
            var boundData = new RecordData(actionData);

            if (validateData)
            {
                var validatorName = actionData.GetFieldValue(FieldNames.Validator) as string;
                var validator = HandlerFactory.CreateHandler(validatorName, boundData);
                request = validator.Validate(request);
            }

            var beforePlugins = GetPlugInRecords(boundData.Id, '<');

            ProcessPlugIns(request, beforePlugins, boundData.Kind);

            var action = HandlerFactory.PrepareRequest(boundData);
            var retVal = action.Perform(request);

            // Queued builders and statements, then directory callbacks, are flushed after the main
            // action and before the after plug-ins are looked up.
            CommandScripts.FlushBuilders();
            CommandScripts.FlushStatements();
            DirectoryQuery.InvokeCallbacks();

            var afterPlugins = GetPlugInRecords(boundData.Id, '>');
            ProcessPlugIns(request, afterPlugins, boundData.Kind);

            return retVal;
        }

        /// <summary>
        /// The ordering string picks the filter. ProceedOnError selects ShouldExecuteBreakOnError,
        /// which adds a field-name check, and any other value uses ShouldExecute. Every plug-in
        /// gets the same request instance, and their return values are discarded.
        /// </summary>
        private static void ProcessPlugIns(Record request, IEnumerable<Record> plugins, string @ordering)
        {
            RecordFilter func;

            if (string.Equals(PlugInOrdering.ProceedOnError, ordering, StringComparison.OrdinalIgnoreCase))
            {
                func = ShouldExecuteBreakOnError;
            }
            else
            {
                func = ShouldExecute;
            }

            foreach (var plugin in plugins)
            {
                if (!func(request, plugin))
                {
                    continue;
                }

                var boundData = new RecordData(plugin);
                var action = HandlerFactory.PrepareRequest(boundData);
                action.Perform(request);
            }
        }

        /// <summary>
        /// A disabled plug-in never runs. An empty EntityName matches every entity; otherwise the
        /// name must equal the request's entity, ignoring case.
        /// </summary>
        private static bool ShouldExecute(Record data, Record action)
        {
            if (!Convert.ToBoolean(action.GetFieldValue(FieldNames.Disabled)))
            {
                var entities = action.GetFieldValue(FieldNames.EntityName) as string;
                return string.IsNullOrEmpty(entities) || string.Equals(entities, data.EntityName, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// ActionNames holds pipe-separated field names. "|Name|Email|" is trimmed to "Name|Email"
        /// and split into two names, and the plug-in runs only if the request contains either
        /// field. An empty value lets it run.
        /// </summary>
        private static bool ShouldExecuteBreakOnError(Record data, Record action)
        {
            if (ShouldExecute(data, action))
            {
                var actionName = action.GetFieldValue(FieldNames.ActionNames) as string;
                if (string.IsNullOrEmpty(actionName))
                {
                    return true;
                }

                return data.ContainsAnyField(actionName.Trim(new[] { '|' }).Split(new[] { '|' })); 
            }

            return false;
        }

        /// <summary>
        /// Returns null for an empty name. Upper-casing the key makes "save" and "SAVE" share one
        /// cache entry. Single quotes are doubled before the name is formatted into the SQL
        /// criteria.
        /// </summary>
        internal static Record GetActionRecord(string actionName)
        {
            if (string.IsNullOrEmpty(actionName))
            {
                return null;
            }

            var cacheKey = Cache.ActionKeyPrefix + actionName.ToUpperInvariant();
            if (NamedCache.Current.TryGetItem(cacheKey, out var cachedData))
            {
                return cachedData as Record;
            }

            var sql = new StringBuilder(CommonActions.SqlStringForAction);
            sql.AppendFormat(SqlTemplates.ActionNameCriteria, actionName.Replace("'", "''"));

            var retVal = DataAccess.QuerySingleRecord(
                sql, CommonActions.Entities.Actions);

            // The query result is stored under the key whether or not a record was found.
            NamedCache.Current[cacheKey] = retVal;

            return retVal;
        }

        /// <summary>
        /// The cache key joins the prefix, the action id and the event character, so before and
        /// after lists are cached separately.
        /// </summary>
        private static IEnumerable<Record> GetPlugInRecords(string plugIns, char eventType)
        {
            var cacheKey = string.Concat(Cache.PlugInKeyPrefix, plugIns, eventType);
            if (NamedCache.Current.TryGetItem(cacheKey, out var cachedData))
            {
                return cachedData as Record[];
            }

            var sql = new StringBuilder(CommonActions.SqlStringForPlugIns);
            sql.AppendFormat(SqlTemplates.PlugInNameCriteria, plugIns?.Replace("'", "''"), eventType);

            var retVal = DataAccess.QueryRecords(
                sql, CommonActions.Entities.PlugIns);

            NamedCache.Current[cacheKey] = retVal;

            return retVal;
        }

        /// <summary>
        /// Creates a context with an empty user application entry and turns on the skip-validation
        /// and deactivate-auditing flags. These go on RequestContext.Current, which is read right
        /// after Create.
        /// </summary>
        public string MainInstall(string domainName, string userId, string clientIp)
        {
            string hash = RequestContext.Create(domainName, userId, clientIp, new[] { string.Empty });

            RequestContext.Current[PrimitiveNames.SkipActionValidation] = true;
            RequestContext.Current[PrimitiveNames.DeactivateAuditing] = true;

            return hash;
        }

        public IDbCommand GetDbCommand(string connectionString)
        {
            return DataAccess.CreateCommand(connectionString);
        }

        /// <summary>
        /// The serialized request text is handed to an ActorRunner, which runs it at once on the
        /// calling thread.
        /// </summary>
        public void ProcessAsyncRequest(string asyncRequestData)
        {
            var asyncItem = new ActorRunner(asyncRequestData);
            asyncItem.Execute();
        }

        /// <summary>
        /// The shared signature of ShouldExecute and ShouldExecuteBreakOnError, which lets
        /// ProcessPlugIns pick a filter once per list.
        /// </summary>
        private delegate bool RecordFilter(Record data, Record action);
    }
}
