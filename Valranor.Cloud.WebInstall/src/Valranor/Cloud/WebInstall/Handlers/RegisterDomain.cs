/*
 * Serves the domain registration page: any non-POST request renders an empty form, and a POST
 * validates the input, installs the domain and redirects on success or re-renders the form with
 * the error. All settings are read once into static fields when the type initializes. The
 * database-type setting picks both the validation path (a test connection for Oracle, otherwise
 * invite code and captcha) and the form fields that are written. HandleRegistration drives the
 * flow. The validators and InstallDomain report failures through an out message instead of
 * throwing.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;
using AppBase = Valranor.Cloud.AppBase;
using Install = Valranor.Cloud.Install;

namespace Valranor.Cloud.WebInstall.Handlers
{
  public class RegisterDomain : IHttpHandler
  {
    #region Private variables
    /// <summary>
    /// When this is null or empty, every POST fails with the missing-config message before any
    /// other check runs. It is also passed to each DomainInstaller and to GatewayConfigFile.
    /// </summary>
    private static readonly string settings = ConfigurationManager.AppSettings[Constants.DomainSettings];
    /// <summary>
    /// The match ignores case. A missing setting gives false, which selects the invite code and
    /// captcha path.
    /// </summary>
    private static readonly bool databaseIsOracle = String.Equals(ConfigurationManager.AppSettings[Constants.DatabaseType], Constants.Oracle, StringComparison.OrdinalIgnoreCase); 
    /// <summary>
    /// On the first Oracle render this prefills the databaseUser field. InstallDomain also uses it
    /// as the DatabaseType when the form posts none.
    /// </summary>
    private static readonly string defaultDatabaseServer = ConfigurationManager.AppSettings[Constants.DefaultDatabaseServer] ?? String.Empty;
    /// <summary>
    /// Holds a pipe-separated list of codes. When it is null or empty, the invite code check is
    /// skipped entirely.
    /// </summary>
    private static readonly string availableInviteCodes = ConfigurationManager.AppSettings[Constants.AvailableInviteCodes];

    private static readonly string[] Scripts = { Constants.scrdomain, Constants.scrstdin, Constants.scrutil, Constants.scrpwrh, Constants.scrj1,
      Constants.scrj2, Constants.scrj3, Constants.scrj4, Constants.scrj5, Constants.scrj6, Constants.scrj7, Constants.scrm1, Constants.scrm2 };
    #endregion

    public void ProcessRequest(HttpContext context)
    {
      var appContext = AppBase.AppContext.Current;

      HandleRegistration(appContext);
    }

    private static void HandleRegistration(AppBase.AppContext appContext)
    {
      // The comparison is ordinal and case-sensitive, so only an exact "POST" method counts as a
      // postback.
      var isPostback = string.Equals(Constants.POST, appContext.Request.HttpMethod, StringComparison.Ordinal);
      var controlStatesAndErrors = new NameValueCollection();
      string errorMessage = null;

      if (isPostback)
      {
        bool isValid = !String.IsNullOrEmpty(settings);
        if (!isValid)
          errorMessage = Properties.Resources.AppDataPathConfigMissing;
        else if (databaseIsOracle)
          isValid = ValidateOracleDatabase(appContext.Request.Form, out errorMessage);
        else
          isValid = ValidateApplicationServer(appContext, out errorMessage);

        // Because of short-circuiting, InstallDomain runs only after validation passes, so a
        // validation message is never overwritten.
        if (!isValid || !InstallDomain(appContext, out errorMessage))
        {
          // Echoes the posted values back into the form, minus the invite code and captcha text,
          // which the user must enter again.
          controlStatesAndErrors.Add(appContext.Request.Form);
          controlStatesAndErrors.Remove(Constants.inviteCode);
          controlStatesAndErrors.Remove(Constants.captchaText);
        }
        else
        {
          appContext.Response.Redirect(Constants.SuccessPageLocation);
          // Returning here keeps the page from being written after the redirect.
          return;
        }
      }

      appContext.Response.Write(Constants.titlehtml, Properties.Resources.TitleRegisterDomain);
      appContext.Response.Write(Constants.charsethtml);
      appContext.Response.Write(Constants.aboutMeta, Properties.Resources.HeadMetaDescriptionText);
      appContext.Response.Write(Constants.endheadhtml);
      appContext.Response.Write(HtmlHelper.IncludeFiles(Scripts));
      appContext.Response.Write(Constants.startbodyhtml, Constants.rdmBody);
      appContext.Response.Write(Constants.startdialoghtml, Constants.rdmDialog, Constants.rdmDialogTitle, Properties.Resources.TitleRegisterDomainDialog);
      appContext.Response.Write(Constants.startformhtml);
      appContext.Response.Write(Constants.itemdialoghtml, Properties.Resources.LabelEmailAddress, Properties.Resources.LabelCompanyName, Properties.Resources.LabelDomainName);
      if (databaseIsOracle)
      {
        appContext.Response.Write(Constants.optionItemhtml, Properties.Resources.LabelDatabaseServer, Properties.Resources.LabelDatabaseType, Properties.Resources.DBA1, Properties.Resources.DBA2, Properties.Resources.DBA3, Properties.Resources.DBA4);
        appContext.Response.Write(Constants.databaseUserhtml, Properties.Resources.LabelDatabaseUser, Properties.Resources.LabelDatabasePwd);

        // This prefill happens only on the first render, so a failed postback keeps what the user
        // typed.
        if (!isPostback)
          controlStatesAndErrors.Add(Constants.databaseUser, defaultDatabaseServer);
      }
      else
      {
        appContext.Response.Write(Constants.pswdhtml, Properties.Resources.LabelInviteCode, Properties.Resources.LabelCaptchaImage, Properties.Resources.LabelCaptchaText);

        if (!isPostback)
        {
          // On the first render, the captcha field may be prefilled from this query-string value.
          string captchaText = appContext.Request.QueryString[Constants.UAGT];
          if (!String.IsNullOrEmpty(captchaText))
            controlStatesAndErrors.Add(Constants.captchaText, captchaText);
        }
      }

      appContext.Response.Write(HtmlHelper.FormValuesScript(controlStatesAndErrors));
      // On a postback that reaches this point, errorMessage holds the failure text from validation
      // or installation.
      if (isPostback)
        appContext.Response.Write(HtmlHelper.MessageBlock(errorMessage));
      appContext.Response.Write(Constants.dialogFooterhtml, Properties.Resources.LabelAccept, Properties.Resources.LabelTerms, Properties.Resources.LabelCancel, Properties.Resources.LabelSubmit);
      appContext.Response.Write(Constants.endbodyhtml);
    }

    private static bool ValidateOracleDatabase(NameValueCollection form, out string errorMessage)
    {
      try
      {
        using (var installer = new Install.DomainInstaller(settings))
        {
          if (!installer.SetConnectionString(form[Constants.databaseServer], form[Constants.databaseType], form[Constants.databaseUser], form[Constants.databasePwd], out errorMessage))
          {
            // The installer's own message is appended after the database type and a single quote.
            errorMessage = Properties.Resources.InvalidDatabaseCannotConnectWith + form[Constants.databaseType] + Constants.singlequote + errorMessage;
            return false;
          }
        }
      }
      catch (Exception exception)
      {
        errorMessage = GetErrorMessage(exception);
        return false;
      }

      errorMessage = null;
      return true;
    }

    private static bool ValidateApplicationServer(AppBase.AppContext appContext, out string errorMessage)
    {
      // Trimming removes the outer pipes, so "|A|B|" splits into "A" and "B". A missing form value
      // is null, which matches no entry and is rejected. An empty entry such as "A||B" would match
      // an empty posted code.
      if (!String.IsNullOrEmpty(availableInviteCodes) && Array.IndexOf(availableInviteCodes.Trim('|').Split('|'), appContext.Request.Form[Constants.inviteCode]) < 0)
      {
        errorMessage = Properties.Resources.InvalidInviteCode;
        return false;
      }

      // The captcha is checked only after the invite code passes.
      if (!Captcha.IsValid(appContext, appContext.Request.Form[Constants.captchaText]))
      {
        errorMessage = Properties.Resources.InvalidCaptchaText;
        return false;
      }

      errorMessage = null;
      return true;
    }

    private static bool InstallDomain(AppBase.AppContext appContext, out string errorMessage)
    {
      NameValueCollection post = appContext.Request.Form;
      Install.DomainInfo domainInfo = new Install.DomainInfo()
      {
        EmailId = post[Constants.emailAddress],
        FullName = post[Constants.companyName],
        DomainName = post[Constants.domainName],
        DatabaseType = post[Constants.databaseType] ?? defaultDatabaseServer,
        UserId = Guid.NewGuid().ToString("N"),
        InviteCode = post[Constants.inviteCode]
      };

      try
      {
        using (var installer = new Install.DomainInstaller(settings))
        {
          GatewayConfigFile configFile = new GatewayConfigFile(settings);
          // Config values are encrypted only for Oracle, and gateway info is reloaded only when
          // EncryptConfigValues reports true.
          if (databaseIsOracle && configFile.EncryptConfigValues(installer))
            InstallHelper.ReloadGatewayInfo();

          domainInfo.EmailProvider = configFile.GetEmailProvider();
          installer.CreateDomain(domainInfo);
        }
      }
      catch (Exception exception)
      {
        if (exception.Message.EndsWith(Constants.AlreadyExists, StringComparison.OrdinalIgnoreCase))
        {
          // A duplicate-domain message has its trailing Constants.Exists-length text cut off and
          // replaced with the localized already-exists text.
          errorMessage = exception.Message.Substring(0, exception.Message.Length - Constants.Exists.Length) + Properties.Resources.InvalidAlreadyExists;
          return false;
        }

        errorMessage = GetErrorMessage(exception);
        return false;
      }

      // The cookie is written only after CreateDomain returns without throwing.
      InstallHelper.StoreDomainCookie(appContext, domainInfo);
      errorMessage = null;
      return true;
    }

    /// <summary>
    /// Logs the exception and returns its message. If logging throws UnauthorizedAccessException or
    /// SecurityException, that exception's message is returned instead, and any other logging
    /// failure propagates to the caller.
    /// </summary>
    private static string GetErrorMessage(Exception exception)
    {
      try
      {
        ErrorLogger.LogError(exception);
        return exception.Message;
      }
      catch (UnauthorizedAccessException uae)
      {
        return uae.Message;
      }
      catch (System.Security.SecurityException se)
      {
        return se.Message;
      }
    }

    /// <summary>
    /// Reuse is possible because the handler keeps no per-request instance state; all of its fields
    /// are static and readonly.
    /// </summary>
    public bool IsReusable
    {
      get { return true; }
    }
  }
}
