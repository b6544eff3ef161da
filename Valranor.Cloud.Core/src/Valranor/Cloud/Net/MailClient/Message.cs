using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MimeKit;

namespace Valranor.Cloud.Net.MailClient
{
    /// <summary>
    /// A message of a folder, with its addresses, body, headers and files.
    /// </summary>
    internal sealed class Message
    {
        private readonly IMailFolder folder;
        private readonly UniqueId uid;

        internal Message(IMailFolder folder, UniqueId uid, MimeMessage message)
        {
            this.folder = folder;
            this.uid = uid;
            From = message.From.Mailboxes.Select(m => new MailAddress(m)).FirstOrDefault();
            To = message.To.Mailboxes.Select(m => new MailAddress(m)).ToList();
            Cc = message.Cc.Mailboxes.Select(m => new MailAddress(m)).ToList();
            Subject = message.Subject;
            Date = message.Date == DateTimeOffset.MinValue ? (DateTime?)null : message.Date.UtcDateTime;
            Body = new MessageBody(message.HtmlBody, message.TextBody);
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in message.Headers)
            {
                Headers[header.Field] = header.Value;
            }

            Attachments = message.Attachments.OfType<MimePart>().Select(p => new Attachment(p)).ToList();
            EmbeddedResources = message.BodyParts.OfType<MimePart>()
                .Where(p => !p.IsAttachment && !(p is TextPart)).Select(p => new Attachment(p)).ToList();
        }

        public MailAddress From { get; }

        public IEnumerable<MailAddress> To { get; }

        public IEnumerable<MailAddress> Cc { get; }

        public string Subject { get; }

        public DateTime? Date { get; }

        public MessageBody Body { get; }

        public IDictionary<string, string> Headers { get; }

        public IEnumerable<Attachment> Attachments { get; }

        public IEnumerable<Attachment> EmbeddedResources { get; }

        /// <summary>
        /// Free for the reader's own use.
        /// </summary>
        public string Mailer { get; set; }

        public bool Seen
        {
            set
            {
                if (value)
                {
                    folder.AddFlags(uid, MessageFlags.Seen, true);
                }
                else
                {
                    folder.RemoveFlags(uid, MessageFlags.Seen, true);
                }
            }
        }

        /// <summary>
        /// Deletes the message from the server's folder.
        /// </summary>
        public void Remove()
        {
            folder.AddFlags(uid, MessageFlags.Deleted, true);
            folder.Expunge();
        }
    }

    internal sealed class MessageBody
    {
        internal MessageBody(string html, string text)
        {
            Html = html;
            Text = text ?? string.Empty;
        }

        public bool HasHtml => Html != null;

        public string Html { get; }

        public string Text { get; }
    }

    internal sealed class Attachment
    {
        private readonly MimePart part;

        internal Attachment(MimePart part)
        {
            this.part = part;
            FileName = part.FileName ?? part.ContentId;
        }

        public string FileName { get; }

        public byte[] FileData { get; private set; }

        /// <summary>
        /// Decodes the file's content into FileData.
        /// </summary>
        public void Download()
        {
            using (var stream = new MemoryStream())
            {
                part.Content.DecodeTo(stream);
                FileData = stream.ToArray();
            }
        }
    }

    internal sealed class MailAddress
    {
        private readonly MailboxAddress address;

        internal MailAddress(MailboxAddress address)
        {
            this.address = address;
        }

        /// <summary>
        /// "Name &lt;address&gt;", or the address alone when it has no name.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(address.Name) ? address.Address : address.Name + " <" + address.Address + ">";
        }
    }
}
