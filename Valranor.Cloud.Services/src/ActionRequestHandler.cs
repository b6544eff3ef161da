/*
 * Validates and dispatches incoming action requests, sets CORS response headers and works out the
 * caller's IP address. Settings read once in the static constructor are shared by every call: the
 * proxy level count, and the allowed-origin set with its deny flag. HandleRequest checks the
 * action name, the input record and the entity name in that order. It then passes the request to
 * an ActionDirector: Connect for the connect action, Direct for any other. Exceptions become an
 * error message on the response, and unexpected ones are also appended to a log file whose
 * directory comes from app settings.
 */
using Valranor.Cloud.Core;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Transport;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;

internal static class ActionRequestHandler
{
    #region private
    /// <summary>
    /// Entity names must match this pattern or HandleRequest rejects the request before any
    /// dispatch.
    /// </summary>
    private static readonly Regex makeRegexFromList = new Regex(Resources.regexRemoteLists);
    /// <summary>
    /// Number of proxy hops to step back through the forwarded-address list; 0 or less disables
    /// that list.
    /// </summary>
    private static readonly int activeLevels = 0;
    private static readonly bool denyAll = false;
    /// <summary>
    /// Lowercased allowed origins, matched against the lowercased Origin header in
    /// ApplyCorsHeaders.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> setRemoteLists = null;

    // inizializzazione statica
    static ActionRequestHandler()
    {
        // estrae eventuale configurazione del numero di livelli di proxy da considerare
        string nLevels = ConfigurationManager.AppSettings[Resources.levelsXff];
        // When the setting is missing, empty or not a number, activeLevels stays 0, since a failed
        // TryParse writes 0.
        if (!string.IsNullOrEmpty(nLevels))
        {
            Int32.TryParse(nLevels, out activeLevels);
        }

        // determina l'insieme degli ip validi
        string remoteListsAddressesOnly = ConfigurationManager.AppSettings[Resources.remoteLists];
        if (!string.IsNullOrEmpty(remoteListsAddressesOnly))
        {
            // Resources.remoteComma occurrences are stripped before splitting on commas; empty
            // entries are dropped, so a trailing comma adds nothing.
            remoteListsAddressesOnly = remoteListsAddressesOnly.Replace(Resources.remoteComma, "");
            remoteListsAddressesOnly = remoteListsAddressesOnly.ToLowerInvariant();
            string[] remoteListsAddresses = remoteListsAddressesOnly.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            setRemoteLists = new System.Collections.Generic.HashSet<string>(remoteListsAddresses);
            // A deny entry in the list turns off echoing for every origin, including those also
            // listed.
            denyAll = setRemoteLists.Contains(Resources.deny);
        }
        else
        {
            // An empty set rather than null lets ApplyCorsHeaders call Contains without a null
            // check.
            setRemoteLists = new System.Collections.Generic.HashSet<string>();
            denyAll = false;
        }
    }

    /// <summary>
    /// Restituisce l'indirizzo del client che ha effettuato la request al server
    /// </summary>
    private static string getClientIpAdress()
    {
        OperationContext context = OperationContext.Current;
        MessageProperties messageProperties = context.IncomingMessageProperties;
        HttpRequestMessageProperty requestMsg = (HttpRequestMessageProperty)messageProperties[HttpRequestMessageProperty.Name];

        RemoteEndpointMessageProperty endpointMsgProp = (RemoteEndpointMessageProperty)messageProperties[RemoteEndpointMessageProperty.Name];

        // The header2 value wins over the header1 value when both are present.
        string clientIpAddress = requestMsg.Headers[Resources.header2] ??
                                 requestMsg.Headers[Resources.header1];

        // With no forwarded list, or with proxy levels disabled, the address comes from X-Real-IP,
        // then from the remote endpoint, then from Resources.ipLocalHost when there is no endpoint
        // property.
        if (clientIpAddress == null || activeLevels < 1)
        {
            string addr = requestMsg.Headers["X-Real-IP"];

            return addr ?? (endpointMsgProp == null ? Resources.ipLocalHost : endpointMsgProp.Address);
        }
        else
        {
            string[] addresses = clientIpAddress.Split(new Char[] { ',' });
            // Counts activeLevels entries back from the end of the list, or takes the last entry
            // when the list is no longer than that. With activeLevels 2 and "a,b,c", the index is
            // 3-2=1, giving "b". With activeLevels 3 and "a,b", the index is 2-1=1, also "b".
            return addresses[addresses.Length - (addresses.Length <= activeLevels ? 1 : activeLevels)];
        }
    }

    /// <summary>
    /// Determina il flag access control delle risposte
    /// </summary>
    internal static bool ApplyCorsHeaders(string httpMethod, WebHeaderCollection inputHeaders, WebHeaderCollection outputHeaders)
    {
        // verifica se l'indirizzo è ammesso 
        string origin = inputHeaders[Resources.headerOrigin];
        if (!string.IsNullOrEmpty(origin))
        {
            // The original Origin value is echoed, not the lowercased copy used for the lookup.
            if (!denyAll && setRemoteLists.Contains(origin.ToLowerInvariant()))
                outputHeaders.Add(Resources.accessControl, origin);
            // The credentials header is added whenever an Origin header is present, whether or not
            // the origin was allowed.
            outputHeaders.Add(Resources.accessControlCredential, Resources.accessControlCredentialTrue); //altrimenti il client non rilegge il cookie
        }

        // se method --> options aggiunge altri headers ad hoc
        if (Resources.httpOptions.Equals(httpMethod, StringComparison.OrdinalIgnoreCase))
        {
            outputHeaders.Add(Resources.header3, Resources.file);
            outputHeaders.Add(Resources.header4, Resources.httpHead);
            outputHeaders.Add(Resources.header5, Resources.httpGet);
            // Returns true only for the OPTIONS method, compared case-insensitively, after adding
            // its three extra headers.
            return true;
        }
        else
            return false;

    }

    /// <summary>
    /// Chiamata come prima azione dell'host se il client non è detto sia un browser. 
    /// </summary>
    internal static ActionResponse HandleRequest(ActionRequest actionRequest, string clientIpAddress = null)
    {
        // The checks run in order: action name, input record, then entity name. Each failure
        // returns a response holding only an error message.
        if (string.IsNullOrEmpty(actionRequest.ActionName))
            return new ActionResponse { ErrorMessage = Resources.richiestaSemanticamenteNonValidaMessage };

        ActionDirector actionDirector = new ActionDirector();

        // Controlla che il nome dell'entità sia un Id valido (non deve essere interpretabile come un elemento della path relativa)
        Record inputRecord = actionRequest.Input;
        if (inputRecord == null)
            return new ActionResponse { ErrorMessage = Resources.exceptionUnreviewableMessage };

        string entityName = inputRecord.EntityName;
        // Controlla il nome dell'entità non venga presentata una injection point per la risorsa target all'attaccante  e gli errori 
        if (string.IsNullOrEmpty(entityName) || !makeRegexFromList.IsMatch(entityName))
            return new ActionResponse { ErrorMessage = Resources.exceptionUnauthorizedMessage };

        ActionResponse actionResponse = new ActionResponse();

        try
        {
            // indirizzo del client
            string address = clientIpAddress ?? getClientIpAdress();

            // elabora ed invia la risposta
            if (actionRequest.ActionName.Equals(Resources.connectId, StringComparison.OrdinalIgnoreCase))
                actionResponse.Output = actionDirector.Connect(address, inputRecord);
            else
                actionResponse.Output = actionDirector.Direct(actionRequest.SessionId, address, actionRequest.ActionName, inputRecord);
        }
        catch (ArgumentException ex)
        {
            actionResponse.ErrorMessage = ex.Message;
        }
        catch (System.AccessViolationException ex)
        {
            actionResponse.ErrorMessage = ex.Message;
        }
        catch (System.Data.Common.DbException ex)
        {
            // The database message is cut down to a fragment located by the Resources.db2 and db3
            // markers; when db2 is absent, a db4 occurrence is replaced by db5 instead.
            int i = ex.Message.LastIndexOf(Resources.db2, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                int j = ex.Message.LastIndexOf(Resources.db4, StringComparison.OrdinalIgnoreCase);
                actionResponse.ErrorMessage = j < 0 ? ex.Message : ex.Message.Substring(0, j) + Resources.db5 +
                                                                   ex.Message.Substring(j + 5);
            }
            else
            {
                i = ex.Message.IndexOf(Resources.db3, i + 11, StringComparison.OrdinalIgnoreCase);
                i++;
                int j = ex.Message.IndexOf(Resources.db2, i, StringComparison.Ordinal);
                actionResponse.ErrorMessage = j < 0 ? ex.Message.Substring(i) : ex.Message.Substring(i, j - i);
            }
        }
        catch (System.Security.Cryptography.CryptographicException cryptoText)
        {
            // Cryptographic failures return a fixed message rather than the exception text.
            actionResponse.ErrorMessage = Resources.exceptionCipherMessage;
        }
        catch (Exception ex)                     // eccezione generica
        {
            // Every message except the validation one is logged; all messages are still returned
            // to the client.
            string[] exceptionAllowed = { Resources.validationErrorMessage };
            if (Array.IndexOf(exceptionAllowed, ex.Message) < 0)
                appendToLog(ex);
            actionResponse.ErrorMessage = ex.Message;
        }
        finally
        {
            // FinalizeRequest runs after each dispatch attempt, whether it succeeded or threw.
            actionDirector.FinalizeRequest();
        }

        return actionResponse;
    }

    /// <summary>
    /// Scrive su file per logging.
    /// </summary>
    private static void appendToLog(Exception ex)
    {
        char separatorChar = System.IO.Path.DirectorySeparatorChar;
        string sep = separatorChar.ToString();
        try
        {
            string dirPath = ConfigurationManager.AppSettings[Resources.key];
            // A null or empty setting throws here, and the outer catch swallows that failure.
            if (dirPath[dirPath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                dirPath += sep;
            // Gives the directory, then Resources.directoryLog, then Resources.logHost. The writer
            // opens in append mode, so entries accumulate.
            string filePath = dirPath + Resources.directoryLog + sep + Resources.logHost;

            using (StreamWriter logger = new StreamWriter(filePath, true))
            {
                // scrive la data
                logger.WriteLine(Resources.title);
                logger.WriteLine(DateTime.Now.ToString(Resources.format));
                // restituisce i dati caricati nell'eccezione
                ex.Data[Resources.random] = DateTime.Now.Ticks;
                logger.Write(ex.ToString());
                logger.WriteLine("");
                logger.WriteLine(Resources.titleEnd);
            }
        }
        catch (Exception writingException)
        {
            // A logging failure is recorded on the exception's Data instead of being rethrown, so
            // it never escapes HandleRequest.
            ex.Data[Resources.exception] = writingException.Message;
        }
    }
    #endregion
}
