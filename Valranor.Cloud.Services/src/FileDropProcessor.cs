using Valranor.Cloud.Core;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Transport;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Threading;

internal static class FileDropProcessor
{
    #region private
    private static bool isActive = false;                           // true se il watching è stato abilitato
    private static string wuPath = null;                            // path directory da monitorare
    private static string logPath = null;                           // path per il file di log
    private static ActionDirector director = null;                  // per la gestione delle richieste alle wu
    private static FileSystemWatcher watcher = null;                // gestore delle notifiche del file-system
    private static Thread downloader = null;                        // il thread che gestisce i download
    private static object syncDown = null;                          // semaforo per i download
    private static MemoryCache cache = null;                        // la cache che viene popolata da OnFileCreated()
    private static CacheItemPolicy cachePolicy = null;              // la cache viene svuotataa quando scade l'elemento

    /// <summary>
    /// true se il watching è abilitato.
    /// </summary>
    public static bool IsRunning
    {
        get { return isActive; }
    }

    /// <summary>
    /// Determina se l'host deve gestire le richieste di download in questa macchina.
    /// Prepara la directory dei download e, se la macchina che gestisce i download è questa,
    /// avvia il monitoraggio della directory.
    /// </summary>
    /// <returns>true se l'host deve monitorare</returns>
    internal static bool Start
    (
        string wuShared,
        string wuDownloadDir,
        string downloaderMachine
    )
    {
        int i = wuShared.LastIndexOf(Path.DirectorySeparatorChar);
        i = wuShared.LastIndexOf(Path.DirectorySeparatorChar, i - 1);
        System.Text.StringBuilder shared = new System.Text.StringBuilder(wuShared);
        shared.Length = i + 1;
        shared.Append(Resources.directoryWuDownload);
        shared.Append(Path.DirectorySeparatorChar);
        bool validate = !downloaderMachine.Equals(Resources.happyDownloader1, StringComparison.Ordinal);
        if (validate)
            shared.Append(downloaderMachine).Append(Path.DirectorySeparatorChar);
        string path = shared.ToString();
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);
        if (validate && !downloaderMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return false;

        wuPath = path;
        logPath = wuDownloadDir + Resources.wu1;
        director = new ActionDirector();
        downloader = new Thread(new ThreadStart(download));
        downloader.IsBackground = true;
        syncDown = new object();
        cache = MemoryCache.Default;
        cachePolicy = new CacheItemPolicy();
        cachePolicy.RemovedCallback = new CacheEntryRemovedCallback(OnCacheEntryRemoved);
        watcher = new FileSystemWatcher(wuPath);
        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
        watcher.IncludeSubdirectories = false;
        watcher.Created += new FileSystemEventHandler(OnFileCreated);
        watcher.Error += new ErrorEventHandler(OnWatcherError);
        watcher.EnableRaisingEvents = true;
        return true;
    }

    /// <summary>
    /// Viene chiamata automaticamente dal framework quando è stata rimossa la entry dalla cache.
    /// Se il motivo della rimozione è la scadenza, allora si richiama la funzione per processare
    /// le richieste in coda.
    /// </summary>
    internal static void OnCacheEntryRemoved(CacheEntryRemovedArguments arguments)
    {
        if (arguments.RemovedReason == CacheEntryRemovedReason.Expired)
            dequeueEvents();
    }

    /// <summary>
    /// Questo handler viene chiamato da FileSystemWatcher.
    /// L'evento da gestire è il nome del file aggiunto in directory.
    /// Come prima azione si reinizializza la cache, inserendo una scadenza tra un secondo.
    /// </summary>
    internal static void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        if (!isActive)
            return;

        cachePolicy.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(1000);
        cache.AddOrGetExisting(e.Name, e, cachePolicy);
    }

    /// <summary>
    /// Gestore dell'evento di errore della directory monitorata.
    /// Tenta il recupero del monitoraggio (fino a 30 tentativi, ogni 20 secondi) e registra l'esito nel log.
    /// </summary>
    internal static void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // scrittura sintetica dell'errore
        appendToLog(e.GetException(), Resources.message3);

        int delta = 20000;                              // tempo di attesa in ms
        int i = 0;                                      // contatore del loop
        int max = 30;                                   // massimo numero di tentativi

        try
        {
            // chiusura watcher
            watcher.EnableRaisingEvents = false;

            // tenta recovery
            while (!watcher.EnableRaisingEvents && i < max)
            {
                System.Threading.Thread.Sleep(delta);
                i++;
                try
                {
                    watcher.EnableRaisingEvents = true;
                }
                catch (Exception exRetry)
                {
                    appendToLog(exRetry, Resources.exception3 + i);
                }
            }

            appendToLog(new Exception(Resources.exception3), string.Format(Resources.exception4, watcher.EnableRaisingEvents, i, max));
        }
        catch (Exception ex)
        {
            appendToLog(ex, Resources.exception3 + i);
        }
    }

    /// <summary>
    /// Abilita il watching.
    /// </summary>
    internal static void Resume()
    {
        isActive = true;
        watcher.EnableRaisingEvents = true;
        dequeueEvents();
    }

    /// <summary>
    /// Disabilita il watching.
    /// </summary>
    internal static void Pause()
    {
        isActive = false;
        watcher.EnableRaisingEvents = false;
    }

    private static void dequeueEvents()
    {
        if (!downloader.IsAlive)
        {
            bool locked = false;
            try
            {
                Monitor.Enter(syncDown, ref locked);

                if (!downloader.IsAlive)
                {
                    downloader = new Thread(new ThreadStart(download));
                    downloader.IsBackground = true;
                    downloader.Start();
                }
            }
            finally
            {
                if (locked)
                    Monitor.Exit(syncDown);
            }
        }
    }

    private static void download()
    {
        // restituisce l'elenco dei nomi file dei download pendenti
        string[] fileNames = Directory.GetFiles(wuPath);

        //fino a che ci sono file pendenti in directory e il monitoraggio è attivo
        while (fileNames.Length > 0 && isActive)
        {
            processFiles(fileNames);
            string[] previous = fileNames;
            fileNames = Directory.GetFiles(wuPath);
            // i file rimasti non sono cambiati: si attende il prossimo evento
            if (fileNames.SequenceEqual(previous))
                break;
        }
    }

    private static void processFiles(string[] fileNames)
    {
        // numero di volte che può provare a ritrasmettere 
        // uno stesso request che ha sollevato una IO exception (es. perchè ancora il file non è stato rilasciato)  
        int retry = 0;
        // numero massimo di retry
        int maxRetry = 5;
        // flag per identificare la tipologia di eccezione, se = true è un'IO exception 
        bool ioException = false;

        // ciclo di emissione delle request che si trovano nella directory monitorata
        for (int i = 0; i < fileNames.Length; i++)
        {
            // nome del file contenente il request
            string fileName = fileNames[i];
            // inizializza per emissione log
            string request = "";

            if (!isActive)
                return;

            try
            {
                ioException = false;
                // recupera il contenuto della request
                request = File.ReadAllText(fileName, Encoding.UTF8);
                ioException = true;
                // dispatch della request
                director.ProcessAsyncRequest(request);
                // cancellazione request
                File.Delete(fileName);
                // azzeramento del contatore di tentativi
                retry = 0;
            }
            catch (System.IO.IOException ex)
            {
                // se ci sono altri tentativi e se l'eccezione si è verificata nella lettura del file
                if (retry < maxRetry && ioException == false)
                {
                    retry += 1;
                    // attendo retry secondi per dare il tempo al file di essere rilasciato
                    System.Threading.Thread.Sleep(1000 * retry);
                    // riprova il dispatch 
                    i = i - 1;
                }
                // attivo eccezione
                else
                {
                    appendToLog(ex, request);
                    retry = 0;
                }
            }
                // qualunque altra eccezione
            catch (System.SystemException ex)
            {
                appendToLog(ex, request);
            }
        }
    }

    /// <summary>
    /// Da scrittura su file per logging 
    /// </summary>
    private static void appendToLog(Exception e, string request)
    {
        using (StreamWriter writer = new StreamWriter(logPath, true))
        {
            writer.Write(DateTime.Now.ToString(Resources.format2));
            writer.WriteLine(Resources.message2);
            writer.WriteLine(Resources.exception1);
            writer.WriteLine(request);
            writer.WriteLine(Resources.exception2);
            writer.WriteLine(Resources.exception);
            writer.WriteLine(e.ToString());
            writer.WriteLine(Resources.exceptionEnd);
        }
    }

    #endregion
}
