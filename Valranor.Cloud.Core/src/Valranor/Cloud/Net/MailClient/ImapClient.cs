using System;
using System.Collections.Generic;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Valranor.Cloud.Net.MailClient.Enums;

namespace Valranor.Cloud.Net.MailClient
{
    /// <summary>
    /// An IMAP mailbox, over MailKit: connect, sign in, find folders and read their messages.
    /// </summary>
    internal sealed class ImapClient : IDisposable
    {
        private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
        private readonly string host;
        private readonly int port;
        private readonly bool implicitTls;

        public ImapClient(string host, int port, bool implicitTls, bool validateCertificate)
        {
            this.host = host;
            this.port = port;
            this.implicitTls = implicitTls;
            if (!validateCertificate)
            {
                client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }

            Folders = new Folders(client);
        }

        public Folders Folders { get; }

        public bool Connect()
        {
            try
            {
                client.Connect(host, port, implicitTls ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
                return client.IsConnected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Login(string userName, string password)
        {
            try
            {
                client.Authenticate(userName, password);
                return true;
            }
            catch (AuthenticationException)
            {
                return false;
            }
        }

        public void Logout()
        {
            client.Disconnect(true);
        }

        public void Disconnect()
        {
            client.Disconnect(false);
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    internal sealed class Folders
    {
        private readonly MailKit.Net.Imap.ImapClient client;

        internal Folders(MailKit.Net.Imap.ImapClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The folder of that name, or null when the mailbox has none.
        /// </summary>
        public Folder this[string name]
        {
            get
            {
                if (name.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                {
                    return new Folder(client.Inbox);
                }

                try
                {
                    return new Folder(client.GetFolder(name));
                }
                catch (FolderNotFoundException)
                {
                    return null;
                }
            }
        }

        public void Add(string name)
        {
            client.GetFolder(client.PersonalNamespaces[0]).Create(name, true);
        }
    }

    internal sealed class Folder
    {
        private readonly IMailFolder folder;

        internal Folder(IMailFolder folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Takes "UID n:*" and returns the messages from that UID on, at most limit of them
        /// (any number when negative).
        /// </summary>
        public IEnumerable<Message> Search(string query, MessageFetchMode mode, int limit)
        {
            folder.Open(FolderAccess.ReadWrite);
            var start = query.Substring(query.IndexOf(' ') + 1).Split(':')[0];
            var uids = folder.Search(SearchQuery.Uids(new UniqueIdRange(new UniqueId(uint.Parse(start)), UniqueId.MaxValue)));
            var messages = new List<Message>();
            foreach (var uid in uids)
            {
                // A range ending in * also matches the highest UID when it is below the start.
                if (uid.Id < uint.Parse(start))
                {
                    continue;
                }

                if (limit >= 0 && messages.Count >= limit)
                {
                    break;
                }

                messages.Add(new Message(folder, uid, folder.GetMessage(uid)));
            }

            return messages;
        }
    }
}
