namespace Valranor.Cloud.Core.Parsers
{
    /// <summary>
    /// Fields of the Mail record that a received e-mail becomes.
    /// </summary>
    internal static class MailKeys
    {
        public const string SUBJECT = "Subject";
        public const string DATE = "Date";
        public const string FROM = "From";
        public const string TO = "To";
        public const string CC = "Cc";
        public const string BODY = "Body";
        public const string BODY_HTML = "IsBodyHtml";
        public const string LOCATION = "Location";
        public const string MAIL_ID = "MessageId";
        public const string REPLY_IDS = "InReplyTo";
        public const string REFERENCES = "References";
    }
}
