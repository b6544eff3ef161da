/*
 * Serves the page where a user is created for a domain that has just been installed. A GET
 * prefills the form with the domain's email address. A POST uses the SystemInstaller stored by the
 * registration steps to create the user and an entitlement, then clears the installer cookies and
 * redirects to sign-in. On failure, or when the installer is missing, the form is written again
 * with the posted values minus the confirmation password and followed by a message block. The
 * script and style list is built once in the static constructor.
 */
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Install;
using Valranor.Cloud.WebInstall.Properties;
using Valranor.Cloud.WebInstall.Utilities;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net.Mail;
using System.Web;
using System.Web.SessionState;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.WebInstall.Handlers
{
    /// <summary> The Worker for Register User
    /// </summary>
    public class RegisterUser : IHttpHandler
    {
        #region Protecteds...

        private static readonly string SignInUrl;
        private static readonly string[] Head;

        static RegisterUser()
        {
            // When this setting is empty, the redirect target is built from the request's own
            // scheme, host and port.
            SignInUrl = ConfigurationManager.AppSettings["dll6nk"];

            string[] script =
            {
                "SalesPages/Scripts/Constants.js",
                "SalesPages/Scripts/InstallSystem.js",
                "SalesPages/Scripts/Tools/Extensions.js",
                "SalesPages/Scripts/Tools/Modal.js",
                "SalesPages/Scripts/Tools/Security.js",
                "SalesPages/Styles/Site.css",
                "SalesPages/Styles/Tools/Extensions.css",
                "SalesPages/Styles/Tools/Modal.css",
                "SalesPages/Styles/Tools/RegisterSystem.css",
                "Scripts/jquery-3.3.1.min.js",
                "Scripts/Validator.js",
                "Scripts/Constants.js"
            };

            // Shared by all requests and passed to HtmlHelper.IncludeFiles for every page.
            Head = script;
        }

        #endregion

        #region IHttpHandler Members

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            ExecuteRequest(AppContext.Current);
        }

        #endregion

        private static void ExecuteRequest(AppContext context)
        {
            bool isPost = "POST".Equals(context.Request.HttpMethod, StringComparison.Ordinal);

            var form = new NameValueCollection();
            string message = null;
            DomainInfo domain = InstallHelper.GetDomainInfo(context);
            if (domain == null)
            {
                // On a GET this message is set but never shown, because the message block is
                // written only for POST.
                message = "This domain is not registered for installation.";
            }
            else if (!isPost)
            {
                // On GET the email field is prefilled with the address stored for the domain.
                form.Add("emailid", domain.EmailId);
            }
            else
            {
                SystemInstaller installer = InstallHelper.GetSystemInstaller(context);
                if (installer == null)
                {
                    message = "The system installer is not available.";
                }
                else if (SendConfirmationEmail(installer.ExtensionInstaller, domain, context.Request.Form, out message))
                {
                    InstallHelper.ClearInstallerCookies(context);

                    // The domain name is appended directly to either target, so a configured
                    // SignInUrl has to supply any query key that comes before it; the default
                    // gives "/Login.aspx?domain=<name>&message=UserCreated" on the request's
                    // authority.
                    context.Response.Redirect(
                        (String.IsNullOrEmpty(SignInUrl)
                            ? context.Request.Url.GetLeftPart(UriPartial.Authority) + "/Login.aspx?domain="
                            : SignInUrl) + domain.DomainName + "&message=UserCreated");
                    // The return keeps the form from being written after the redirect.
                    return;
                }

                // The posted values are echoed back so the user can correct them; confirmpassword
                // is removed so that field comes back empty.
                form.Add(context.Request.Form);
                form.Remove("confirmpassword");
            }

            context.Response.Write("<!DOCTYPE html >");
            context.Response.Write("<html class='install-layout'><head>");
            context.Response.Write("<title>{0}</title>", Resources.TitleRegisterUser);
            context.Response.Write("<meta name='description' content='{0}' />", Resources.HeadMetaDescriptionText);
            context.Response.Write(HtmlHelper.IncludeFiles(Head));
            context.Response.Write("<meta name='viewport' content='{0}' />", "width=device-width, initial-scale=1.0");

            context.Response.Write("<div id='{1}' class='modal' data-action='{0}' title='{2}'></div>",
                "register-user", "dlgModal", Resources.TitleRegisterUserDialog);

            context.Response.Write("</head><body><main class='h-100 w-100 form-signin'><form method='post' onsubmit='return validate()'>");

            context.Response.Write(
                "<label for='emailid'>{0}</label><input type='email' id='emailid' name='emailid' />" +
                "<label for='phonenumber'>{1}</label><input type='tel' id='phonenumber' name='phonenumber' />" +
                "<label for='fullname'>{2}</label><input type='text' id='fullname' name='fullname' />",
                Resources.LabelEmailAddress, Resources.LabelPhoneNumber, Resources.LabelFullName);

            context.Response.Write(
                "<label for='username'>{0}</label><input type='text' id='username' name='username' />" +
                "<label for='pwd'>{1}</label><input type='password' id='pwd' name='pwd' />" +
                "<label for='confirmpassword'>{2}</label><input type='password' id='confirmpassword' name='confirmpassword' />" +
                "<button type='submit' class='btn btn-success'>{3}</button>",
                new object[]
                {
                    Resources.LabelUserName,
                    Resources.LabelPassword,
                    Resources.LabelConfirmPassword,
                    Resources.LabelSubmit
                });

            // The collected values go to HtmlHelper.FormValuesScript to refill the fields.
            context.Response.Write(HtmlHelper.FormValuesScript(form));

            if (isPost)
            {
                context.Response.Write(HtmlHelper.MessageBlock(message));
            }

            context.Response.Write("</form></main></body></html>");
        }

        /// <summary>
        /// Creates the user from the posted fields. An SmtpException is only logged and counts as
        /// success, so processing goes on to the entitlement. Any other exception is logged and its
        /// message is returned with false. CreateEntitlement is outside the try block, so its
        /// exceptions propagate to the caller.
        /// </summary>
        private static bool SendConfirmationEmail(ExtensionInstaller installer, DomainInfo domain, NameValueCollection form, out string message)
        {
            try
            {
                installer.CreateUser(domain.UserId, form["username"], form["pwd"], form["fullname"], form["emailid"], form["phonenumber"]);
            }
            catch (SmtpException ex)
            {
                ErrorLogger.LogError(ex);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(ex);
                message = ex.Message;
                return false;
            }

            installer.CreateEntitlement("BusinessAdministrator", form["accounttype"], form["plan"], form["coupon"]);

            message = null;
            return true;
        }
    }
}
