/*
 * Exposes one web operation that turns an HTTP call on a domain, entity and action into an
 * ActionRequest, passes it to ActionRequestHandler, and returns the result as a JSON stream.
 * Perform merges the POST body and the query string into one key/value map and takes credentials
 * from either the Authorization header or a session header. It then follows one of two paths: a
 * two-step session creation, or a general request that may first upload a custom action assembly.
 * Before the general request is sent, the Normalise helpers replace the loosely typed "Fields" and
 * "Joins" entries with Filter and Join objects. SerialiseResponse flattens Record output into
 * dictionaries, and ReturnError builds each failure body and copies the message into an "error"
 * response header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using Valranor.Cloud.Core.Serialization;
using Valranor.Cloud.Toolkit.Query;
using Valranor.Cloud.Toolkit.Transport;
using Valranor.Cloud.Toolkit.Data;


namespace Valranor.Cloud.Services
{
	/// <summary>
	/// API web service implementation
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class ApiService : IApiService
	{
		#region Web Methods

		/// <summary>
		/// Every failure after the CORS check sets status 400 and returns through ReturnError, so
		/// callers always get a JSON error object rather than an exception.
		/// </summary>
		public Stream Perform(string domain, string entity, string action, Stream inputStream)
		{
			WebOperationContext context = WebOperationContext.Current;

			// Without an operation context there is nowhere to set status or headers, so a
			// plain-text message is returned with the default status.
			if (context == null)
			{
				Stream errorStrean = new MemoryStream(Encoding.UTF8.GetBytes("Context is null"));
				errorStrean.Position = 0;
				return errorStrean;
			}

			IncomingWebRequestContext webRequestContext = context.IncomingRequest;
			OutgoingWebResponseContext webResponseContext = context.OutgoingResponse;
			WebHeaderCollection responseHeaders = webResponseContext.Headers;

			// When ApplyCorsHeaders reports that the request is fully handled, the reply is 204
			// with an empty body and no action is run.
			if (ActionRequestHandler.ApplyCorsHeaders(webRequestContext.Method, webRequestContext.Headers, responseHeaders))
			{
				webResponseContext.StatusCode = HttpStatusCode.NoContent;
				return new MemoryStream();
			}

			// Set before any further return, so error bodies from ReturnError are also labelled as
			// JSON.
			webResponseContext.ContentType = "application/json; charset=utf-8";

			// deserialize the input
			Dictionary<string, object> requestObject = null;
			// Only POST bodies are read; other methods start from an empty map, and a body that
			// deserializes to null is treated the same way.
			if (webRequestContext.Method.Equals("POST", StringComparison.Ordinal))
			{
				string content = new StreamReader(inputStream).ReadToEnd().Trim();
				IInputDeserializer deserializer = JsonObjectSerializer.CreateDeserializerForInput(content);
				try
				{
					// Only ArgumentException is turned into a 400 here; any other failure while
					// deserializing is left to propagate.
					requestObject = (Dictionary<string, object>)deserializer.Deserialize(content);
				}
				catch (ArgumentException ex)
				{
					webResponseContext.StatusCode = HttpStatusCode.BadRequest;
					return ReturnError(responseHeaders, ex.Message);
				}
			}
			if (requestObject == null)
			{
				requestObject = new Dictionary<string, object>();
			}

			// get query string parameters
			for (int counter = 0;
				 counter < webRequestContext.UriTemplateMatch.QueryParameters.Count;
				 counter++)
			{
				// Query parameters are added after the body, so a query value replaces a body
				// value with the same key; a parameter with no name is stored under "NULL".
				string key = webRequestContext.UriTemplateMatch.QueryParameters.GetKey(counter) ?? "NULL";
				requestObject[key] = webRequestContext.UriTemplateMatch.QueryParameters[counter];
			}

			// get session ID
			string receivedSessionId = null;
			string authorization = webRequestContext.Headers["Authorization"];
			// With the token scheme, the domain and token travel as request fields and the session
			// ID stays null; otherwise the session ID comes only from the header.
			if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Whiteprint ", StringComparison.OrdinalIgnoreCase))
			{
				string accessToken = authorization.Substring("Whiteprint ".Length).Trim();
				requestObject["SchemaName"] = domain;
				requestObject["AccessToken"] = accessToken;
			}
			else
			{
				receivedSessionId = webRequestContext.Headers["x-whiteprint-sessionid"];
			}

			// if the request is to perform authentication
			if (entity.Equals("Session", StringComparison.OrdinalIgnoreCase) &&
				action.Equals("Create", StringComparison.OrdinalIgnoreCase))
			{
				// Session creation is two calls: a "Get" on the "Schema" entity for this domain,
				// whose string output becomes the session ID, then a "Create" that reuses the same
				// request object.
				Field[] fields =
				{
					new Field
					{
						Key = "SchemaName",
						Value = domain,
					},
				};

				ActionRequest actionRequest = new ActionRequest
				{
					ActionName = "Get",
					Input = new Record
					{
						EntityName = "Schema",
						Fields = fields,
					},
				};
				ActionResponse actionResponse = ActionRequestHandler.HandleRequest(actionRequest, null);
				if (!string.IsNullOrEmpty(actionResponse.ErrorMessage))
				{
					webResponseContext.StatusCode = HttpStatusCode.BadRequest;
					return ReturnError(responseHeaders, actionResponse.ErrorMessage);
				}
				// The Create call keeps the Input record, so its EntityName is still "Schema";
				// only the action name, session ID and fields change.
				actionRequest.SessionId = actionResponse.Output as string;

				actionRequest.ActionName = "Create";
				Record input = actionRequest.Input;
				requestObject["SchemaName"] = domain;
				// Every key from the body, the query string and the credentials is sent, with
				// SchemaName forced to the route domain.
				input.Fields = requestObject.Select(item => new Field
					{
						Key = item.Key,
						Value = item.Value,
					})
					.ToArray();

				actionResponse = ActionRequestHandler.HandleRequest(actionRequest, null);
				if (!string.IsNullOrEmpty(actionResponse.ErrorMessage))
				{
					webResponseContext.StatusCode = HttpStatusCode.BadRequest;
					return ReturnError(responseHeaders, actionResponse.ErrorMessage);
				}
				// The Create output is written as it stands rather than passed through the JSON
				// serializer used for other actions.
				string actionResponseString = actionResponse.Output as string;

				MemoryStream ret = new MemoryStream(Encoding.UTF8.GetBytes(actionResponseString));
				ret.Position = 0;
				return ret;
			}

			// at this point, we are going to perform actions other than authentication

			// prepare the request +
			ActionRequest request = new ActionRequest
			{
				ActionName = action,
				Input = new Record
				{
					EntityName = entity,
				},
				SessionId = receivedSessionId,
			};

			// normalise keys
			requestObject = new Dictionary<string, object>(requestObject, StringComparer.OrdinalIgnoreCase);

			// custom actions
			if (requestObject.TryGetValue("CustomActionName", out object customActionName) && (customActionName != null))
			{
				// A non-string value here throws an InvalidCastException, which is not caught.
				string customAction = (string)customActionName;

				Field[] fields;
				// Inline bytes take priority: when StoreAssembly accepts them, the upload only
				// needs the action name. If it returns false, the DllPath branch is tried before
				// giving up.
				if (requestObject.TryGetValue("DllBytes", out object dllBytes)
					&& dllBytes != null
					&& requestObject.TryGetValue("DllName", out object dllName)
					&& dllName != null
					&& PushService.StoreAssembly(customAction, (string)dllBytes, (string)dllName))
				{
					fields = new[]
					{
						new Field
						{
							Key = "CustomActionName",
							Value = customAction,
						},
					};
				}
				else if (requestObject.TryGetValue("DllPath", out object dllPath)
					&& dllPath != null)
				{
					// A path without a name still uploads, using the placeholder name
					// "DllNotFound".
					if(!requestObject.TryGetValue("DllName", out dllName))
					{
						dllName = "DllNotFound";
					}

					fields = new[]
					{
						new Field
						{
							Key = "CustomActionName",
							Value = customAction,
						},
						new Field
						{
							Key = "DllName",
							Value = dllName,
						},
						new Field
						{
							Key = "DllPath",
							Value = dllPath,
						},
					};
				}
				else
				{
					webResponseContext.StatusCode = HttpStatusCode.BadRequest;
					return ReturnError(responseHeaders, "The dll data is missing.");
				}

				// upload the DLL
				ActionRequest uploadRequest = new ActionRequest
				{
					SessionId = request.SessionId,
					ActionName = "Upload",
					Input = new Record
					{
						EntityName = "CustomAction",
						Fields = fields,
					},
				};
				ActionResponse actionResponse = ActionRequestHandler.HandleRequest(uploadRequest, null);
				if (!string.IsNullOrEmpty(actionResponse.ErrorMessage))
				{
					webResponseContext.StatusCode = HttpStatusCode.BadRequest;
					return ReturnError(responseHeaders, actionResponse.ErrorMessage);
				}
				// The upload's string output replaces the session ID used for the main request
				// that follows.
				request.SessionId = actionResponse.Output as string;

				// strip out the parts we don't want to send to the original request
				requestObject.Remove("CustomActionName");
				// The assembly keys are removed so they are not forwarded as fields of the main
				// action; keys match in any case because of the case-insensitive copy made above.
				requestObject.Remove("DllBytes");
				requestObject.Remove("DllPath");
				requestObject.Remove("DllName");
			}

			// pivot fields
			if (requestObject.TryGetValue("Fields", out object fieldsObj))
			{
				// Only a JSON object under "Fields" is converted to a Filter; any other value is
				// passed through unchanged.
				if (fieldsObj is IDictionary<string, object> iden)
				{
					NormaliseFields(requestObject, iden);
				}
			}

			// joins
			if (requestObject.TryGetValue("Joins", out fieldsObj))
			{
				// Only an array under "Joins" is converted to Join[]; any other value is passed
				// through unchanged.
				if (fieldsObj is ArrayList ja)
				{
					NormaliseJoins(requestObject, ja);
				}
			}

			// Each remaining map entry, including the converted Filter and Join[] values, becomes
			// one Field of the request.
			request.Input.Fields = requestObject.Select(item =>
					{
						Field field = new Field();
						field.Key = item.Key;
						field.Value = item.Value;
						return field;
					})
					.ToArray();

			// prepare the actual API request
			ActionResponse response = ActionRequestHandler.HandleRequest(request, null);

			// return the API response to consumer
			if (string.IsNullOrEmpty(response.ErrorMessage))
			{
				// Output is flattened by SerialiseResponse first so Records appear as plain JSON
				// objects.
				JsonObjectSerializer serialiser = new JsonObjectSerializer();
				string serialised = serialiser.Serialize(SerialiseResponse(response.Output));

				MemoryStream ret = new MemoryStream(Encoding.UTF8.GetBytes(serialised));
				ret.Position = 0;
				return ret;
			}

			webResponseContext.StatusCode = HttpStatusCode.BadRequest;
			return ReturnError(responseHeaders, response.ErrorMessage);
		}

		/// <summary>
		/// Strips characters that would break the JSON body or header. Example: Bad {"x"} becomes
		/// Bad (x} in the header and {"error":"Bad (x)"} in the body.
		/// </summary>
		static MemoryStream ReturnError(WebHeaderCollection responseHeaders, string errorMessage)
		{
			// The "}" to ")" swap is applied only to the body text, so the header can still
			// contain "}".
			errorMessage = errorMessage.Replace("{", "(").Replace("\"", "");
			responseHeaders.Add("error", errorMessage);
			MemoryStream ret = new MemoryStream(Encoding.UTF8.GetBytes("{\"error\":\"" + errorMessage.Replace("}", ")") + "\"}"));
			ret.Position = 0;
			return ret;
		}

		/// <summary>
		/// A single Record becomes a key-to-value dictionary, a Record[] becomes an ArrayList of
		/// such dictionaries, and any other output is returned unchanged.
		/// </summary>
		static object SerialiseResponse(object obj)
		{
			if (obj == null) return null;
			if (obj is Record record)
			{
				return record.Fields.ToDictionary(f => f.Key, f => f.Value);
			}

			if(obj is Record[] records)
			{
				ArrayList result = new ArrayList();
				foreach (Record rec in records)
				{
					IDictionary<string, object> objAsDict = rec.Fields.ToDictionary(f => f.Key, f => f.Value);
					result.Add(objAsDict);
				}

				return result;
			}

			return obj;
		}

		#endregion

		#region Normalisation Helper Methods

		/// <summary>
		/// Replaces the "Fields" entry of the parent map in place with a Filter; a missing Operator
		/// becomes 0, and missing Conditions or SubFilters become null.
		/// </summary>
		private static void NormaliseFields(IDictionary<string, object> parentDict,
											IDictionary<string, object> fieldsDict)
		{
			// Example: {"Operator":x,"Conditions":[{...}]} yields a Filter with that operator, a
			// one-element Conditions array and SubFilters null.
			Filter filter = new Filter
			{
				Operator = fieldsDict.TryGetValue("Operator", out object obj)
								   ? (FilterOperator)obj
								   : 0,
				Conditions = fieldsDict.TryGetValue("Conditions", out obj)
								   ? NormaliseConditions((ArrayList)obj)
								   : null,
				SubFilters = fieldsDict.TryGetValue("SubFilters", out obj)
								   ? NormaliseFilters((ArrayList)obj)
								   : null,
			};
			parentDict["Fields"] = filter;
		}

		/// <summary>
		/// Each list element must be a dictionary; missing keys default to null, false or 0, and
		/// Values is copied from the list into an object array.
		/// </summary>
		private static Condition[] NormaliseConditions(ArrayList conditionList)
		{
			Condition[] ret = new Condition[conditionList.Count];
			for (int counter = 0; counter < ret.Length; counter++)
			{
				IDictionary<string, object> conditionDict = (IDictionary<string, object>)conditionList[counter];
				ret[counter] = new Condition
				{
					FieldName = conditionDict.TryGetValue("FieldName", out object obj) ? (string)obj : null,
					IsNot = conditionDict.TryGetValue("IsNot", out obj) ? (bool)obj : false,
					Operator = conditionDict.TryGetValue("Operator", out obj) ? (ConditionOperator)obj : 0,
					ServerValue = conditionDict.TryGetValue("ServerValue", out obj) ? (ConditionServerValue)obj : 0,
					Values = conditionDict.TryGetValue("Values", out obj) ? ((ArrayList)obj).ToArray() : null,
				};
			}
			return ret;
		}

		/// <summary>
		/// Recurses through NormaliseConditions and itself, so nested SubFilters of any depth
		/// become nested Filter arrays.
		/// </summary>
		private static Filter[] NormaliseFilters(ArrayList filterList)
		{
			Filter[] ret = new Filter[filterList.Count];
			for (int counter = 0; counter < ret.Length; counter++)
			{
				IDictionary<string, object> filterDict = (IDictionary<string, object>)filterList[counter];
				ret[counter] = new Filter
				{
					Operator = filterDict.TryGetValue("Operator", out object obj) ? (FilterOperator)obj : 0,
					Conditions = filterDict.TryGetValue("Conditions", out obj) ? NormaliseConditions((ArrayList)obj) : null,
					SubFilters = filterDict.TryGetValue("SubFilters", out obj) ? NormaliseFilters((ArrayList)obj) : null,
				};
			}
			return ret;
		}

		/// <summary>
		/// Each element must be a dictionary; missing keys give operator 0 and null names.
		/// </summary>
		private static void NormaliseJoins(IDictionary<string, object> parentDict,
										   ArrayList joinList)
		{
			Join[] joins = new Join[joinList.Count];
			for (int counter = 0; counter < joins.Length; counter++)
			{
				IDictionary<string, object> joinDict = (IDictionary<string, object>)joinList[counter];
				joins[counter] = new Join
				{
					Operator = joinDict.TryGetValue("Operator", out object obj) ? (JoinOperator)obj : 0,
					ToAlias = joinDict.TryGetValue("ToAlias", out obj) ? (string)obj : null,
					ToEntity = joinDict.TryGetValue("ToEntity", out obj) ? (string)obj : null,
					ToField = joinDict.TryGetValue("ToField", out obj) ? (string)obj : null,
					FromField = joinDict.TryGetValue("FromField", out obj) ? (string)obj : null,
				};
			}
			// The Join[] replaces the raw list under the same key, so the later field mapping
			// sends typed joins.
			parentDict["Joins"] = joins;
		}
		#endregion
	}
}
