/*
 * Reads new mail from the IMAP server named in the default domain record and stores each message
 * as a "Mail" record, with its attachments, embedded resources and oversized bodies uploaded
 * against the new record's id. Perform connects, logs in, finds the inbox and searches from a
 * configured UID onward. It then hands each message to ProcessMessage, which runs the create
 * action and then the upload action through ActionDirector. Every upload goes through
 * UploadAttachement, which writes the bytes into a temporary folder when the upload action throws.
 * A copy of each body is saved to a "processed" folder, or to "unprocessed" along with an
 * exception report when handling fails.
 */
using System;
using System.IO;
using System.Text;
using Valranor.Cloud.Core.Parsers;
using Valranor.Cloud.Net.MailClient;
using Valranor.Cloud.Net.MailClient.Enums;
using Valranor.Cloud.Toolkit.Configurations;
using Valranor.Cloud.Toolkit.Data;
using System.Collections.Generic;
using Valranor.Cloud.IO.Files;
using Valranor.Cloud.Core.Actions;

namespace Valranor.Cloud.Core.Actors.EmailActors
{
    /// <summary>
    /// Acts as both processor and validator for the mail-receiving step; it keeps no per-instance
    /// state, only the two action records shared by every call.
    /// </summary>
    internal class ReceiveEmails : IRecordProcessor, IRecordValidator
    {
        /// <summary>
        /// Both action records are loaded once, when the type is first used, and are reused for
        /// every message.
        /// </summary>
        private static readonly Record _createAction = ActionDirector.GetActionRecord("CreateMailAction");
        private static readonly Record _uploadAction = ActionDirector.GetActionRecord("UploadFileAction");

        /// <summary>
        /// Accepts every record and returns it unchanged.
        /// </summary>
        public Record Validate(Record data)
        {
            // Nothing to do as of now.
            return data;
        }

        /// <summary>
        /// Returns an empty string on every path that returns; failure to connect or log in throws
        /// ArgumentException instead.
        /// </summary>
        public object Perform(Record data)
        {
            // A missing record, an empty Line1 (the host passed to the client) or an empty Town
            // (the starting UID for the search) ends the run before any connection is made.
            AddressDetails config = DomainKeyManager.GetDefaultRecord();
            if (config == null ||
                string.IsNullOrEmpty(config.Line1) ||
                string.IsNullOrEmpty(config.Town))
            {
                return string.Empty;
            }
            // An empty Line2 falls back to 143, so "993" gives port 993 and "" gives 143; text
            // that is not a number makes int.Parse throw.
            int port = !string.IsNullOrEmpty(config.Line2) ? int.Parse(config.Line2) : 143;
            var implicitTls = !string.IsNullOrEmpty(config.Line3) && bool.Parse(config.Line3);

            // The using block disposes the client on every exit, including the connect failure,
            // which throws without calling Disconnect.
            using (var client = new ImapClient(config.Line1, port, implicitTls, true))
            {
                if (!client.Connect())
                {
                    throw new ArgumentException("Could not connect to email server");
                }

                if (!client.Login(config.County, config.Province))
                {
                    // Disconnects explicitly before throwing, because the session was opened but
                    // never authenticated.
                    client.Disconnect();
                    throw new ArgumentException("Could not login to email server");
                }

                // Both spellings are tried because the folder lookup may be case-sensitive.
                var folder = client.Folders["Inbox"] ?? client.Folders["INBOX"];
                if (folder == null)
                {
                    client.Folders.Add("Processed");
                    client.Logout();
                    return string.Empty;
                }

                // Read once here because ProcessMessage creates and evicts its own contexts; each
                // message carries this value so those contexts can be built from it.
                string mailer = RequestContext.Current.CacheName;
                // Only messages from UID Town on are returned.
                var messages = folder.Search("UID " + config.Town + ":*", MessageFetchMode.Full, -1);
                foreach (var messageObject in messages)
                {
                    var message = messageObject as Message;
                    // Each message is flagged as seen before processing, so the flag is set even
                    // when ProcessMessage fails.
                    message.Seen = true;
                    message.Mailer = mailer;
                    ProcessMessage(message);
                }

                client.Logout();
            }

            return string.Empty;
        }

        /// <summary>
        /// Following are the steps we take to transfer data
        /// - The mail is saved as a record
        /// - Email attachments and embedded resources are uploaded for that record
        /// - If the email body is larger than 20k chars it is trimmed and the whole body is uploaded as a file
        /// </summary>
        private static void ProcessMessage(object mailObject)
        {
            var message = mailObject as Message;
            var fromAddress = message.From.ToString();
            var toAddress = GetFormattedMailAddress(message.To);
            var ccAddress = message.Cc != null ? GetFormattedMailAddress(message.Cc) : null;
            var subject = !string.IsNullOrEmpty(message.Subject) ? message.Subject : "Empty";
            var bodyHtml = message.Body.HasHtml;

            var body = bodyHtml ? message.Body.Html : message.Body.Text;
            var bodyIsLarge = body.Length > 20000;

            DateTime timeUtc = (message.Date != null ? message.Date.Value : DateTime.UtcNow).ToUniversalTime();
            var hasMailId = message.Headers.ContainsKey("Message-Id");
            var hasReply = message.Headers.ContainsKey("In-Reply-To");
            var hasReferences = message.Headers.ContainsKey("References");

            string mailId = hasMailId ? message.Headers["Message-Id"] : null;
            string reply = hasReply ? message.Headers["In-Reply-To"] : null;
            string reference = hasReferences ? message.Headers["References"] : null;

            // The Mail record keeps the truncated body when the body is over 20000 characters; the
            // full text is uploaded later as a file.
            var extractedData = new Record
            {
                EntityName = "Mail",
                Fields = new Field[]
                {
                    new Field
                    {
                        Key = MailKeys.SUBJECT,
                        Value = subject
                    },
                    new Field
                    {
                        Key = MailKeys.DATE,
                        Value = timeUtc
                    },
                    new Field
                    {
                        Key = MailKeys.FROM,
                        Value = fromAddress
                    },
                    new Field
                    {
                        Key = MailKeys.TO,
                        Value = toAddress
                    },
                    new Field
                    {
                        Key = MailKeys.CC,
                        Value = ccAddress
                    },
                    new Field
                    {
                        Key = MailKeys.BODY,
                        Value = bodyIsLarge ? TruncateBody(body, bodyHtml) : body
                    },
                    new Field
                    {
                        Key = MailKeys.BODY_HTML,
                        Value = bodyHtml
                    },
                    new Field
                    {
                        Key = MailKeys.LOCATION,
                        Value = "Email Crawler"
                    },
                    new Field
                    {
                        Key = MailKeys.MAIL_ID,
                        Value = mailId
                    },
                    new Field
                    {
                        Key = MailKeys.REPLY_IDS,
                        Value = reply
                    },
                    new Field
                    {
                        Key = MailKeys.REFERENCES,
                        Value = reference
                    }
                }
            };

            var fromStart = fromAddress.IndexOf('<') + 1;
            var fromEnd = fromAddress.IndexOf('>', fromStart);
            fromAddress = fromEnd > fromStart ? fromAddress.Substring(fromStart, fromEnd - fromStart) : fromAddress.Substring(fromStart);
            // Held outside the try so the finally block can evict whichever context is current
            // when an exception occurs.
            string seekCursor = null;
            try
            {
                var mailer = message.Mailer;
                seekCursor = RequestContext.Create(mailer, string.Empty, "new", new string[0]);

                // The value stored under "Seeker" for this sender is looked up inside the
                // temporary "new" context, which is then replaced by an "updated" context built
                // from that value.
                var cursorAfter = RecordStore.GetStringValue("Seeker", fromAddress);
                RequestContext.Evict(seekCursor);
                seekCursor = RequestContext.Create(mailer, cursorAfter, "updated", new string[0]);

                // The thread scope must exist before the create action runs; the finally block
                // releases it only if its Items were created.
                ThreadScope.Initialize();
                var entryId = ActionDirector.Execute(_createAction, extractedData, false) as string;

                // The body copy goes to "processed" as soon as the create action returns, even
                // when it returned no id.
                UploadToWebFolder(message, "processed");
                // Attachments, resources and the large body are uploaded only when the create
                // action returned a non-empty id, since every upload is tied to that id.
                if (!string.IsNullOrEmpty(entryId))
                {
                    // The Mail record is reused as the upload payload; UploadAttachement reads
                    // index 0 as the file name and index 1 as the bytes, so this order must be
                    // kept.
                    extractedData.Fields = new Field[]
                    {
                        new Field
                        {
                            Key = FileKeys.FILE_NAME
                        },
                        new Field
                        {
                            Key = FileKeys.FILE_DATA
                        },
                        new Field
                        {
                            Key = FileKeys.ENTRY_ID,
                            Value = entryId
                        }
                    };

                    // A per-entry temporary folder receives the files whose upload action fails.
                    var directory = FileFieldBinder.WithBasePathSeparator("TemporaryData") + entryId;
                    Directory.CreateDirectory(directory);

                    if (message.Attachments != null)
                    {
                        foreach (Attachment attachment in message.Attachments)
                        {
                            // Each attachment is downloaded before its name and data are read; the
                            // same payload is overwritten for each upload.
                            attachment.Download();
                            extractedData.Fields[0].Value = attachment.FileName;
                            extractedData.Fields[1].Value = attachment.FileData;
                            UploadAttachement(extractedData, directory);
                        }
                    }

                    if (message.EmbeddedResources != null)
                    {
                        foreach (Attachment attachment in message.EmbeddedResources)
                        {
                            attachment.Download();
                            extractedData.Fields[0].Value = attachment.FileName;
                            extractedData.Fields[1].Value = attachment.FileData;
                            UploadAttachement(extractedData, directory);
                        }
                    }

                    // Only set when the body is over 20000 characters, so the stored field holds
                    // the first part and this file holds the complete original.
                    if (bodyIsLarge)
                    {
                        extractedData.Fields[0].Value = "content." + (bodyHtml ? Html.HtmlFileExtenstion : Text.TextFileExtenstion);
                        extractedData.Fields[1].Value = Encoding.UTF8.GetBytes(body);
                        UploadAttachement(extractedData, directory);
                    }
                }
            }
            catch (Exception exception)
            {
                // Flags the failure on the current request context, and the message is still
                // removed in the finally block.
                RequestContext.Current[ApplicationKeys.HAS_EMAIL_EXCEPTION] = true;

                // Saves the subject and exception text, and the message body, to "unprocessed".
                UploadToWebFolder(exception, timeUtc, subject, "unprocessed");
                UploadToWebFolder(message, "unprocessed");
            }
            finally
            {
                // Runs after success and after failure alike, so a message is handled at most once
                // per search even when processing failed.
                message.Remove();
                if (seekCursor != null)
                {
                    RequestContext.Evict(seekCursor);
                }

                if (ThreadScope.Items != null)
                {
                    ThreadScope.Release();
                }
            }
        }

        /// <summary>
        /// Tries the upload action first. If it throws and the payload holds bytes, the bytes are
        /// written to directory/name and the usage counter grows by their length. If that write
        /// fails with a SystemException, the upload action's exception is thrown instead; without
        /// bytes, the failure ends here.
        /// </summary>
        private static void UploadAttachement(Record data, string directory)
        {
            try
            {
                ActionDirector.Execute(_uploadAction, data, false);
            }
            catch (Exception exception)
            {
                byte[] bytes = data.Fields[1].Value as byte[];
                if (bytes != null)
                {
                    try
                    {
                        // The file name comes from the mail, so it is resolved through
                        // GetPathInDirectory before the file is opened.
                        string filePath = GetPathInDirectory(directory, Convert.ToString(data.Fields[0].Value));
                        using (var fileStream = new FileStream(filePath, FileMode.Create))
                        {
                            fileStream.Write(bytes, 0, bytes.Length);
                        }
                        // Counts the bytes only after the file has been fully written.
                        DomainKeyManager.IncrementUsage(bytes.Length);
                    }
                    catch (SystemException)
                    {
                        throw exception;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves fileName under directory and throws when the result does not lie strictly
        /// inside it; for example "../x" resolves to the parent and throws, and an empty name
        /// resolves to the directory itself, failing the length check.
        /// </summary>
        private static string GetPathInDirectory(string directory, string fileName)
        {
            // The trailing separator stops a sibling such as "dir2" from passing a prefix check
            // against "dir".
            string basePath = Path.GetFullPath(directory + Path.DirectorySeparatorChar);
            string filePath = Path.GetFullPath(directory + Path.DirectorySeparatorChar + fileName);
            if (filePath.Length <= basePath.Length ||
                !filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("File name points outside of the target directory");
            }
            return filePath;
        }

        /// <summary>
        /// Deep clean the html to remove tags which will not be displayed or even visibile to the user
        /// </summary>
        private static string TruncateBody(string body, bool isHtml)
        {
            // Plain text is cut at 20000 characters; the caller only passes bodies longer than
            // that, so Substring cannot go out of range.
            if (!isHtml)
            {
                return body.Substring(0, 20000);
            }

            // Order matters: script and style blocks are removed whole before Strip drops the
            // remaining tags, so their contents never reach the text.
            StringBuilder htmlBody = new StringBuilder(body);

            StripFindReplace(htmlBody, @"<!.*?-->", "");
            StripFindReplace(htmlBody, @"&nbsp;", " ");

            StripTags(htmlBody, "script");
            StripTags(htmlBody, "style");

            // Carriage returns become line feeds after tags are gone, so "\r\n" turns into two
            // line feeds before the run collapsing below.
            Strip(htmlBody, '<', '>');
            htmlBody.Replace('\r', '\n');

            StripFindReplace(htmlBody, @"\n+", "\n");
            StripFindReplace(htmlBody, @"[\n]{3,}", "\n\n");

            // After stripping, HTML may end up under 20000 characters and is then returned whole.
            if (htmlBody.Length < 20000)
            {
                return htmlBody.ToString();
            }
            return htmlBody.ToString(0, 20000);
        }

        /// <summary>
        /// Find and replace.
        /// </summary>
        private static void StripFindReplace(StringBuilder html, string find, string replace)
        {
            // Repeats the replacement until the length stops changing, so matches created by an
            // earlier pass are also replaced; when find and replace have equal length, one pass
            // ends the loop.
            int length;
            do
            {
                length = html.Length;
                html.Replace(find, replace);
            } while (html.Length != length);
        }

        /// <summary>
        /// Strip any tag from a string. Includes any intermediate content.
        /// </summary>
        private static void StripTags(StringBuilder html, string tagName)
        {
            // Rebuilds the builder from a snapshot, copying only the text between blocks.
            string source = html.ToString();
            html.Clear();

            int pos = 0;
            int length = tagName.Length;
            // Matching ignores case, so "<SCRIPT" counts too; "<scripts" also matches, since only
            // the prefix is checked.
            int openTag = source.IndexOf("<" + tagName, pos, StringComparison.OrdinalIgnoreCase);

            while (openTag > -1)
            {
                // Text between the previous block end and this opening tag is kept.
                html.Append(source.Substring(pos, openTag - pos));

                int endTag = source.IndexOf("</" + tagName, openTag + length, StringComparison.OrdinalIgnoreCase);
                if (endTag > -1)
                {
                    // Moves from the start of the closing tag to its '>' so the whole closing tag
                    // is dropped.
                    endTag = source.IndexOf('>', endTag + length);
                }

                // An opening tag with no closing tag drops everything from it to the end, since
                // pos jumps to the end of the source.
                if (endTag < 0)
                {
                    pos = source.Length;
                    break;
                }
                pos = endTag + 1;
                openTag = source.IndexOf("<" + tagName, pos, StringComparison.OrdinalIgnoreCase);
            }

            // Appends whatever follows the last removed block, or nothing when pos reached the
            // end.
            html.Append(source.Substring(pos));
        }

        /// <summary>
        /// Strip from a string. Ignores any text inside a tag.
        /// </summary>
        private static void Strip(StringBuilder html, char openTag, char closeTag)
        {
            // Keeps only characters at nesting depth zero; "a<b>c" gives "ac", and nested "<<x>>"
            // is dropped whole because the depth reaches 2 and comes back to 0.
            string source = html.ToString();
            html.Clear();

            int openTagCount = 0;
            char character;

            for (int i = 0; i < source.Length; i++)
            {
                character = source[i];

                // Depth is raised before the append check and lowered after it, so both delimiters
                // themselves are always left out of balanced tags.
                if (character == openTag)
                {
                    openTagCount++;
                }

                if (openTagCount == 0)
                {
                    html.Append(character);
                }

                if (character == closeTag)
                {
                    openTagCount--;
                }
            }
        }

        /// <summary>
        /// Joins addresses with ';' and removes the trailing separator, so two addresses give "x;y"
        /// and an empty list gives "".
        /// </summary>
        private static string GetFormattedMailAddress(IEnumerable<MailAddress> mailAddresses)
        {
            StringBuilder to = new StringBuilder();
            foreach (MailAddress mailAddress in mailAddresses)
            {
                to.Append(mailAddress);
                to.Append(";");
            }

            if (to.Length > 0)
            {
                to.Remove(to.Length - 1, 1);
            }
            return to.ToString();
        }

        /// <summary>
        /// Saves the message body, HTML when present and otherwise text, as a file named from the
        /// mail date, under the given folder id.
        /// </summary>
        private static void UploadToWebFolder(Message mailMessage, string folderId)
        {
            // Falls back to local time here, while the exception overload converts the UTC time
            // back to local, so both names use local time.
            DateTime dateTime = mailMessage.Date != null ? mailMessage.Date.Value : DateTime.Now;
            var webContent = new Record
            {
                EntityName = "SaveFile",
                Fields = new Field[]
                {
                    new Field
                    {
                        // The name comes from the mail date, without slashes or colons. Two mails
                        // with the same date to the second share a name, and the fallback file opens
                        // with FileMode.Create, so the later one overwrites the earlier.
                        Key = FileKeys.FILE_NAME,
                        Value = dateTime.ToString("yyyy-MM-dd HH-mm-ss")
                    },
                    new Field
                    {
                        Key = FileKeys.FILE_DATA,
                        Value = Encoding.UTF8.GetBytes(mailMessage.Body.HasHtml ? mailMessage.Body.Html : mailMessage.Body.Text)
                    },
                    new Field
                    {
                        Key = FileKeys.ENTRY_ID,
                        Value = folderId
                    }
                }
            };

            var directory = FileFieldBinder.WithBasePathSeparator("TemporaryData") + folderId;
            UploadAttachement(webContent, directory);
        }

        /// <summary>
        /// Writes the subject and the full exception text, separated by a line feed, into the given
        /// folder.
        /// </summary>
        private static void UploadToWebFolder(Exception ex, DateTime mailDate, string subject, string folderId)
        {

            var webContent = new Record
            {
                EntityName = "SaveFile",
                Fields = new Field[]
                {
                    new Field
                    {
                        // The UTC date from ProcessMessage is converted back to local time so this
                        // name matches the one for the message body.
                        Key = FileKeys.FILE_NAME,
                        Value = mailDate.ToLocalTime().ToString("yyyy-MM-dd HH-mm-ss")
                    },
                    new Field
                    {
                        Key = FileKeys.FILE_DATA,
                        Value = Encoding.UTF8.GetBytes(subject + '\n' + ex.ToString())
                    },
                    new Field
                    {
                        Key = FileKeys.ENTRY_ID,
                        Value = folderId
                    }
                }
            };
            // Both overloads use the same folder path, so the exception report and the body copy
            // of one mail end up side by side.
            var directory = FileFieldBinder.WithBasePathSeparator("TemporaryData") + folderId;
            UploadAttachement(webContent, directory);
        }
    }
}
