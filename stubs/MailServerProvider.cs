// Stand-in for the mail server's administration API, which is outside code. No mail server is reached
// from here: Connect answers false, so the installer creates no mailboxes.
namespace Valranor.Cloud.Net.Providers.MailProvider
{
    internal sealed class MailServerProvider : IMailProvider
    {
        public MailServerProvider(string providerName, string providerFolder)
        {
        }

        public bool Connect(string host, string adminId, string adminPassword, string providerData) => false;

        public void CreateAccount(string accountName, string password, string domainName, string displayName)
            => throw new System.InvalidOperationException("No mail server is connected.");

        public void Dispose()
        {
        }
    }
}
