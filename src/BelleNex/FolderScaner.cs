/*
 * Runs one background worker thread that walks a shared list of ProcessingFolder objects and
 * reports its progress through property-change events. On each pass the worker runs a queued
 * folder-scan task if any folder has one, otherwise one file task, otherwise it waits.
 * StartProcessing creates the thread and StopProcessing sets the stop event and joins it.
 * AddNewFolder, RemoveFolder and StartProcessing(folder) change or restart folders under a lock on
 * the folder list, then set the continue event so an idle worker wakes before ScanStepTimeout
 * ends. Log text comes from Substitute, which maps key constants to registered strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using BelleNex.@internal.@private;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using System.Collections.ObjectModel;

namespace BelleNex
{
    /// <summary>
    /// The constructor is private and the only instance is held in Instance, so every caller shares
    /// one folder list, one worker thread and one substitution table.
    /// </summary>
    public sealed class FolderScaner : INotifyPropertyChanged
    {
        /// <summary>
        /// Maps message keys to display text for Substitute; SortedList.Add throws on a key that is
        /// already present, so each key can be registered once.
        /// </summary>
        private readonly SortedList<string, string> _substitutions;

        #region Строковые ключи

        public const string key_StartingMonitor = "StartingMonitor";
        public const string key_StartingMonitorFailure = "StartingMonitorFailure";
        public const string key_MonitorStarted = "MonitorStarted";
        public const string key_MonitorFinished = "MonitorFinished";
        public const string key_ElapsedTime = "ElapsedTime";

        #endregion
        #region INotifyPropertyChanged


        /// <summary>
        /// The custom accessors are marked Synchronized, so they lock on the instance, and
        /// subscriptions made from several threads at once cannot overwrite each other.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _propertyChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _propertyChanged -= value;
            }
        }

        /// <summary>
        /// The delegate is copied to a local first, so a handler removed on another thread between
        /// the null test and the call cannot cause a null call. Handlers run on whichever thread
        /// changed the property, which is often the worker thread.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler eh = _propertyChanged;
            if (eh != null)
                eh(this, e);
        }

        private PropertyChangedEventHandler _propertyChanged;

        /// <summary>
        /// Each event-args object is created once and reused for every notification of that
        /// property name.
        /// </summary>
        private static readonly PropertyChangedEventArgs
            _pcea_FileSelectionMode = new PropertyChangedEventArgs("FileSelectionMode"),
            _pceaProcessingStarted = new PropertyChangedEventArgs("ProcessingStarted"),
            _pcea_ScanProcessState = new PropertyChangedEventArgs("ScanProcessState"),
            _pcea_ScanStepTimeout = new PropertyChangedEventArgs("ScanStepTimeout"),
            _pcea_CurrentFolderName = new PropertyChangedEventArgs("CurrentFolderName"),
            _pcea_CurrentFileName = new PropertyChangedEventArgs("CurrentFileName"),
            _pcea_FileProcessingTimeout = new PropertyChangedEventArgs("FileProcessingTimeout");
        #endregion
        /// <summary>
        /// _synchronizationLock guards the selection mode and the two timeouts, and _processingLock
        /// guards the scan state; ProcessingStarted and the two current-name properties are set
        /// without a lock.
        /// </summary>
        private readonly object _synchronizationLock, _processingLock;

        private static readonly FolderScaner _instance = new FolderScaner();

        /// <summary>
        /// Both events are manual-reset, so they stay set until reset. _stopEvent starts signalled,
        /// meaning stopped, and StartProcessing resets it. _continueEvent starts unsignalled and is
        /// set whenever the list or a folder's work changes, to wake an idle worker.
        /// </summary>
        private readonly ManualResetEvent _stopEvent, _continueEvent;

        /// <summary>
        /// Public variables exposed via properties...
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FileSelectionMode _fileSelectionMode;
        private bool _processingStarted;
        private ProcessingState _scanningState;
        private TimeSpan _nextScanStepTimeout;
        private TimeSpan _fileProcessingTimeout;
        private string _currentFolderName;
        private string _currentFileName;

        private readonly ObservableCollection<ProcessingFolder> _foldersList;
        private readonly ReadOnlyObservableCollection<ProcessingFolder> _readOnlyFoldersList;

        private Thread _processingThread;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static ILogger _logger;

        public static FolderScaner Instance
        {
            get { return _instance; }
        }

        private FolderScaner()
        {
            _substitutions = new SortedList<string, string>();
            _synchronizationLock = new object();
            _processingLock = new object();
            _foldersList = new ObservableCollection<ProcessingFolder>();
            _readOnlyFoldersList = new ReadOnlyObservableCollection<ProcessingFolder>(_foldersList);
            _stopEvent = new ManualResetEvent(true);
            _continueEvent = new ManualResetEvent(false);
            _processingStarted = false;
            // Defaults: one minute of idle waiting before every folder is restarted, and five
            // seconds of delay before each file is handed to ProcessFile.
            _nextScanStepTimeout = TimeSpan.FromMinutes(1);
            _fileProcessingTimeout = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// dequeueFileTask reads the backing field directly, under the folder-list lock, rather
        /// than through this property.
        /// </summary>
        public FileSelectionMode FileSelectionMode
        {
            get
            {
                lock(_synchronizationLock)
                {
                    return _fileSelectionMode;
                }
            }
            set
            {
                lock (_synchronizationLock)
                {
                    if (_fileSelectionMode == value)
                    {
                        return;
                    }
                    _fileSelectionMode = value;
                }
                // The event is raised after the lock is released, so a handler that reads the
                // property back does not run inside the lock; the other setters follow the same
                // pattern.
                OnPropertyChanged(_pcea_FileSelectionMode);
            }
        }

        /// <summary>
        /// StartProcessing sets this to true before the thread starts and the worker sets it true
        /// again, which raises nothing because of the equality test; the worker's final block
        /// clears it.
        /// </summary>
        public bool ProcessingStarted
        {
            get { return _processingStarted; }
            private set
            {
                if (_processingStarted == value)
                {
                    return;
                }
                _processingStarted = value;
                OnPropertyChanged(_pceaProcessingStarted);
            }
        }

        /// <summary>
        /// Moves through Starting in StartProcessing, Working in the worker, Stopping in
        /// StopProcessing, and Stoped when the worker exits or when the thread fails to start.
        /// </summary>
        public ProcessingState ScanProcessState
        {
            get
            {
                lock (_processingLock)
                {
                    return _scanningState;
                }
            }
            set
            {
                lock (_processingLock)
                {
                    if (_scanningState == value)
                    {
                        return;
                    }
                    _scanningState = value;
                }

                OnPropertyChanged(_pcea_ScanProcessState);
            }
        }

        /// <summary>
        /// Longest idle wait of the worker. When it passes with no signal, EnqueueAll restarts
        /// every folder whose directory still exists.
        /// </summary>
        public TimeSpan ScanStepTimeout
        {
            get
            {
                lock (_synchronizationLock)
                {
                    return _nextScanStepTimeout;
                }
            }
            set
            {
                lock (_synchronizationLock)
                {
                    if (_nextScanStepTimeout == value)
                    {
                        return;
                    }
                    _nextScanStepTimeout = value;
                }
                OnPropertyChanged(_pcea_ScanStepTimeout);
            }
        }

        /// <summary>
        /// Delay before each file is processed, which the stop event can cut short; it is read once
        /// per file, so a change applies from the next file.
        /// </summary>
        public TimeSpan FileProcessingTimeout
        {
            get
            {
                lock (_synchronizationLock)
                {
                    return _fileProcessingTimeout;
                }
            }
            set
            {
                lock (_synchronizationLock)
                {
                    if (_fileProcessingTimeout == value)
                    {
                        return;
                    }
                    _fileProcessingTimeout = value;
                }
                OnPropertyChanged(_pcea_FileProcessingTimeout);
            }
        }

        /// <summary>
        /// Full name of the folder being scanned, or null between tasks.
        /// </summary>
        public string CurrentFolderName
        {
            get { return _currentFolderName; }
            private set
            {
                if (_currentFolderName == value)
                {
                    return;
                }

                _currentFolderName = value;
                OnPropertyChanged(_pcea_CurrentFolderName);
            }
        }

        /// <summary>
        /// Full name of the file being processed, "..." while the worker waits idle, and null
        /// otherwise.
        /// </summary>
        public string CurrentFileName
        {
            get { return _currentFileName; }
            private set
            {
                if (_currentFileName == value)
                {
                    return;
                }

                _currentFileName = value;
                OnPropertyChanged(_pcea_CurrentFileName);
            }
        }

        /// <summary>
        /// Read-only wrapper over the live list, so it shows each add and remove as soon as it
        /// happens.
        /// </summary>
        public ReadOnlyObservableCollection<ProcessingFolder> FoldersList
        {
            get { return _readOnlyFoldersList; }
        }

        /// <summary>
        /// Tests a candidate path against each registered folder in list order and returns the
        /// first conflict found, with conflictingFolder set to the folder that caused it. Example:
        /// with C:\in registered as Deep, adding C:\in\a gives ParentExist. With C:\in\a
        /// registered, adding C:\in as Deep gives ChildExist, while adding it in a non-Deep mode
        /// passes. Nothing is added to the list.
        /// </summary>
        public AddFolderResult CheckAdd(FSPath newPath, FolderProcessingMode processingMode, out ProcessingFolder conflictingFolder)
        {
            lock (_foldersList)
            {
                foreach (var pf in _foldersList)
                {
                    // Assigned on every pass because an out parameter must be set before any
                    // return inside the loop.
                    conflictingFolder = pf;
                    var path = pf.Path;
                    if (path.Equals(newPath))
                    {
                        // Нельзя добавить один и тот же папку дважды
                        return AddFolderResult.AlreadyExist;
                    }
                    if (pf.ProcessingMode == FolderProcessingMode.Deep && newPath.IsChildOf(path))
                    {
                        // Нельзя добавить дочернюю папку если существует глобальная родительская
                        return AddFolderResult.ParentExist;
                    }
                    if (processingMode == FolderProcessingMode.Deep && path.IsChildOf(newPath))
                    {
                        // Нельзя добавить папку после добавления дочерней
                        return AddFolderResult.ChildExist;
                    }
                }
            }
            conflictingFolder = null;
            return AddFolderResult.NewFolder;
        }

        /// <summary>
        /// Adds new processing folder into the collection of processing folders;
        /// stars scanning processing if previously it was stoped
        /// </summary>
        /// <param name="folderSettings"></param>
        /// <returns></returns>
        public ProcessingFolder AddNewFolder(FolderSettings folderSettings)
        {
            // The folder is built outside the lock. Adding it, restarting it and waking the worker
            // happen together under the lock, and the worker locks the list to dequeue, so it
            // cannot reach the folder before RestartProcessing has run.
            ProcessingFolder pf = new ProcessingFolder(folderSettings);
            lock (_foldersList)
            {
                _foldersList.Add(pf);
                pf.RestartProcessing(false);
                _continueEvent.Set();
            }
            return pf;
        }

        public void RemoveFolder(ProcessingFolder processingFolder)
        {
            // Does nothing for a folder that is not in the list. Otherwise the folder is cleared
            // and marked deleted before it leaves the list, and the worker re-checks Owner and
            // IsAlive after taking work, so a task or file it took just before the removal is
            // dropped.
            lock (_foldersList)
            {
                int index = _foldersList.IndexOf(processingFolder);
                if (index < 0)
                {
                    return;
                }
                processingFolder._clearAll();
                ((IFSEntryHelper)processingFolder).markAsDeleted();
                _foldersList.RemoveAt(index);
                // Wakes the worker so it reads the shortened list at once.
                _continueEvent.Set();
            }
        }

        /// <summary>
        /// For each folder adds current state scan task
        /// </summary>
        /// <returns></returns>
        private void EnqueueAll()
        {
            lock (_foldersList)
            {
                foreach (var pf in _foldersList)
                {
                    // A folder whose directory is missing is skipped on this pass and tested again
                    // on the next call, which happens at startup and after each idle timeout.
                    if (pf.Exists)
                    {
                        pf.RestartProcessing(false);
                    }
                }
            }
        }

        /// <summary>
        /// Reduces index modulo the list length, so an index left over from a longer list stays in
        /// range, and when incr is set it advances index with wrap-around. Example: with 3 folders,
        /// index 5 and incr true, this returns folder 2 and leaves index at 0. Returns null on an
        /// empty list.
        /// </summary>
        private ProcessingFolder Get(ref int index, bool incr)
        {
            ProcessingFolder pf;
            lock (_foldersList)
            {
                if (_foldersList.Count == 0)
                {
                    return null;
                }
                int i = index % _foldersList.Count;
                if (incr)
                {
                    index = (i + 1) % _foldersList.Count;
                }
                pf = _foldersList[i];
            }
            return pf;
        }

        /// <summary>
        /// Scan tasks come strictly in list order: the first folder that has one supplies it, so
        /// earlier folders are drained before later ones get a turn. With no task anywhere it
        /// returns false and Empty.
        /// </summary>
        private bool dequeueScanTask(out FSTask task)
        {
            lock (_foldersList)
            {
                foreach (var pf in _foldersList)
                {
                    if (pf.DequeueScanTask(out task))
                    {
                        return true;
                    }
                }
            }
            task = FSTask.Empty;
            return false;
        }

        /// <summary>
        /// Round-robin over folders for file tasks, with index kept by the caller between calls. In
        /// Files mode the starting folder moves on by one on each call, so successive files come
        /// from different folders. In other modes the folder that gave the last file is tried first
        /// again until it runs dry. Example: 3 folders, index 1, Files mode: the folders are tried
        /// in the order 2, 0, 1.
        /// </summary>
        private bool dequeueFileTask(out FSFile file, ref int index)
        {
            lock (_foldersList)
            {
                int count = _foldersList.Count;
                if (count == 0)
                {
                    file = null;
                    return false;
                }
                // An index at or past the end happens after folders are removed; it restarts at
                // the first folder instead of taking a remainder.
                if (index >= count)
                {
                    index = 0;
                }
                else if (_fileSelectionMode == FileSelectionMode.Files)
                {
                    index = (index + 1) % count;
                }

                // Tries each folder at most once. On success index stays on the folder that
                // supplied the file, and the next call starts from there or steps on from it.
                for (int i = count; i > 0; --i)
                {
                    ProcessingFolder pf = _foldersList[index];
                    if (pf.DequeueFileTask(out file))
                    {
                        return true;
                    }
                    index = (index + 1) % count;
                }
            }
            file = null;
            return false;
        }

        /// <summary>
        /// This is not correct when addres deepth is one and a subfolders are scaned
        /// </summary>
        /// <param name="file">File that should be extracted</param>
        /// <param name="index">Folder from witch you should extract the file (deepth=0)</param>
        /// <param name="incr">should be true when the method has extracted a vile form a subfolders</param>
        /// <returns></returns>
        private bool dequeueFileTask(out FSFile file, ref int index, bool incr)
        {
            lock (_foldersList)
            {
                if (_foldersList.Count == 0)
                {
                    file = null;
                    return false;
                }
                index = index % _foldersList.Count;
                ProcessingFolder folder = _foldersList[index];
                
            }
            file = null;
            return false;
        }

        /// <summary>
        /// Body of the background thread. It logs the start, sets the state to Working and restarts
        /// every existing folder, then loops until stop is seen. After a normal exit from the loop
        /// every folder is stopped, and the final block resets the names and state and logs the
        /// finish even if an exception escapes.
        /// </summary>
        private void processingThreadWorker()
        {
            try
            {
                Logger.WriteEntry(LogEventType.Information, Substitute(key_MonitorStarted));
                // Order matters: WaitAny returns the lowest signalled index, so stop at index 0
                // wins when both events are set, and 0 is the value the loop exits on.
                WaitHandle[] handles = new WaitHandle[]
                {
                    _stopEvent,
                    _continueEvent,
                };
                
                ScanProcessState = ProcessingState.Working;
                ProcessingStarted = true;

                EnqueueAll();
                // Round-robin position for dequeueFileTask, kept across loop passes.
                int index = 0;

                while (true)
                {
                    // The event is reset before the queues are read, so a Set made after they were
                    // found empty still wakes the wait below early.
                    _continueEvent.Reset();
                    FSTask task;
                    ProcessingFolder folder; 
                    if (dequeueScanTask(out task))
                    {
                        // The owner of the task's folder is the registered ProcessingFolder whose
                        // methods run the task.
                        folder = task.folder.Owner;
                        if (folder == null || !folder.IsAlive || !task.folder.IsAlive)
                        {
                            // Если это не запись наблюдателя,
                            // то папка была уделена, задача не нужна
                            // Если папка существует, то она могла быть удалена
                            // и создана заново, тогда задача не актуальна тоже
                            continue;
                        }
                        try
                        {
                            CurrentFolderName = task.folder.FullName;
                            // The stop event is passed so the scan can check it while it runs.
                            folder.ExecuteScanTask(task, _stopEvent, 0);
                            // A 100 ms pause after each scan task that also tests for stop; when
                            // stop is set the loop exits, but the finally block still runs first.
                            if (_stopEvent.WaitOne(100))
                            {
                                break;
                            }
                        }
                        finally
                        {
                            CurrentFolderName = null;
                            // Runs after every task that reached ExecuteScanTask, even when it
                            // throws or stop ends the loop.
                            folder.OnCompleteScanTask();
                        }
                        continue;
                    }

                    FSFile file;
                    if (dequeueFileTask(out file, ref index))
                    {
                        // A file whose owner is null or no longer alive belongs to a removed
                        // folder and is dropped without processing.
                        folder = file.Owner;
                        if(folder == null || !folder.IsAlive)
                        {
                            continue;
                        }
                        try
                        {
                            CurrentFileName = file.FullName;
                            FileInfo fileInfo = new FileInfo(file.FullName);
                            // Read now, so ProcessFile sees a change made during the wait.
                            fileInfo.Refresh();
                            // With the default of 5 seconds each file waits 5 s before processing.
                            // A stop during the wait exits without processing the file, though
                            // OnProcessFileComplete still runs.
                            if (_stopEvent.WaitOne(this.FileProcessingTimeout))
                            {
                                break;
                            }
                            // ProcessFile receives the FileInfo read before the wait, together
                            // with the stop event.
                            folder.ProcessFile(file, fileInfo, _stopEvent, 25);
                        }
                        finally
                        {
                            folder.OnProcessFileComplete();
                            CurrentFileName = null;
                        }
                        continue;
                    }
                    // Shown while idle, so observers can tell that the worker is waiting rather
                    // than stuck on a file.
                    CurrentFileName = "...";

                    // Result 1 (continue) only loops back to read the queues again; WaitTimeout
                    // first restarts every existing folder through EnqueueAll.
                    int waitResult = WaitHandle.WaitAny(handles, this.ScanStepTimeout);
                    if (waitResult == 0)
                    {
                        break;
                    }
                    if (waitResult == WaitHandle.WaitTimeout)
                    {
                        EnqueueAll();
                    }
                    CurrentFileName = null;
                }

                // Reached only after a break, not after an exception. Folders are stopped from
                // last to first under the list lock, so RemoveFolder and AddNewFolder cannot
                // change the list meanwhile.
                lock (_foldersList)
                {
                    int i = _foldersList.Count;
                    while (i > 0)
                    {
                        ProcessingFolder pf = _foldersList[--i];
                        pf.StopProcessing();
                    }
                }
            }
            finally
            {
                CurrentFolderName = null;
                CurrentFileName = null;
                ScanProcessState = ProcessingState.Stoped;
                ProcessingStarted = false;

                Logger.WriteEntry(LogEventType.Information, Substitute(key_MonitorFinished));
            }
        }

        public void StartProcessing()
        {
            // Raised on the caller's thread before the worker exists; if Thread creation or Start
            // throws, the catch sets the state back to Stoped and logs the error.
            ProcessingStarted = true;
            try
            {
                Logger.WriteEntry(LogEventType.Information, Substitute(key_StartingMonitor));
                // Reset before the thread starts, so the worker does not see the stop left set by
                // an earlier StopProcessing, or the initial signalled state, and exit at once.
                _stopEvent.Reset();
                ScanProcessState = ProcessingState.Starting;
                _processingThread = new Thread(processingThreadWorker);
                // The worker gets the caller's UI culture, which affects culture-dependent
                // formatting done on that thread.
                _processingThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                _processingThread.Start();
                return;
            }
            catch (Exception ex)
            {
                ScanProcessState = ProcessingState.Stoped;
                Logger.WriteEntry(LogEventType.Error, Substitute(key_StartingMonitorFailure), ex);
                return;
            }
        }

        /// <summary>
        /// Restarts one registered folder and wakes the worker; for a folder not in the list it
        /// does nothing and returns false.
        /// </summary>
        public bool StartProcessing(ProcessingFolder folder)
        {
            lock (_foldersList)
            {
                if (_foldersList.Contains(folder))
                {
                    folder.RestartProcessing(true);
                    _continueEvent.Set();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets or sets an object, wich Send method should be called when logging needed
        /// </summary>
        public static ILogger Logger
        {
            internal get { return _logger; }
            // Can be set only once: a second set throws InvalidOperationException even with the
            // same value. WriteEntry is called on it without a null test, so it must be set before
            // StartProcessing.
            set
            {
                if (_logger != null)
                {
                    throw new InvalidOperationException();
                }
                _logger = value;
            }
        }

        /// <summary>
        /// Sets Stopping, signals stop and blocks the caller until the worker has left its loop and
        /// run its cleanup; the worker itself sets Stoped. With no thread started it does nothing.
        /// </summary>
        public void StopProcessing()
        {
            if (_processingThread != null)
            {
                ScanProcessState = ProcessingState.Stopping;
                _stopEvent.Set();
                _processingThread.Join();
                _processingThread = null;
            }
        }

        /// <summary>
        /// Adds to the single instance's table; SortedList.Add throws ArgumentException for a key
        /// already present. Registration takes no lock against the worker's Substitute reads.
        /// </summary>
        public static void AddStringSubstitution(string key, string value)
        {
            _instance._substitutions.Add(key, value);
        }
        /// <summary>
        /// Returns the registered text, or the key itself when none is registered, so without
        /// substitutions the log reads "MonitorStarted".
        /// </summary>
        internal static string Substitute(string key)
        {
            if (_instance._substitutions.ContainsKey(key))
            {
                return _instance._substitutions[key];
            }
            return key;
        }
    }
}
