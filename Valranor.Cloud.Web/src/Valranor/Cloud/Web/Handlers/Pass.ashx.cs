/*
 * Handles a sign-in form post. It checks that the domain, user name and password fields are
 * present, then bundles them with the client's IP address and an optional device token into fields
 * that AuthHelper.SubmitFields sends. On success the returned output updates the user cookie. In
 * every case the result or error is written back through AuthHelper.WriteResponse.
 */
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;
using Valranor.Cloud.Render;
using Valranor.Cloud.Web.ActionServiceReference;
using Valranor.Cloud.Web.Utilities;
using System;
using System.Collections.Generic;
using System.Web;

namespace Valranor.Cloud.Web.Handlers
{
    public class Pass : IHttpHandler
    {
        /// <summary>
        /// These are the posted form field names. The keys sent onward come from Constants instead.
        /// </summary>
        const string FIELD_DOMAIN_NAME = "DomainName";
        const string FIELD_USER_NAME = "UserName";
        const string FIELD_PASSWORD = "Password";
        const string FIELD_PERMIT_IP = "PermitIP";
        const string FIELD_DEVICE_TOKEN = "DeviceToken";

        /// <summary>
        /// Reuse is allowed because the handler holds no instance state.
        /// </summary>
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            ProcessPassportRequest(AppContext.Current);
        }

        private static void ProcessPassportRequest(AppContext context)
        {
            string domainName = context.Request.Form[FIELD_DOMAIN_NAME];
            // The fields are checked in order: domain, then user, then password. Only the first
            // missing one is reported, and nothing is submitted.
            if (string.IsNullOrEmpty(domainName))
            {
                AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = Constants.ERROR_DOMAIN_NAME });
                return;
            }

            string username = context.Request.Form[FIELD_USER_NAME];
            if (string.IsNullOrEmpty(username))
            {
                AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = Constants.ERROR_USER_NAME });
                return;
            }

            string password = context.Request.Form[FIELD_PASSWORD];
            if (string.IsNullOrEmpty(password))
            {
                AuthHelper.WriteResponse(context, new ActionResponse { ErrorMessage = Constants.ERROR_PASSWORD });
                return;
            }

            // The client address comes from the connection, not from the form.
            string clientAddress = context.Request.RemoteIPAddress;
            List<Field> fields = new List<Field>
            {
                new Field { Key = Constants.FIELD_DOMAIN_NAME, Value = domainName },
                new Field { Key = Constants.FIELD_USER_NAME, Value = username },
                new Field { Key = Constants.FIELD_PASSWORD, Value = password },
                new Field { Key = Constants.FIELD_CLIENT_ADDRESS, Value = clientAddress },
            };
            string deviceToken = context.Request.Form[FIELD_DEVICE_TOKEN];
            // The token is added only when posted, so four or five fields are sent.
            if (!string.IsNullOrEmpty(deviceToken))
            {
                fields.Add(new Field { Key = Constants.FIELD_DEVICE_TOKEN, Value = deviceToken });
            }
            ActionResponse response = AuthHelper.SubmitFields(fields.ToArray());
            // A null or empty error message counts as success.
            if (string.IsNullOrEmpty(response.ErrorMessage))
            {
                // Output is read with "as", so output that is not a string reaches the cookie
                // update as null.
                AuthHelper.UpdateUserCookie(context, response.Output as string, domainName, username, null);
            }
            AuthHelper.WriteResponse(context, response);
        }
    }
}
