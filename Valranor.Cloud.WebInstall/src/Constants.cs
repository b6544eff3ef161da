/// <summary>
/// The domain registration page's settings keys, form field names, page parts and scripts. The page
/// parts are HtmlHelper's templates.
/// </summary>
internal static class Constants
{
    // appSettings keys
    public const string DomainSettings = "DomainRoot";
    public const string DatabaseType = "DatabaseType";
    public const string DefaultDatabaseServer = "DefaultDatabaseServer";
    public const string AvailableInviteCodes = "AvailableInviteCodes";
    public const string Oracle = "Oracle";

    // Form fields, as the templates name them, and the query value that fills the captcha
    public const string emailAddress = "txtEmail";
    public const string companyName = "txtFullName";
    public const string domainName = "txtDomainName";
    public const string databaseServer = "txtDatabaseServer";
    public const string databaseType = "ddDatabaseAuth";
    public const string databaseUser = "txtDatabaseUser";
    public const string databasePwd = "txtDatabasePwd";
    public const string inviteCode = "txtInviteCode";
    public const string captchaText = "txtCaptcha";
    public const string UAGT = "captcha";

    public const string POST = "POST";
    public const string singlequote = "'";
    public const string AlreadyExists = "already exists";
    public const string Exists = " already exists";
    public const string SuccessPageLocation = "RegisterSystem.ashx";

    // Page parts
    public const string titlehtml = HtmlHelper.PageHeaderStart;
    public const string charsethtml = HtmlHelper.HeadMetaIcons;
    public const string aboutMeta = HtmlHelper.MetaDescription;
    public const string endheadhtml = HtmlHelper.DialogResources;
    public const string startbodyhtml =
@"
</head>
<body id='{0}'>";
    public const string startdialoghtml =
@"
	<form id='mainForm' method='post'>
		<div>
			<div id='{0}'>
				<div id='{1}' class='header'>
					<span id='rowTitle'>{2}</span>
				</div>";
    public const string startformhtml = HtmlHelper.MessageLabelBlock;
    public const string itemdialoghtml = HtmlHelper.EmailFullNameDomainFields;
    public const string optionItemhtml = HtmlHelper.DatabaseServerFields;
    public const string databaseUserhtml = HtmlHelper.DatabaseCredentialFields;
    public const string pswdhtml = HtmlHelper.InviteCodeCaptchaFields;
    public const string dialogFooterhtml = HtmlHelper.AcceptTermsFields;
    public const string endbodyhtml = HtmlHelper.PageFooter;
    public const string rdmBody = "rdmBody";
    public const string rdmDialog = "rdmDialog";
    public const string rdmDialogTitle = "divHeader";

    // Scripts and styles of the page
    public const string scrdomain = "Scripts/RegisterDomain.js";
    public const string scrstdin = "Scripts/Constants.js";
    public const string scrutil = "Scripts/Validator.js";
    public const string scrpwrh = "Scripts/PasswordHelper.js";
    public const string scrj1 = ResourceFiles.jQueryUri;
    public const string scrj2 = ResourceFiles.jQueryMigrateUri;
    public const string scrj3 = ResourceFiles.jQueryUiUri;
    public const string scrj4 = ResourceFiles.JQueryValidateUri;
    public const string scrj5 = "Scripts/jquery.qtip.min.js";
    public const string scrj6 = "Scripts/jquery.cookie.js";
    public const string scrj7 = "Scripts/jquery.placeholder.min.js";
    public const string scrm1 = ResourceFiles.jQueryCssUri;
    public const string scrm2 = ResourceFiles.jQueryUiCssUri;
}
