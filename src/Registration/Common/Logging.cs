/*
 * Writes timestamped lines to per-day text log files on a background thread. AppendToTraceLog
 * works out the file path, opens and caches a writer for that path the first time it is seen, and
 * enqueues the message. A worker thread, started by the first call, takes entries in queue order
 * and writes each line through the cached writer. An auto-reset event wakes the worker when new
 * entries arrive, and SetIsLogging sets the flag the worker loop checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.IO;
using System.Threading;

namespace Registration
{
    internal class LogTracing
    {
        /// <summary>
        /// Each entry holds the base path, the full file path and the formatted line; the worker
        /// uses only the last two.
        /// </summary>
        private static readonly ConcurrentQueue<Tuple<string, string, string>> logQueue = 
            new ConcurrentQueue<Tuple<string, string, string>>();

        /// <summary>
        /// Caches writers by full file path, so each daily file is opened once.
        /// </summary>
        private static readonly ConcurrentDictionary<String, StreamWriter> StreamDict = 
            new ConcurrentDictionary<String, StreamWriter>();
        /// <summary>
        /// Starts signaled, so the worker's first wait returns at once.
        /// </summary>
        private static readonly EventWaitHandle waitHandle = new AutoResetEvent(true);

        private static readonly string startupPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        
        private static string traceFullPath = null;
        private static readonly string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        
        private static bool IsLogging = true;
        
        private static Thread workerThread;

        public static void SetIsLogging(bool inIsLogging)
        {
            IsLogging = inIsLogging;
            // Wakes a waiting worker so it checks the flag again; after false it leaves the loop.
            waitHandle.Set();
        }

        private static void Work()
        {
            while (IsLogging)
            {
                Tuple<string, string, string> l = null;
                // Peeks instead of dequeuing, so an entry leaves the queue only after its line has
                // been written.
                if (logQueue.TryPeek(out l)) 
                {
                    lock (logQueue)
                    {
                        StreamWriter file = null;
                        string traceBasePath = l.Item1;
                        string traceFullPath = l.Item2;
                        string inMessage = l.Item3;                         
                        file = StreamDict[traceFullPath];
                        if (file != null)
                        {
                            file.WriteLine(inMessage);
                            logQueue.TryDequeue(out l);
                        }
                    }
                }
                else
                {
                    waitHandle.WaitOne(); 
                }
            }
        }

        public static void AppendToTraceLog(string inMessage, string traceBasePath, string traceFileName)
        {
            lock (StreamDict)
            {
                // The suffix is "_" plus day, full month name and four-digit year, so each day
                // gets a new file; e.g. name "Reg" under base "C:\Logs" gives
                // "C:\Logs\Reg_<ddMMMMyyyy>.txt".
                String traceFileExt = "_" + DateTime.Now.ToString("ddMMMMyyyy") + ".txt";

                if (traceBasePath == null)
                {
                    traceFullPath = startupPath + "\\" + traceFileName + traceFileExt;
                }
                else
                {
                    traceFullPath = traceBasePath + "\\" + traceFileName + traceFileExt;
                }

                String currTime = DateTime.Now.ToString("HH:mm:ss:fff");
                // The directory is created if needed before the file is opened, since
                // File.AppendText does not create missing folders.
                if (!StreamDict.ContainsKey(traceFullPath))
                {
                    //Directory may have been deleted in between, so check again.
                    string traceDirectory = traceBasePath ?? startupPath;
                    if (!Directory.Exists(traceDirectory))
                        Directory.CreateDirectory(traceDirectory);

                    StreamWriter file = File.AppendText(traceFullPath);
                    file.AutoFlush = true;
                    file.WriteLine("**** LOGGING BEGINS ****");
                    StreamDict.TryAdd(traceFullPath, file);
                }
                // Enqueues inside the lock, so the writer for this path is already in the
                // dictionary when the worker sees the entry.
                logQueue.Enqueue(new Tuple<string, string, string>(traceBasePath, traceFullPath, currTime + " - " + inMessage));
            }
            
            // The first call starts the worker; later calls only signal it when it is blocked in
            // WaitOne.
            if (workerThread == null)
            {
                workerThread = new Thread(Work);
                workerThread.Start();                           
            }
            else
            {
                if (workerThread.ThreadState == ThreadState.WaitSleepJoin)
                {
                    waitHandle.Set();                    
                }
            }
        }
    }
    
}
