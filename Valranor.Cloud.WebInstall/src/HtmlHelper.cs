/*
 * Holds HTML fragments for install pages along with helpers that build more markup. The constants
 * with {n} slots are composite format strings, so any literal brace added to them must be doubled.
 * BodyStart and PageFooter bracket a page: the first opens the body, form and containers, the
 * second closes them, and field blocks go between. The helpers turn file lists, posted values,
 * messages, settings, a description and resource names into markup or script text.
 */
using Valranor.Cloud.WebInstall.Properties;
using System;
using System.Collections.Specialized;
using System.Resources;
using System.Text;

internal static class HtmlHelper
{
    /// <summary>
    /// {0} is the page title. BuildPageTitle matches a literal copy of this text and
    /// CreateLongDescription matches this constant, so editing it, whitespace included, stops those
    /// replacements from finding it.
    /// </summary>
    public const string PageHeaderStart = 
@"<!DOCTYPE html>
<html>
<head>
	<title>{0}</title>";

    /// <summary>
    /// Has no slots, so it can be appended directly; it is also the replacement text for the header
    /// start in BuildPageTitle and CreateLongDescription.
    /// </summary>
    public const string HeadMetaIcons =
@"
	<meta http-equiv='content-type' content='text/html; charset=utf-8' />
	<meta name='viewport' content='initial-scale=1.0, width=device-width' />
	<link rel='apple-touch-icon' href='Images/apple-touch-icon.png' sizes='180x180' />
	<link rel='icon' href='Images/icon-128.png' sizes='128x128' />
	<link rel='image_src' href='Images/icon-128.png' />
	<link rel='shortcut icon' href='Images/favicon.ico' />";

    /// <summary>
    /// {0} sits inside a single-quoted attribute and BuildPageTitle inserts it as given.
    /// </summary>
    public const string MetaDescription = 
@"
	<meta name='description' content='{0}' />";

    public const string DialogResources =
@"
	<link href='Styles/Dialog.css' rel='stylesheet' type='text/css' />
	<script src='Scripts/Dialog.js' type='text/javascript'></script>";

    public const string StylesheetLink = 
@"
	<link href='{0}' rel='stylesheet' type='text/css' />";

    /// <summary>
    /// The file path fills {0}; each doubled quote in the verbatim string becomes one double quote.
    /// </summary>
    public const string ScriptLink = 
@"
	<script src=""{0}"" type=""text/javascript""></script>";

    public const string ScriptOpenTag =
@"<script type=""text/javascript"">";

    public const string ScriptCloseTag =
@"</script>";

    /// <summary>
    /// {0} is the body's onload script, {1} the id of the container that starts hidden, and {2} the
    /// header title. It leaves the form and two divs open, and PageFooter closes those two divs,
    /// the form, body and html, so each page that uses one must end with the other.
    /// </summary>
    public const string BodyStart =
@"
</head>
<body onload=""{0}"">
	<form id='mainForm' method='post'>
		<div>
			<div id='{1}' style='visibility: hidden;'>
				<div id='divHeader' class='header'>
					<span id='rowTitle'>{2}</span>
				</div>";

    public const string MessageLabelBlock = 
@"
				<div style='text-align: center; height: 28px;'>
					<span id='lblMessage' style='color:Red;'></span>
				</div>";

    /// <summary>
    /// FormValuesScript refills inputs by name, so renaming txtEmail, txtFullName or txtDomainName
    /// changes which posted value lands in each; {0} to {2} are the label texts.
    /// </summary>
    public const string EmailFullNameDomainFields = 
@"
				<label>{0}</label>
				<input name='txtEmail' id='txtEmail' class='txtbox' type='email' />
				<label>{1}</label>
				<input name='txtFullName' type='text' id='txtFullName' class='txtbox' />
				<label>{2}</label>
				<input name='txtDomainName' type='text' id='txtDomainName' class='txtbox' />";

    /// <summary>
    /// The image is requested from Captcha.ashx whenever the page loads; {0} to {2} are the invite
    /// code, image and typed-text labels.
    /// </summary>
    public const string InviteCodeCaptchaFields = 
@"
				<label id='lblInviteCode'>{0}</label>
				<input name='txtInviteCode' type='text' id='txtInviteCode' class='txtbox' />
				<label id='lblCaptchaImage'>{1}</label>
				<img id='imgCaptcha' src='Captcha.ashx' style='border-width:0px;' />
				<label id='lblCaptchaText'>{2}</label>
				<input name='txtCaptcha' type='text' id='txtCaptcha' class='txtbox' />";

    /// <summary>
    /// The options post the values 1 to 4 with label texts {2} to {5}; the onchange handler
    /// ddDatabaseAuthChange must be defined by page script or changing the selection raises a
    /// script error.
    /// </summary>
    public const string DatabaseServerFields =
@"
				<label id='lblDatabaseServer'>{0}</label>
				<input name='txtDatabaseServer' type='text' id='txtDatabaseServer' class='txtbox' />
				<label id='lblDatabaseAuth'>{1}</label>
				<select name='ddDatabaseAuth' id='ddDatabaseAuth' class='txtbox' onchange='ddDatabaseAuthChange();'>
					<option value='1'>{2}</option>
					<option value='2'>{3}</option>
					<option value='3'>{4}</option>
					<option value='4'>{5}</option>
				</select>";

    public const string DatabaseCredentialFields =
@"
				<label id='lblDatabaseUser'>{0}</label>
				<input name='txtDatabaseUser' type='text' id='txtDatabaseUser' class='txtbox' />
				<label id='lblDatabasePwd'>{1}</label>
				<input name='txtDatabasePwd' type='password' id='txtDatabasePwd' class='txtbox' />";

    /// <summary>
    /// A newline plus four tabs, matching the indentation of the field markup; MessageBlock starts
    /// with it.
    /// </summary>
    public const string IndentOneTab = 
@"
				";

    public const string IndentTwoTabs = 
@"
					";

    /// <summary>
    /// {0} is the checkbox text, {1} the terms link text, and {2} and {3} the Cancel and Submit
    /// captions. The buttons call clearControl and validateFunction, and a false return from
    /// validateFunction stops the submit.
    /// </summary>
    public const string AcceptTermsFields = 
@"
				<div style='margin: 4px 0;'>
					<label id='lblAccept'><input type='checkbox' id='chkAgree' value='value' />{0}</label>&nbsp;<a href='terms.htm'>{1}</a>
				</div>
				<div class='tdSubmit'>
					<input type='button' name='btnCancel' value='{2}' onclick='return clearControl(event);' id='btnCancel' />
					<input type='submit' name='btnSubmit' value='{3}' onclick='return validateFunction(event);' id='btnSubmit' />
				</div>";

    public const string PageFooter = 
@"
			</div>
		</div>
	</form>
</body>
</html>";

    public const string SubTitleReserving = 
@"
				<div id='divSubTitle' style='margin: 4px;'>
					Reserving Domain Space, <br/> Provisioning Database!
				</div>";
    /// <summary>
    /// Neither this nor SubTitleReserving has slots; the Next button calls onNext, and progressDiv
    /// and messageDiv start empty.
    /// </summary>
    public const string InstallProgressSection = 
@"
				<div style='text-align: center'>
					<div id='progressContainer'><div id='progressDiv'></div></div>
				</div>
				<div id='messageDiv' style='margin: 4px;'></div>
				<div class='tdSubmit'>
					<input type='button' id='btnInstall' value='Next' onclick='onNext();' />
				</div>";

    public const string EmailPhoneFullNameFields =
@"
				<label>{0}</label>
				<input name='txtEmail' id='txtEmail' class='txtbox' type='email' />
				<label>{1}</label>
				<input name='txtPhone' id='txtPhone' class='txtbox' type='tel' />
				<label>{2}</label>
				<input name='txtFullName' type='text' id='txtFullName' class='txtbox' />";

    /// <summary>
    /// Carries its own submit button, captioned {3} and wired to validateFunction like the one in
    /// AcceptTermsFields.
    /// </summary>
    public const string UserPasswordFields = 
@"
				<label>{0}</label>
				<input name='txtUserName' type='text' id='txtUserName' class='txtbox' />
				<label>{1}</label>
				<input name='txtPassword' type='password' id='txtPassword' class='txtbox' />
				<label>{2}</label>
				<input name='txtConfirmPassword' type='password' id='txtConfirmPassword' class='txtbox' />
				<div class='tdSubmit'>
					<input type='submit' name='btnSubmit' value='{3}' onclick='return validateFunction(event);' id='btnSubmit' />
				</div>";

    /// <summary>
    /// Uses the same captcha markup and ids as InviteCodeCaptchaFields, so only one of the two can
    /// appear on a page without duplicate ids.
    /// </summary>
    public const string ActivationCaptchaFields =
@"
				<label>{0}</label>
				<input name='txtActivationCode' type='text' value='' id='txtActivationCode' class='txtbox' />
				<label id='lblCaptchaImage'>{1}</label>
				<img id='imgCaptcha' src='Captcha.ashx' style='border-width:0px;' />
				<label id='lblCaptchaText'>{2}</label>
				<input name='txtCaptcha' type='text' id='txtCaptcha' class='txtbox' />";

    /// <summary>
    /// The head's links: a stylesheet link for each .css file, a script link for every other file.
    /// </summary>
    public static string IncludeFiles(string[] files)
    {
        StringBuilder builder = new StringBuilder();
        foreach (string file in files)
        {
            // The match ignores case, so Site.CSS is linked as a stylesheet; anything else, such
            // as Scripts/App.js, becomes a script tag with a double-quoted src.
            builder.AppendFormat(file.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ? StylesheetLink : ScriptLink, file);
        }
        return builder.ToString();
    }

    /// <summary>
    /// A script that puts each value back into the form field of its name, so a page shown again
    /// keeps what was typed.
    /// </summary>
    public static string FormValuesScript(NameValueCollection values)
    {
        // Serializing both key and value turns each into a quoted, escaped JavaScript string
        // literal, so quotes in typed text cannot end the statement.
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        StringBuilder builder = new StringBuilder(ScriptOpenTag);
        // A key posted several times gives its values joined by commas through the indexer.
        foreach (string key in values)
        {
            builder.AppendFormat("(document.getElementsByName({0})[0] || {{}}).value = {1};", serializer.Serialize(key), serializer.Serialize(values[key]));
        }
        return builder.Append(ScriptCloseTag).ToString();
    }

    /// <summary>
    /// The page's message, which may hold markup.
    /// </summary>
    public static string MessageBlock(string message)
    {
        // Begins with IndentOneTab so it lines up with the field blocks; a null message adds
        // nothing between the tags.
        return IndentOneTab + "<div id='divMessage' style='text-align: center; color: Red;'>" + message + "</div>";
    }

    /// <summary>
    /// Each setting becomes a block with its key in bold above its value; semicolons become line
    /// breaks, so a connection string shows one part per line.
    /// </summary>
    public static string BuildFieldList(
        NameValueCollection SettingItems)
    {
        StringBuilder builder = new StringBuilder();

        builder.Append("<div>");
        builder.Append(@"<div id='overlay' onmousedown='return overlayClick(event);' />");

        foreach (string key in SettingItems)
        {
            builder.Append("<div class='settings'>");
            // Example: Data Source=localhost;User ID=sa becomes Data Source=[localhost]<br/>User
            // ID=sa. The bracketing runs first and matches only that exact casing; a null value
            // throws here.
            string valueHtml = SettingItems[key].Replace("Data Source=localhost", "Data Source=[localhost]").Replace(";", "<br/>");
            builder.AppendFormat("<span class='textBold'>{0}</span><br /><span>{1}</span>", key, valueHtml);
            builder.Append("</div>");
        }
        builder.Append("</div>");
        builder.Append("</div>");
        return builder.ToString();
    }

    /// <summary>
    /// Starting from the given text, the header start is swapped for the icon tags, and text of 55
    /// or more characters is cut by CreateLongDescription. The builder is then cleared and rebuilt,
    /// so only the cut text that call returns survives, and the output is the head tags with that
    /// text as the description.
    /// </summary>
    public static string BuildPageTitle(string HTMLDescription)
    {
        StringBuilder builder = new StringBuilder(HTMLDescription);

        builder.Replace(@"<!DOCTYPE html>
<html>
<head>
	<title>{0}</title>", HeadMetaIcons);
        string HTML = builder.ToString();
        // The length is measured after the replacement. Example: a 90-character description whose
        // last space at or before index 55 is at index 48 yields its first 48 characters; text of
        // 54 characters or fewer is used whole.
        if (HTML.Length > 54)
        {
            HTML = CreateLongDescription(builder, HTML, 55);
        }
        builder.Clear();

        builder.Append(@"
	<meta http-equiv='content-type' content='text/html; charset=utf-8' />");

        builder.Append(@"
	<meta name='viewport' content='initial-scale=1.0, width=device-width' />");

        builder.Append(@"
	<link rel='apple-touch-icon' href='Images/apple-touch-icon.png' sizes='180x180' />");

        // The description, cut or not, fills the single-quoted content attribute as given.
        builder.AppendFormat(MetaDescription, HTML);

        builder.Append(@"
	<link href='Styles/Dialog.css' rel='stylesheet' type='text/css' />");

        builder.Append(@"
	<script src='Scripts/Dialog.js' type='text/javascript'></script>");

        return builder.ToString();
    }

    /// <summary>
    /// Puts the cut text in front of the builder's content and returns only the cut text.
    /// </summary>
    private static string CreateLongDescription(StringBuilder builder, string text, int startIndex)
    {
        // LastIndexOf searches backward from index min(startIndex, length - 1), so the cut lands
        // on a space and drops it. With no space the cut falls at startIndex, which the caller's
        // length check keeps within the text.
        int n = text.LastIndexOf(' ', Math.Min(startIndex, text.Length - 1));
        if (n < 0)
        {
            n = startIndex;
        }
        // These edits move the cut text in front of the doctype and end the content with tags that
        // close the title and open the description; none of this survives BuildPageTitle's clear.
        builder.Replace(PageHeaderStart, HeadMetaIcons);
        builder.Insert(0, @"<!DOCTYPE html>
<html>
<head>
	<title>");
        builder.Insert(0, text.Substring(0, n));
        builder.Append(@"</title>
	<meta name='description' content='");

        return text.Substring(0, n);
    }

    /// <summary>
    /// Each name is looked up in the project's resources, and the texts are joined inside one
    /// script element followed by a fixed style block.
    /// </summary>
    public static string BuildResourceList(params string[] scripts)
    {
        ResourceManager rm = Resources.ResourceManager;
        StringBuilder builder = new StringBuilder();

        builder.Append(ScriptOpenTag);
        foreach (string item in scripts)
        {
            // GetString returns null for an unknown name, so a missing resource throws here; every
            // double quote in the text becomes a single quote, including quotes inside string
            // literals.
            builder.Append(rm.GetString(item).Replace(@"""", "'"));
        }
        builder.Append(ScriptCloseTag);

        // The settings and textBold classes style BuildFieldList's output, txtbox styles the
        // inputs in the field constants, and #overlay styles the overlay div.
        builder.Append(@"<style type=""text/css"">
	#overlay {position:relative;padding:0;width:100%;height:100%;background-color:#000;
		filter:alpha(opacity=40);-moz-opacity:0.4;opacity:0.4;}
	.settings{margin:2px; padding:2px; color:blue;}
	.lblText{margin:2px;}
	.txtbox {margin-bottom: 4px; width:100%;}
	.textBold{font-weight:bold;}
	.textOR{margin:4px auto;}
	.inneritem{margin-left:8px;}
	#divSubTitle {margin-top: 6px;}
</style>");

        return builder.ToString();
    }
}
