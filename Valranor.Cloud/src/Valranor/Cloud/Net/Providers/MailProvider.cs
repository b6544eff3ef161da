using System;

namespace Valranor.Cloud.Net.Providers.MailProvider
{
    /// <summary>
    /// The administration side of a domain's mail server: signing in as its administrator and
    /// creating the domain's mailboxes.
    /// </summary>
    public interface IMailProvider : IDisposable
    {
        bool Connect(string host, string adminId, string adminPassword, string providerData);

        void CreateAccount(string accountName, string password, string domainName, string displayName);
    }

    public static class MailProviderFactory
    {
        /// <summary>
        /// The provider named by the gateway's e-mail provider setting, with its files in providerFolder.
        /// </summary>
        public static IMailProvider GetProvider(string providerName, string providerFolder)
        {
            return new MailServerProvider(providerName, providerFolder);
        }
    }
}
