/// <summary>
/// The captcha's and the activation page's settings keys, names, files and page parts. The page
/// parts are HtmlHelper's templates.
/// </summary>
internal static class ResourceFiles
{
    // appSettings keys
    public const string AppDataPath = "DomainRoot";
    public const string ActivationServerUri = "ActivationServerUri";

    public const string HttpMethod = "POST";
    public const string CaptchaRequestId = "CaptchaRequestId";
    public const string ImageMime = "image/jpeg";
    public const string CaptchaImagePath = "Captcha.ashx";

    // Form fields, as the templates name them
    public const string CaptchaTextInput = "txtCaptcha";
    public const string ActivationCodeInput = "txtActivationCode";
    public const string LabelEmailAddress = "txtEmail";
    public const string LabelPhoneNumber = "txtPhone";
    public const string LabelFullName = "txtFullName";

    // Scripts and styles
    public const string jQueryUri = "Scripts/jquery-3.3.1.min.js";
    public const string jQueryMigrateUri = "Scripts/jquery-migrate-3.0.1.min.js";
    public const string jQueryUiUri = "Scripts/jquery-ui.min.js";
    public const string JQueryValidateUri = "Scripts/jquery.validate.min.js";
    public const string jQueryCssUri = "Styles/jquery-ui.min.css";
    public const string jQueryUiCssUri = "Styles/jquery-ui.theme.min.css";

    // Page parts
    public const string HtmlOpenBlockStartTag = HtmlHelper.PageHeaderStart;
    public const string HtmlOpenBlockEndTag = HtmlHelper.IndentOneTab;
    public const string HtmlCloseBlockTag = HtmlHelper.IndentTwoTabs;
    public const string HtmlScriptBlockTag = HtmlHelper.HeadMetaIcons;
    public const string HtmlScriptEndTag = HtmlHelper.ScriptCloseTag;
    public const string ActivateDialogId = "activateDialog";
    public const string DialogWidgetFormat =
@"
</head>
<body>
	<form id='mainForm' method='post'>
		<div>
			<div id='{0}' data-captcha='{1}'>
				<div id='divHeader' class='header'>
					<span id='rowTitle'>{2}</span>
				</div>";
    public const string PostFormFormat = HtmlHelper.EmailPhoneFullNameFields;
    public const string CaptchaFormat = HtmlHelper.ActivationCaptchaFields;
    public const string OptionsSection = HtmlHelper.AcceptTermsFields;
    public const string HtmlCloseBlockEndTag = HtmlHelper.PageFooter;
}
