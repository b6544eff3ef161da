/*
 * Runs a multi-step system registration for a domain. A GET returns a page that lists the install
 * steps and holds the modal hook for the client script. Each POST carries a stepNumber, runs that
 * one step and answers with a JSON ResultObject. Step 0 builds a SystemInstaller from the domain
 * info and stores it through InstallHelper. Steps 1 to 27 fetch that stored installer and call its
 * table, insert, extension or solution methods, so step 0 must run first and the client must post
 * the numbers in the order of the switch. Configuration values are read once in the static
 * constructor and shared by all requests.
 */
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Install;
using Valranor.Cloud.WebInstall.Properties;
using Valranor.Cloud.WebInstall.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Web;
using System.Web.SessionState;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.WebInstall.Handlers
{
    /// <summary>
    /// IsReusable is true, so one instance may serve many requests; the handler keeps no
    /// per-request state of its own, only static configuration.
    /// </summary>
    public class RegisterSystem : IHttpHandler
    {
        #region Protecteds...

        /// <summary>
        /// One step of the list: its icon and its caption.
        /// </summary>
        private const string StepItem = "<li><img src='Images/StyleOff.png' />{0}</li>";

        /// <summary>
        /// Root folder passed to every SystemInstaller; it is null when operation.solutionpath is
        /// not set.
        /// </summary>
        private static readonly string SolutionPath;
        /// <summary>
        /// These three support-user settings are used only by step 24, in CreateSupportUser.
        /// </summary>
        private static readonly string SupportUserName;
        private static readonly string SupportUserEmail;
        private static readonly string SupportUserPassword;
        /// <summary>
        /// Fallback solution list for ParseStep when the invite code has no setting of its own.
        /// </summary>
        private static readonly string DefaultInviteSolutions;

        static RegisterSystem()
        {
            SolutionPath = ConfigurationManager.AppSettings["operation.solutionpath"];
            SupportUserName = ConfigurationManager.AppSettings["dll2nk"];
            SupportUserEmail = ConfigurationManager.AppSettings["dll3nk"];
            SupportUserPassword = ConfigurationManager.AppSettings["entity1nk"];
            DefaultInviteSolutions = ConfigurationManager.AppSettings["solution1nk"];

            // Each assignment ORs a protocol into the current process-wide set rather than
            // replacing it, so protocols that are already enabled stay on; this applies to every
            // outgoing connection in the application domain, not just this handler.
            var protocol = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol =
                protocol | SecurityProtocolType.Tls11;
            protocol = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol =
                protocol | SecurityProtocolType.Tls12;
        }
        #endregion

        #region IHttpHandler Members

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            Register(AppContext.Current);
        }

        #endregion

        private static void Register(AppContext context)
        {
            // The comparison is ordinal and case-sensitive, so any method other than exactly
            // "POST" gets the HTML page.
            bool isPost = "POST".Equals(context.Request.HttpMethod, StringComparison.Ordinal);

            if (isPost)
            {
                ResultObject result;
                try
                {
                    // int.Parse throws when stepNumber is missing or not a number, and the catch
                    // below turns that into an error result.
                    int stepNumber = int.Parse(context.Request.Form["stepNumber"]);
                    result = stepNumber == 0
                        ? ExecuteSetSystemNameSpace()
                        : ExecuteSystemRegistration(stepNumber);
                }
                catch (Exception ex)
                {
                    // Domain name, connection string and command path are attached to the logged
                    // error; when no domain is found, the error is formatted without extra data.
                    Dictionary<string, string> errorData = new Dictionary<string, string>();
                    DomainInfo domain = InstallHelper.GetDomainInfo(AppContext.Current);
                    if (domain != null)
                    {
                        errorData.Add("organization", domain.DomainName);
                        errorData.Add("connectionstring", domain.ConnectionString);
                        errorData.Add("commandpath", domain.CommandPath);
                    }

                    // StepCount "-1" is set only on this exception path.
                    result = new ResultObject
                    {
                        StepCount = "-1",
                        ErrorMessage =
                            ErrorLogger.FormatErrorWithData(ex, errorData)
                    };

                    // An exception in any step also clears the installer cookies through
                    // InstallHelper.
                    InstallHelper.ClearInstallerCookies(AppContext.Current);
                }

                // The success result and the error result are both written as serialized JSON with
                // StepCount and ErrorMessage.
                context.Response.ContentType = "application/json";
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                context.Response.Write(serializer.Serialize(result));
            }
            else
            {
                context.Response.Write("<!DOCTYPE html >");
                context.Response.Write("<html lang='en'><head>");
                context.Response.Write("<title>{0}</title>", Resources.TitleRegisterSystem);
                context.Response.Write("<meta name='description' content='{0}' />", Resources.HeadMetaDescriptionText);
                // SetStepCaption writes one caption per step number, in the same order as the
                // switch in ExecuteSystemRegistration.
                SetStepCaption(context.Response);
                context.Response.Write(HtmlHelper.IncludeFiles(
                    new[]
                    {
                        "/Styles/Site.css",
                        "/Styles/Tools/Extensions.css",
                        "/Styles/Tools/Modal.css",
                        "/Styles/Tools/InstallSystem.css"
                    }));
                context.Response.Write("<script src='{0}'></script>", "Scripts/InstallSystem.js");
                // The arguments fill the slots out of order, giving id='dlgModal',
                // data-action='register-system' and the dialog title from resources.
                context.Response.Write("<div id='{1}' class='modal' data-action='{0}' title='{2}'></div>",
                    "register-system", "dlgModal", Resources.TitleRegisterSystemDialog);
                context.Response.Write("</head>");
                context.Response.Write("<body><main>");
                context.Response.Write("</main></body>");
                context.Response.Write("</html>");
            }

        }

        /// <summary>
        /// Step 0 checks that the domain has a connection string, a command path and a name. If any
        /// of them is missing or empty, it returns an error with a fixed StepCount and stores
        /// nothing. Otherwise it builds the installer from SolutionPath, the domain and the gateway
        /// info, and stores it where later steps look it up.
        /// </summary>
        private static ResultObject ExecuteSetSystemNameSpace()
        {
            DomainInfo domain = InstallHelper.GetDomainInfo(AppContext.Current);

            if (domain == null || String.IsNullOrEmpty(domain.ConnectionString) ||
                String.IsNullOrEmpty(domain.CommandPath) || String.IsNullOrEmpty(domain.DomainName))
            {
                return new ResultObject
                {
                    StepCount = "3007970730",
                    ErrorMessage = Resources.InvalidDomainDetail
                };
            }

            SystemInstaller installer = new SystemInstaller(SolutionPath, domain,
                InstallHelper.GatewayInfo);
            InstallHelper.StoreSystemInstaller(AppContext.Current, installer);

            return new ResultObject
            {
                StepCount = "1982017526",
                ErrorMessage = ""
            };
        }

        /// <summary>
        /// Steps 1 and up need the installer stored by step 0; without it they return an error
        /// result and run nothing. On success StepCount echoes the step number in decimal, so step
        /// 7 returns "7". Numbers with no case, such as 28 or negative ones, run nothing and are
        /// still echoed back as success.
        /// </summary>
        private static ResultObject ExecuteSystemRegistration(int stepNumber)
        {
            SystemInstaller installer = InstallHelper.GetSystemInstaller(AppContext.Current);
            if (installer == null)
            {
                return new ResultObject
                {
                    StepCount = "981781682",
                    ErrorMessage = Resources.InvalidSystemInstaller
                };
            }

            string message;
            string step;
            // Register the install as per specified step number...
            switch (stepNumber)
            {
                // Cases 1 to 12 create and fill the core tables and the solution; where a case
                // makes two calls they run in order, so case 7 inserts entities before attributes.
                case 1:
                    installer.CreateCoreTables();
                    break;
                case 2:
                    installer.InsertCoreValues();
                    break;
                case 3:
                    installer.CreateEntityTable();
                    break;
                case 4:
                    installer.CreateAttributeTable();
                    break;
                case 5:
                    installer.CreateRelationTable();
                    break;
                case 6:
                    installer.CreateActionTable();
                    break;
                case 7:
                    installer.InsertEntities();
                    installer.InsertAttributes();
                    break;
                case 8:
                    installer.InsertRelations();
                    break;
                case 9:
                    installer.InsertActions();
                    break;
                case 10:
                    installer.CreateSolution();
                    break;
                case 11:
                    installer.CreateSolutionDependency();
                    break;
                case 12:
                    installer.InsertSolution();
                    break;
                // Cases 13 to 19 go through the OptionSetInstaller; case 19 locks the "System"
                // solution only after option sets are related to it.
                case 13:
                    installer.OptionSetInstaller.CreateOptionSet();
                    break;
                case 14:
                    installer.OptionSetInstaller.CreateOption();
                    break;
                case 15:
                    installer.OptionSetInstaller.RelateOptionSetToOption();
                    break;
                case 16:
                    installer.OptionSetInstaller.RelateOptionSetToAttribute();
                    break;
                case 17:
                    installer.OptionSetInstaller.InsertOptionSet();
                    installer.OptionSetInstaller.InsertOption();
                    break;
                case 18:
                    installer.OptionSetInstaller.UpdateAttributeOptionSet();
                    break;
                case 19:
                    installer.OptionSetInstaller.RelateSolutionToOptionSetAndOption();
                    installer.LockSolution("System");
                    break;
                // Cases 20 to 23 install extensions, and each group's solution is locked after the
                // last extension of that group.
                case 20:
                    installer.ExtensionInstaller.InstallExtension("Security");
                    break;
                case 21:
                    installer.ExtensionInstaller.InstallExtension("SecuritySettings");
                    installer.LockSolution("Security");
                    break;
                case 22:
                    installer.ExtensionInstaller.InstallExtension("UserInterface");
                    break;
                case 23:
                    installer.ExtensionInstaller.InstallExtension("UserInterfaceSettings");
                    installer.ExtensionInstaller.InstallExtension("UserInterfaceActions");
                    installer.LockSolution("UserInterface");
                    break;
                // The support user is created from the three configured settings before the
                // Support solution is installed.
                case 24:
                    installer.SetSystemNameFormat();
                    installer.ExtensionInstaller.CreateSupportUser(SupportUserName, SupportUserEmail, SupportUserPassword);
                    installer.ExtensionInstaller.InstallSolution("Support");
                    break;
                // Steps 25, 26 and 27 map to entries 0, 1 and 2 of the invite solution list, so
                // step 26 installs the second entry. When ParseStep returns null because there is
                // no list or the list is too short, the step installs nothing and still reports
                // success.
                case 25:
                case 26:
                case 27:
                    var inviteCode = installer.InviteCode;
                    step = ParseStep(inviteCode, stepNumber - 25, out message);
                    if (!String.IsNullOrEmpty(step))
                    {
                        installer.ExtensionInstaller.InstallSolution(step);
                        if (!String.IsNullOrEmpty(message))
                        {
                            // The text after the colon in the list entry is passed as the action
                            // credential, and only when it is not empty.
                            installer.ExtensionInstaller.SetActionCredential(message);
                        }
                    }

                    break;
            }

            return new ResultObject { StepCount = stepNumber.ToString("d"), ErrorMessage = String.Empty };
        }

        /// <summary>
        /// The list comes from the "&lt;inviteCode&gt;.solutions" setting, or from
        /// DefaultInviteSolutions when that setting is absent; a null inviteCode gives the key
        /// ".solutions". Spaces are removed, the list is split on commas and one entry is picked by
        /// index. For example, "Sales, Crm:abc" with index 1 becomes "Sales,Crm:abc", and its part
        /// "Crm:abc" returns "Crm.usf" with message "abc".
        /// </summary>
        private static string ParseStep(string inviteCode, int index, out string message)
        {
            string steps = ConfigurationManager.AppSettings[inviteCode + ".solutions"] ?? DefaultInviteSolutions;
            message = null;
            // message is already null, so every null return leaves the out value set; a list that
            // is empty after space removal yields null.
            if (steps == null || (steps = steps.Replace(" ", "")).Length < 1)
            {
                return null;
            }

            string[] parts = steps.Split(',');
            if (parts.Length <= index)
            {
                return null;
            }

            string part = parts[index];
            // The split is on the first colon only, so "A:b:c" gives "A.usf" with message "b:c".
            // An entry without a colon keeps message null, and an empty entry such as one left by
            // a trailing comma gives ".usf".
            int separator = part.IndexOf(':');
            if (separator < 0)
            {
                return part + ".usf";
            }

            message = part.Substring(separator + 1);
            return part.Substring(0, separator) + ".usf";
        }

        /// <summary>
        /// Writes 28 list items, one for each step number from 0 to 27 in order, between the
        /// literal marker strings.
        /// </summary>
        private static void SetStepCaption(IAppResponse context)
        {
            // Register Steps
            context.Write("MetaPageKeywords");
            context.Write(",Body,StepIcon,");
            context.Write("<div class='install-steps'>");
            context.Write("<ul>");
            // StepItem's {0} takes the caption, and every item starts with the same StyleOff icon.
            context.Write(StepItem, Resources_Steps.StepCreatingInstaller);
            context.Write(StepItem, Resources_Steps.StepCreatingDatabase);
            context.Write(StepItem, Resources_Steps.StepInsertingDatabase);
            context.Write(StepItem, Resources_Steps.StepCreatingEntity);
            context.Write(StepItem, Resources_Steps.StepCreatingAttribute);
            context.Write(StepItem, Resources_Steps.StepCreatingRelation);
            context.Write(StepItem, Resources_Steps.StepCreatingAction);
            context.Write(StepItem, Resources_Steps.StepInsertingEntities);
            context.Write(StepItem, Resources_Steps.StepInsertingRelations);
            context.Write(StepItem, Resources_Steps.StepInsertingActions);
            context.Write(StepItem, Resources_Steps.StepCreatingSolution);
            context.Write(StepItem, Resources_Steps.StepCreatingSolutionDependency);
            context.Write(StepItem, Resources_Steps.StepInsertingSolutions);
            context.Write(StepItem, Resources_Steps.StepCreatingOptionSet);
            context.Write(StepItem, Resources_Steps.StepCreatingOption);
            context.Write(StepItem, Resources_Steps.StepRelatingOptionSetToOption);
            context.Write(StepItem, Resources_Steps.StepRelatingOptionSetToAttribute);
            context.Write(StepItem, Resources_Steps.StepInsertingOptionSetsAndOptions);
            context.Write(StepItem, Resources_Steps.StepUpdatingAttributeOptionSet);
            context.Write(StepItem, Resources_Steps.StepRelatingSolutionOptionSetOption);
            context.Write(StepItem, Resources_Steps.StepImportingSecuritySolution);
            context.Write(StepItem, Resources_Steps.StepImportingSecuritySettings);
            context.Write(StepItem, Resources_Steps.StepImportingUISolution);
            context.Write(StepItem, Resources_Steps.StepImportingUISettings);
            context.Write(StepItem, Resources_Steps.StepAssigningSupportUser);
            context.Write(StepItem, Resources_Steps.StepFinalizingDomainSetup1);
            context.Write(StepItem, Resources_Steps.StepFinalizingDomainSetup2);
            context.Write(StepItem, Resources_Steps.StepFinalizingDomainSetup3);
            context.Write("</ul></div>");
            context.Write(",Step,Body");
        }
    }
}
