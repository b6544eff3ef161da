using Valranor.Cloud.Core;
using Valranor.Cloud.Toolkit.Data;
using System;
using System.IO;
using System.Xml;

internal static class XmlFeedPoller
{
    #region private
    private static bool isActive = false;                           // abilita la post notifier
    private static string wtgPath = null;                           // il path del file xml
    private static string wtgLogPath = null;                        // path per il file di log
    private static XmlDocument wtgNotifications = null;             // la struttura xml che specifica le notifiche
    private static ActionDirector director = null;                  // per la gestione delle richieste alle wu
    private static Record notificationRequest = null;               // la request associata ad ogni notifica ricevuta
    private static Record actionRequest = null;                     // la request associata ad ogni azione

    /// <summary>
    /// true se il ciclo di invio delle notifiche è attivo.
    /// </summary>
    public static bool IsPolling
    {
        get { return isActive; }
    }

    /// <summary>
    /// Ciclo di invio delle notifiche con le relative chiavi di ricerca
    /// </summary>
    private static void sendNotifications()
    {
        XmlNodeList notifications;
        try
        {
            // Reloaded every pass, so edits to the file take effect on the next cycle.
            wtgNotifications.Load(wtgPath);
            notifications = wtgNotifications.SelectNodes(Resources.xPathQuery);
            if (notifications != null)
            {
                foreach (XmlNode xnotification in notifications)
                {
                    string key = retrieveKey(xnotification);
                    if (!string.IsNullOrEmpty(key))
                    {
                        // The same Record is reused for every notification, so each key overwrites
                        // the previous one. It relies on Initialize having created exactly one
                        // field.
                        notificationRequest.Fields[0].Value = key;         // inizializza con la chiave della notifica
                        string sessionId = null;
                        try
                        {
                            // If Connect throws, sessionId stays null; the log then takes the
                            // second message form and no Disconnect is attempted.
                            sessionId = director.Connect(string.Empty, notificationRequest);
                            director.Direct(sessionId, string.Empty, Resources.notificationManagerAction, actionRequest);
                        }
                        catch (System.Exception ex)
                        {
                            string logRecord = !string.IsNullOrEmpty(sessionId) ? DateTime.Now.ToString(Resources.format) + Resources.messagge2 +
                                    key + Resources.messagge3 + ex.Message :
                                    DateTime.Now.ToString(Resources.messagge1) + Resources.message4 + key;

                            using (StreamWriter writer = new StreamWriter(wtgLogPath, true))
                            {
                                writer.WriteLine(logRecord);
                            }
                            // Waits 10 seconds after each failed notification before the next key,
                            // which lengthens the pass.
                            System.Threading.Thread.Sleep(10000);
                        }
                        finally
                        {
                            // Runs after a failed Direct too, so any session that was opened is
                            // always closed.
                            if (!string.IsNullOrEmpty(sessionId))
                                director.Disconnect(sessionId);
                        }
                    }

                }
            }
        }
        catch (SystemException ex)
        {
            using (StreamWriter writer = new StreamWriter(wtgLogPath, true))
            {
                writer.WriteLine(DateTime.Now.ToString(Resources.format) + Resources.exception1 + ex.Message);
            }
        }
    }

    /// <summary>
    /// Restituisce il valore della key della notifica, oppure null se la key è assente
    /// o se la notifica è esclusa dall'attributo toSupport.
    /// </summary>
    private static string retrieveKey(XmlNode xnotification)
    {
        if (xnotification.Attributes == null)
            return null;

        XmlAttribute toSupportAttribute = xnotification.Attributes[Resources.toSupport];
        // Only an explicit false-like value, compared case-insensitively, excludes a notification;
        // a missing attribute keeps it.
        if (toSupportAttribute != null && Resources.toSupportFalse.Equals(toSupportAttribute.Value, StringComparison.OrdinalIgnoreCase))
            return null;
        XmlAttribute keyAttribute = xnotification.Attributes[Resources.attribKey];
        // An empty key attribute returns an empty string, which the caller also skips.
        return (keyAttribute == null) ? null : keyAttribute.Value;
    }

    #region new methods
    /// <summary>
    /// La director è inizializzata:
    /// 1) con le istruzioni in schema xml in wtGNotifications
    /// 2) la request viene aggiornata in sendNotification
    /// </summary>
    internal static void Initialize(string wtgNotificationsPath, string wtgLogPath)
    {
        XmlFeedPoller.wtgPath = wtgNotificationsPath;
        // Joined by plain concatenation; no path separator is added.
        XmlFeedPoller.wtgLogPath = wtgLogPath + Resources.notificationLog;
        wtgNotifications = new XmlDocument();
        // DTDs and external entities in the file are not resolved.
        wtgNotifications.XmlResolver = null;
        director = new ActionDirector();

        notificationRequest = new Record();
        notificationRequest.EntityName = Resources.wtgKeyEntity;
        notificationRequest.Fields = new Field[] { new Field() 
                                                        { 
                                                            Key = Resources.wtgInnerKeys
                                                        }
                                                 };
        actionRequest = new Record();
        actionRequest.EntityName = Resources.wtgActionEntity;                                    
        // The action request carries no fields.
        actionRequest.Fields = new Field[0];
    }

    /// <summary>
    /// Avvia il ciclo di invio delle notifiche.
    /// </summary>
    internal static void Run()
    {
        // Blocks the calling thread until Stop. Stop only takes effect after the current pass and
        // its 60-second sleep end.
        isActive = true;
        while (isActive)
        {
            sendNotifications();
            System.Threading.Thread.Sleep(60000);             // causa un delay fisso tra un ciclo e il successivo
        }
    }

    /// <summary>
    /// Ferma il ciclo di invio delle notifiche.
    /// </summary>
    internal static void Stop()
    {
        isActive = false;
    }
    #endregion

    #endregion
}
