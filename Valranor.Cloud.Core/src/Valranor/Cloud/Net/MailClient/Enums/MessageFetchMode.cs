namespace Valranor.Cloud.Net.MailClient.Enums
{
    public enum MessageFetchMode
    {
        /// <summary>
        /// The whole message, with its body and files.
        /// </summary>
        Full,
    }
}
