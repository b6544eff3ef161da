/// <summary>
/// Names, settings keys, headers and messages of the action service's request handler, notification
/// poller, async request processor and push notifications.
/// </summary>
internal static class Resources
{
    // ActionRequestHandler: entity names, client address, CORS
    internal const string regexRemoteLists = "^[A-Za-z_][A-Za-z0-9_]*$";
    internal const string levelsXff = "ProxyLevels";
    internal const string remoteLists = "AllowedOrigins";
    internal const string remoteComma = " ";
    internal const string deny = "deny";
    internal const string header1 = "X-Forwarded-For";
    internal const string header2 = "X-Original-Forwarded-For";
    internal const string header3 = "Access-Control-Allow-Methods";
    internal const string header4 = "Access-Control-Allow-Headers";
    internal const string header5 = "Access-Control-Max-Age";
    internal const string file = "POST, GET, OPTIONS";
    internal const string httpHead = "Content-Type, Accept, Authorization, x-whiteprint-sessionid";
    internal const string httpGet = "86400";
    internal const string ipLocalHost = "127.0.0.1";
    internal const string headerOrigin = "Origin";
    internal const string accessControl = "Access-Control-Allow-Origin";
    internal const string accessControlCredential = "Access-Control-Allow-Credentials";
    internal const string accessControlCredentialTrue = "true";
    internal const string httpOptions = "OPTIONS";
    internal const string connectId = "authenticate";

    // ActionRequestHandler: answers
    internal const string richiestaSemanticamenteNonValidaMessage = "The request names no action.";
    internal const string exceptionUnreviewableMessage = "The request has no input record.";
    internal const string exceptionUnauthorizedMessage = "The entity name is not valid.";
    internal const string exceptionCipherMessage = "The data could not be decrypted.";
    internal const string validationErrorMessage = "The record is not valid.";
    internal const string db2 = "[Microsoft]";
    internal const string db3 = "]";
    internal const string db4 = "ERROR";
    internal const string db5 = "Error";

    // ActionRequestHandler: log
    internal const string key = "Valranor.Cloud.InstallationRootPath";
    internal const string directoryLog = "Logs";
    internal const string logHost = "ActionService.log";
    internal const string title = "----- request failed -----";
    internal const string titleEnd = "----- end -----";
    internal const string format = "yyyy-MM-dd HH:mm:ss";
    internal const string random = "Ticks";
    internal const string exception = "Exception";

    // XmlFeedPoller
    internal const string xPathQuery = "//notification";
    internal const string toSupport = "toSupport";
    internal const string toSupportFalse = "false";
    internal const string attribKey = "key";
    internal const string notificationLog = "Notifications.log";
    internal const string wtgKeyEntity = "Session";
    internal const string wtgInnerKeys = "DomainName";
    internal const string wtgActionEntity = "Notification";
    internal const string notificationManagerAction = "SendNotifications";
    internal const string messagge1 = "yyyy-MM-dd HH:mm:ss";
    internal const string messagge2 = " notifications of ";
    internal const string messagge3 = " failed: ";
    internal const string message4 = " no session for ";
    internal const string exception1 = " error reading the request: ";

    // FileDropProcessor
    internal const string directoryWuDownload = "AsyncRequests";
    internal const string happyDownloader1 = "*";
    internal const string wu1 = "AsyncRequests.log";
    internal const string format2 = "yyyy-MM-dd HH:mm:ss";
    internal const string message2 = " async request failed";
    internal const string message3 = "watching the async request folder failed";
    internal const string exception2 = "----- exception -----";
    internal const string exception3 = "Watching the async request folder again: ";
    internal const string exception4 = "watching {0} after {1} of {2} tries";
    internal const string exceptionEnd = "----- end -----";

    // NotificationContent
    internal const string icon = "default";
    internal const string sound = "default";
}
