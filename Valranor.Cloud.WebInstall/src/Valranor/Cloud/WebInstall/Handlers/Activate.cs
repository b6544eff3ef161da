/*
 * Serves the registration and activation page. A GET reads any stored user identity to prefill
 * email, phone and name, and reports an activation that has not expired. A POST checks the
 * captcha, then sends those fields with the activation code through
 * ExtensionInstaller.SetEntitlement and shows the returned message. Both paths render the same
 * HTML page, with form values replayed by a script. Configuration is read once in the static
 * constructor and shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Valranor.Cloud.WebInstall.Handlers
{
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Net;
    using System.Web.Script.Serialization;

    using Valranor.Cloud.AppBase;
    using Valranor.Cloud.Install;
    using Valranor.Cloud.WebInstall.Properties;

    /// <summary>
    ///     A handler that allows users to register and activate.
    /// </summary>
    public class Activate : IHttpHandler
    {
        /// <summary>
        ///     The data path.
        /// </summary>
        private static readonly string dataPath;

        /// <summary>
        ///     The activation server URI.
        /// </summary>
        private static readonly string activationServerUri;

        /// <summary>
        ///     The HTML elements.
        /// </summary>
        private static readonly string[] htmlElements;

        /// <summary>
        ///     Initializes static members of the <see cref="Activate" /> class.
        /// </summary>
        static Activate()
        {
            // Files included in the page head; the plugin scripts are listed after jQuery and
            // jQuery UI.
            htmlElements = new[]
                {
                   Resources.NeutralCss, ResourceFiles.jQueryCssUri, ResourceFiles.jQueryUiCssUri,
                   Resources.JQueryQtipCss, ResourceFiles.jQueryUri, ResourceFiles.jQueryMigrateUri,
                   ResourceFiles.jQueryUiUri, Resources.JQueryQtipJs, Resources.JQueryCookieJs,
                   ResourceFiles.JQueryValidateUri
                };
            // Read once per application domain; a missing data path is not raised here but makes
            // every request show the config-missing message.
            var appSettings = ConfigurationManager.AppSettings;
            dataPath = appSettings[ResourceFiles.AppDataPath];
            activationServerUri = appSettings[ResourceFiles.ActivationServerUri];
            // OR-ing adds TLS 1.1 and 1.2 to the protocols already enabled instead of replacing
            // them; the setting is process-wide.
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls11;
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
        }

        /// <summary>
        ///     Gets a value indicating whether the HTTP handler is reusable.
        /// </summary>
        public bool IsReusable => true;

        /// <summary>
        ///     Processes the specified context.
        /// </summary>
        /// <param name="context">
        ///     The context.
        /// </param>
        public void ProcessRequest(HttpContext context)
        {
            // The incoming HttpContext is not used; the request is handled through
            // AppContext.Current.
            Activate.ProcessRequest(AppContext.Current);
        }

        /// <summary>
        ///     Processes the specified app context.
        /// </summary>
        /// <param name="context">
        ///     The app context.
        /// </param>
        private static void ProcessRequest(AppContext context)
        {
            // Ordinal comparison, so the method must match the constant exactly, including case.
            var isPost = ResourceFiles.HttpMethod.Equals(context.Request.HttpMethod, StringComparison.Ordinal);
            var inputs = new NameValueCollection();
            var message = default(string);
            // Without a data path no installer is created and the form renders empty apart from
            // the error message.
            if (string.IsNullOrEmpty(Activate.dataPath))
            {
                message = Resources.AppDataPathConfigMissing;
            }
            else if (isPost)
            {
                var form = context.Request.Form;
                // After a successful check, IsValid claims the captcha in the cache, so a repost
                // with the same cookie and text fails.
                if (!Captcha.IsValid(context, form[ResourceFiles.CaptchaTextInput]))
                {
                    message = Resources.InvalidCaptchaText;
                }
                else
                {
                    var installer = new ExtensionInstaller(Activate.dataPath);
                    var serializer = new JavaScriptSerializer();
                    // Fields are packed as a JSON array in the order email, phone, name, the
                    // positions the GET branch reads back.
                    var data = serializer.Serialize(new[] { form[ResourceFiles.LabelEmailAddress], form[ResourceFiles.LabelPhoneNumber], form[ResourceFiles.LabelFullName] });
                    var entitlement = installer.SetEntitlement(form[ResourceFiles.ActivationCodeInput], data, Activate.activationServerUri);
                    // The installer result is tried as a resource key for localized text; a result
                    // with no matching resource is shown as returned.
                    message = Resources.ResourceManager.GetString(entitlement) ?? entitlement;
                }

                // Posted values are echoed back even when the captcha fails, minus the captcha
                // text and activation code, which are never refilled.
                inputs.Add(form);
                inputs.Remove(ResourceFiles.CaptchaTextInput);
                inputs.Remove(ResourceFiles.ActivationCodeInput);
            }
            else
            {
                var installer = new ExtensionInstaller(Activate.dataPath);
                var userIdentity = installer.GetUserIdentity();
                var serializer = new JavaScriptSerializer();
                var userInfo = serializer.Deserialize<string[]>(userIdentity);
                // More than two entries means email, phone and name are present; fewer leave the
                // form empty.
                if (userInfo.Length > 2)
                {
                    inputs.Add(ResourceFiles.LabelEmailAddress, userInfo[0]);
                    inputs.Add(ResourceFiles.LabelPhoneNumber, userInfo[1]);
                    inputs.Add(ResourceFiles.LabelFullName, userInfo[2]);
                }

                // A fourth entry is the expiry; it must parse with the current culture and, in
                // UTC, be no earlier than now. Four entries ending in a past time prefill the form
                // but show no success message.
                if (userInfo.Length > 3 && DateTime.TryParse(userInfo[3], out var expiryTime)
                                        && expiryTime.ToUniversalTime() >= DateTime.UtcNow)
                {
                    message = Resources.ActivationSuccessful;
                }
            }

            // Written in a fixed sequence: head and title, included files, dialog widget, form
            // fields, captcha, options, then the value-filling script.
            context.Response.Write(ResourceFiles.HtmlOpenBlockStartTag, Resources.TitleActivate);
            context.Response.Write(ResourceFiles.HtmlOpenBlockEndTag);
            context.Response.Write(ResourceFiles.HtmlCloseBlockTag, Resources.HeadMetaDescriptionText);
            context.Response.Write(ResourceFiles.HtmlScriptBlockTag);
            context.Response.Write(HtmlHelper.IncludeFiles(htmlElements));
            context.Response.Write(ResourceFiles.HtmlOpenBlockEndTag, ResourceFiles.HtmlScriptEndTag);
            context.Response.Write(ResourceFiles.DialogWidgetFormat, ResourceFiles.ActivateDialogId, ResourceFiles.CaptchaImagePath, Resources.TitleActivateDialog);
            context.Response.Write(ResourceFiles.HtmlCloseBlockTag);
            context.Response.Write(ResourceFiles.PostFormFormat, Resources.LabelEmailAddress, Resources.LabelPhoneNumber, Resources.LabelFullName);
            context.Response.Write(ResourceFiles.CaptchaFormat, Resources.LabelActivationCode, Resources.LabelCaptchaImage, Resources.LabelCaptchaText);
            context.Response.Write(ResourceFiles.OptionsSection, Resources.LabelAccept, Resources.LabelTerms, Resources.LabelCancel, Resources.LabelSubmit);
            context.Response.Write(HtmlHelper.FormValuesScript(inputs));
            // Added only when a message was set; a GET without a valid expiry writes none.
            if (!string.IsNullOrEmpty(message))
            {
                context.Response.Write(HtmlHelper.MessageBlock(message));
            }

            context.Response.Write(ResourceFiles.HtmlCloseBlockEndTag);
        }
    }
}
