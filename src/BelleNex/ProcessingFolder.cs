/*
 * Keeps one watched folder's entry list and two work queues, one of folder scan tasks and one of
 * files waiting for content processing, all guarded by one lock, and reports status, counts and
 * progress through PropertyChanged. RestartProcessing seeds the scan queue with a task for the
 * folder itself. Callers take tasks with DequeueScanTask, run ExecuteScanTask, then call
 * OnCompleteScanTask; scanning adds subfolders as further scan tasks in Deep mode and adds
 * suitable files to the entry list and file queue. Queued files go through ProcessFile, which
 * drives the shared sound level normalizer with this folder's settings, followed by
 * OnProcessFileComplete. updateCountsAndState turns the queue sizes into the Idle or Waiting
 * status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel;

using BelleNex.Audio;

namespace BelleNex {
	/// <summary>
	///  Inherited from FSFolder
	///  adds status, ProcessingMode, counts, list and queues proceduring
	/// </summary>
	[DebuggerDisplay("{ProcessingMode}, {FullName}")]
	public class ProcessingFolder : FSFolder, INotifyPropertyChanged, IFSEListListener {

		/// <summary>
		/// Guards _entries, both queues, the cached queue sizes, the current status and the
		/// progress value.
		/// </summary>
		private readonly object synchronizationLock;

		private readonly FSEList        _entries;
		private readonly Queue<FSTask>  _scanQueue;
		/// <summary>
		/// appendFile adds a file only if it is not already queued; ProcessFile re-enqueues a
		/// changed file without that check.
		/// </summary>
		private readonly Queue<FSFile>  _fileQueue;
		private readonly FolderSettings _settings;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private FolderProcessingStatus _currentStatus;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Int32 _processedFileCount;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private String _processingFileName;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Int32? _fileProcessingProgress;

		/// <summary>
		/// The settings object gets this folder as its Owner, so the settings and the folder point
		/// at each other.
		/// </summary>
		internal ProcessingFolder(FolderSettings settings) : base(null, settings.FolderPath) {
			(_settings = settings).Owner = this;
			synchronizationLock = new object();
			_entries = new FSEList(this);
			_scanQueue = new Queue<FSTask>();
			_fileQueue = new Queue<FSFile>();
		}

		/// <summary>
		/// Drops pending work only; a file already inside ProcessFile keeps running until the stop
		/// event is set. The count update runs after the lock is released, so PropertyChanged
		/// handlers never run under it.
		/// </summary>
		internal void StopProcessing() {
			lock(synchronizationLock) {
				_scanQueue.Clear();
				_fileQueue.Clear();
			}
			updateCountsAndState();
		}

		/// <summary>
		/// Discards queued work and seeds a single task for the folder itself. For example, Deep
		/// mode with forceFileProcessing gives Deep|ForceFileProcessing, so every suitable file in
		/// the tree is queued whatever CheckFileForProcessing says.
		/// </summary>
		internal void RestartProcessing(Boolean forceFileProcessing) {
			lock(synchronizationLock) {
				_scanQueue.Clear();
				_fileQueue.Clear();

				FSTaskMode taskMode = _settings.ProcessingMode == FolderProcessingMode.Deep ? 
					FSTaskMode.Deep : FSTaskMode.Flat;

				if(forceFileProcessing ) {
					taskMode |= FSTaskMode.ForceFileProcessing;
				}				

				FSTask task = new FSTask(this, taskMode);
				_scanQueue.Enqueue(task);
			}

			updateCountsAndState();
		}

		/// <summary>
		/// The check and the dequeue happen under one lock, so two callers can never take the same
		/// task; on an empty queue it returns false with FSTask.Empty.
		/// </summary>
		internal Boolean DequeueScanTask(out FSTask task) {
			lock(synchronizationLock) {
				if(_scanQueue.Count > 0) {
					task = _scanQueue.Dequeue();
					return true;
				}
			}
			task = FSTask.Empty;
			return false;
		}

		internal Boolean DequeueFileTask(out FSFile file) {
			lock(synchronizationLock) {
				if(_fileQueue.Count > 0) {
					file = _fileQueue.Dequeue();
					return true;
				}
			}
			file = null;
			return false;
		}
		public FolderSettings Settings {
			get { return _settings; }
		}

		/// <summary>
		/// Copies the edited values into the owned settings object instead of replacing it, so its
		/// Owner link and FolderPath stay as they are.
		/// </summary>
		public void ApplySettings(FolderSettings settings) {
			// ProcessFile reads these values for each file it starts, so edits reach the next
			// file; a changed ProcessingMode takes effect at the next RestartProcessing.
			_settings.ProcessingMode  = settings.ProcessingMode;
			_settings.LimitDataRate   = settings.LimitDataRate;
			_settings.DataRateLimit   = settings.DataRateLimit;
			_settings.Priority        = settings.Priority;
			_settings.SoundLevelBS1770 = settings.SoundLevelBS1770;
			_settings.SoundNormalizationMode = settings.SoundNormalizationMode;
			_settings.SoundLevel = settings.SoundLevel;
		}

		internal override FolderProcessingMode ProcessingMode {
			get { return _settings.ProcessingMode; }
		}

		public FolderProcessingStatus CurrentStatus {
			get {
				lock(synchronizationLock) {
					return _currentStatus;
				}
			}
			// Compares and assigns under the lock but raises the event after releasing it, and
			// only when the value actually changes.
			private set {
				lock(synchronizationLock) {
					if(_currentStatus == value) return;
					_currentStatus = value;
				}
				OnPropertyChanged(_pcea_CurrentStatus);				
			}
		}

		public Int32 FileCount {
			get { 
				return _entries.FileCount; 
			}
		}

		public Int32 ProcessedFileCount {
			get { 
				return _processedFileCount; 
			}
			// appendFile increments this inside the lock, while ProcessFile increments it outside
			// the lock.
			private set {
				if(_processedFileCount == value) return;

				_processedFileCount = value;
				OnPropertyChanged(_pcea_ProcessedFileCount);
			}
		}

		public String ProcessingFileName {
			get { 
				return _processingFileName; 
			}
			private set {
				if(_processingFileName == value) return;

				_processingFileName = value;
				OnPropertyChanged(_pcea_ProcessingFileName);
			}
		}

		/// <summary>
		/// Null means no file is being processed; otherwise ProcessFile sets 0 at the start, the
		/// processor's reported value while it polls, and 100 at the end.
		/// </summary>
		public Int32? FileProcessingProgress {
			get {
				lock(synchronizationLock) {
					return _fileProcessingProgress;
				}
			}
			private set {
				lock(synchronizationLock) {
					if(_fileProcessingProgress == value) return;

					_fileProcessingProgress = value;
					OnPropertyChanged(_pcea_FileProcessingProgress);
				}
			}
		}

		internal FSFile Dequeue() {
			lock(synchronizationLock) {
				if(_fileQueue.Count > 0) {
					return _fileQueue.Dequeue();
				}
				return null;
			}
		}

		/// <summary>
		/// Looks up the folder by its normalized full path, so repeated scans reuse the same
		/// FSFolder; only a missing entry is created and appended, which sets newEntry to true.
		/// </summary>
		internal FSFolder appendSubfolder(String fullPathName, bool enqueueToProcess, out Boolean newEntry) {
			newEntry = false;
			DirectoryInfo dirInfo = new DirectoryInfo(fullPathName);
			lock(synchronizationLock) {
				FSFolder fsFolder = (FSFolder)_entries.Find(dirInfo.FullName);
				if(fsFolder == null) {
					fsFolder = new FSFolder(this, dirInfo);
					_entries.Append(fsFolder);
					newEntry = true;

					enqueueToProcess = true;
				}
				return fsFolder;
			}
		}

		/// <summary>
		/// Finds or creates the entry by full path. With enqueueToProcess false, only a newly
		/// created file is counted as processed, so a rescan of the same file adds nothing.
		/// FileCount is read before and after, so its event fires only when the list grew, and it
		/// fires outside the lock. Always returns true.
		/// </summary>
		internal Boolean appendFile(String fullPathName, Boolean enqueueToProcess) {
			FileInfo fileInfo = new FileInfo(fullPathName);
			Int32 saveFileCount = 0, fileCount = 0;
			lock(synchronizationLock) {
				saveFileCount = _entries.FileCount;
				FSFile file = (FSFile)_entries.Find(fileInfo.FullName);
				Boolean newEntry = file == null;
				if(newEntry) {
					file = new FSFile(this, fileInfo);
					_entries.Append(file);
				}

				if(enqueueToProcess) {
					if(!_fileQueue.Contains(file)) {
						_fileQueue.Enqueue(file);
					}
				} else if(newEntry) {
					// A file that needs no processing is counted as already processed, once.
					++ProcessedFileCount;
				}
				fileCount = _entries.FileCount;
			}
			if(saveFileCount != fileCount) {
				OnPropertyChanged(_pcea_FileCount);
			}

			return true;
		}

		protected Boolean removeEntry(String fullPathName, Boolean enqueueToProcess) {
			DirectoryInfo dirInfo = new DirectoryInfo(fullPathName);
			lock(synchronizationLock) {
				FSFolder fsFolder = (FSFolder)_entries.Find(dirInfo.FullName);
				if(fsFolder == null) {
					fsFolder = new FSFolder(this, dirInfo);
					_entries.Append(fsFolder);
					enqueueToProcess = true;
				}
			}
			return true;
		}

		/// <summary>
		/// Called when the entry list removes an entry; the entry is marked as deleted through its
		/// helper interface.
		/// </summary>
		void IFSEListListener.OnEntryRemoved(IFSEntry fse) {
			((@internal.@private.IFSEntryHelper)fse).markAsDeleted();
		}

		#region INotifyPropertyChanged implementation

		/// <summary>
		/// Shared argument objects, so raising a notification allocates nothing.
		/// </summary>
		static readonly PropertyChangedEventArgs _pcea_FileCount               = new PropertyChangedEventArgs("FileCount");
		static readonly PropertyChangedEventArgs _pcea_ProcessingFileName      = new PropertyChangedEventArgs("ProcessingFileName");
		static readonly PropertyChangedEventArgs _pcea_ProcessedFileCount      = new PropertyChangedEventArgs("ProcessedFileCount");
		static readonly PropertyChangedEventArgs _pcea_FileProcessingProgress  = new PropertyChangedEventArgs("FileProcessingProgress");

		static readonly PropertyChangedEventArgs _pcea_ScanQueueSize           = new PropertyChangedEventArgs("ScanQueueSize");
		static readonly PropertyChangedEventArgs _pcea_FileQueueSize           = new PropertyChangedEventArgs("FileQueueSize");
		static readonly PropertyChangedEventArgs _pcea_CurrentStatus           = new PropertyChangedEventArgs("CurrentStatus");

		private PropertyChangedEventHandler _propertyChanged;

		public event PropertyChangedEventHandler PropertyChanged {
			// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
			// calls are serialized.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_propertyChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_propertyChanged -= value;
			}
		}

		private void OnPropertyChanged(PropertyChangedEventArgs args) {
			// Copies the delegate first, so a concurrent unsubscribe cannot make it null between
			// the check and the call.
			PropertyChangedEventHandler handler = this._propertyChanged;
			if(handler != null) {
				handler(this, args);
			}
		}
		#endregion

		/// <summary>
		/// Clears the entries and the file queue but not the scan queue. The cached queue sizes
		/// stay unchanged until the next updateCountsAndState.
		/// </summary>
		internal void _clearAll() {
			lock(synchronizationLock) {
				_entries.Clear();
				_fileQueue.Clear();
			}
			OnPropertyChanged(_pcea_FileCount);
			ProcessedFileCount = 0;
		}

		/// <summary>
		/// Subfolders become new scan tasks with the same mode only when the Deep flag is set.
		/// Any exception ends the scan of this folder and is logged as Information.
		/// </summary>
		internal void ExecuteScanTask(FSTask task, EventWaitHandle stopEvent, Int32 millisecondsTimeout) {
			// Sets status to Scanning. Every subfolder is queued again as a scan task even when it
			// already exists, so a Deep scan always walks the whole tree.
			CurrentStatus = FolderProcessingStatus.Scanning;

			LogWriter logWriter = null;
			try {
				ILogger logger = FolderScaner.Logger;
				logWriter = new LogWriter();
				
				foreach(FileSystemInfo fsInfo in task.folder.GetFileSystemInfos()) {
					if(fsInfo is DirectoryInfo) {
						// In a Flat task, directories are skipped entirely.
						if(0 != (task.mode & FSTaskMode.Deep)) {
							Boolean newEntry;
							FSFolder subfolder = appendSubfolder(fsInfo.FullName, true, out newEntry);
							lock(synchronizationLock) {
								_scanQueue.Enqueue(new FSTask(subfolder, task.mode));
							}
						}
					} else if(_fileContentProcessor.IsFileSuitable(logWriter, fsInfo.FullName, fsInfo.Extension, logger)) {
						// Example: without the force flag, a file the processor reports as not
						// needing work goes into the list unqueued and is counted as processed.
						Boolean force = (task.mode & FSTaskMode.ForceFileProcessing) != 0 ||
							_fileContentProcessor.CheckFileForProcessing(logWriter, fsInfo.FullName, fsInfo.Extension, logger);

						appendFile(fsInfo.FullName, force);
					}
				}
			} catch(Exception e) {
				// Entries added before the failure stay in the list and the queues.
				FolderScaner.Logger.WriteEntry(LogEventType.Information, null, e);
			} finally {
				if(logWriter != null) {
					logWriter.Dispose();
				}
			}
		}

		/// <summary>
		/// Returns the cached size, which changes only when updateCountsAndState runs, so it can
		/// lag the real queue.
		/// </summary>
		public Int32 ScanQueueSize {
			get {
				lock(_scanQueue) {
					return _scanQueueSize;
				}
			}
		}

		public Int32 FileQueueSize {
			get {
				lock(_fileQueue) {
					return _fileQueueSize;
				}
			}
		}

		internal void OnCompleteScanTask() {
			updateCountsAndState();
		}

		/// <summary>
		/// Takes both counts under the lock and raises events after it. Status changes only when a
		/// size changed: with 0 scans and 3 files the status is Waiting, with both 0 it is Idle. If
		/// neither size changed, a Scanning or ProcessingFile status stays as it is.
		/// </summary>
		private void updateCountsAndState() {
			Boolean scanQueueSizeChanged = false;
			Boolean fileQueueSizeChanged = false;
			Int32 i;
			lock(synchronizationLock) {
				i = _scanQueue.Count;
				if(_scanQueueSize != i) {
					_scanQueueSize = i;
					scanQueueSizeChanged = true;
				}

				i = _fileQueue.Count;
				if(_fileQueueSize != i) {
					_fileQueueSize = i;
					fileQueueSizeChanged = true;
				}
			}

			if(scanQueueSizeChanged) {
				OnPropertyChanged(_pcea_ScanQueueSize);
			}
			if(fileQueueSizeChanged) {
				OnPropertyChanged(_pcea_FileQueueSize);
			}
			if(scanQueueSizeChanged || fileQueueSizeChanged) {
				if(_fileQueueSize + _scanQueueSize == 0) {
					CurrentStatus = FolderProcessingStatus.Idle;
				} else {
					CurrentStatus = FolderProcessingStatus.Waiting;
				}
			}
		}

		private int _scanQueueSize;
		private int _fileQueueSize;

		/// <summary>
		/// One processor instance serves every folder, and the normalizer's Mode, CurrentLevel and
		/// DataRateLimit are static settings that ProcessFile rewrites for each file.
		/// </summary>
		private static readonly IFileContentProcessor _fileContentProcessor = SoundLevelNormalizer.Instance;

		internal void ProcessFile(FSFile file, FileInfo fileInfo, EventWaitHandle stopEvent, Int32 millisecondsPollingInterval) {
			LogWriter logWriter = null;
			Object contentProcessorContext = null;
			WriteLogMode writeLogMode = 0;
			DateTime beginning = DateTime.Now;
			try {
				logWriter = new LogWriter();
				logWriter.Write("File: ");
				logWriter.WriteLine(file.Path.Value);

				CurrentStatus = FolderProcessingStatus.ProcessingFile;

				// re-read fileInfo
				FileInfo fi = new FileInfo(file.FullName);
				// If length, last write time or creation time differ from the snapshot passed in,
				// the file goes back to the end of the queue and nothing is processed.
				if(checkFileModified(fileInfo, fi)) {
					lock(synchronizationLock) {
						_fileQueue.Enqueue(file);
					}
					return;
				}
				FileProcessingProgress = 0;
				ProcessingFileName = file.RelativePath;
				// The normalizer takes the mode, level and data-rate limit of this folder.
				SoundNormalizationMode mode = _settings.SoundNormalizationMode;
				// PeakMode maps to MAX, RmsMode maps to RMS, and any other mode maps to BS1770_3;
				// only BS1770_3 uses the BS1770 level setting.
				SoundLevelNormalizer.Mode = mode == SoundNormalizationMode.PeakMode ? NormalizationMode.MAX :
					mode == SoundNormalizationMode.RmsMode ? NormalizationMode.RMS : NormalizationMode.BS1770_3;
				SoundLevelNormalizer.CurrentLevel = mode == SoundNormalizationMode.BS1770_3 ? _settings.SoundLevelBS1770 : _settings.SoundLevel;
				SoundLevelNormalizer.DataRateLimit = _settings.LimitDataRate ? _settings.DataRateLimit : null;
				contentProcessorContext = _fileContentProcessor.Start(logWriter, file.FullName);
				Byte p;
				String msg;
				// Polls every millisecondsPollingInterval ms. Setting the stop event stops the
				// processor and leaves without counting the file.
				for(; ; ) {
					// The timeout also serves as the polling delay: WaitOne returns true at once
					// when stop is set, and false after the interval.
					if(stopEvent.WaitOne(millisecondsPollingInterval)) {
						// stop event was set
						_fileContentProcessor.Stop(logWriter, contentProcessorContext);
						return;
					}
					// A false result means the processor has finished; a non-null message is
					// turned into an exception, which the general catch logs as Error.
					if(!_fileContentProcessor.GetProgress(logWriter, contentProcessorContext, out p, out msg )) {
						break;
					}
					if(msg != null) {
						throw new Exception(msg);
					}
					FileProcessingProgress = p;
				}
				// Only a run that completes reaches this point, so only it logs the last entry and
				// counts the file.
				writeLogMode = WriteLogMode.WriteLastEntry;
				FileProcessingProgress = 100;
				++ProcessedFileCount;
			} catch(FileProcessingException e) {
				if(logWriter == null) { throw; }

				// FileProcessingException is logged as Information with its substituted message;
				// any other exception is logged as Error with the exception attached.
				logWriter.LogEventType = LogEventType.Information;
				logWriter.WriteLine(FolderScaner.Substitute(e.Message));
			} catch(Exception e) {
				if(logWriter == null) { throw; }

				logWriter.LogEventType = LogEventType.Error;
				logWriter.Exception = e;
			} finally {
				// Close runs on every path, including the early return for a modified file, when
				// the context is still null.
				_fileContentProcessor.Close(logWriter, contentProcessorContext, writeLogMode);
				logWriter.WriteLine("{0}: {1}", FolderScaner.Substitute(FolderScaner.key_ElapsedTime), DateTime.Now - beginning);
				FileProcessingProgress = null;
				if(logWriter != null) {
					// Disposing the LogWriter writes the buffered text as one log entry.
					logWriter.Dispose();
				}
			}

		}

		private static Boolean checkFileModified(FileInfo fileInfo, FileInfo testInfo) {
			return fileInfo.Length != testInfo.Length || 
				fileInfo.LastWriteTime != testInfo.LastWriteTime ||
				fileInfo.CreationTime != testInfo.CreationTime;
		}

		/// <summary>
		/// Clears the progress and the file name, then recomputes the status; it leaves
		/// ProcessingFile only if a queue size changed.
		/// </summary>
		internal void OnProcessFileComplete() {
			FileProcessingProgress = null;
			ProcessingFileName = null;

			updateCountsAndState();
		}


	} // class ProcessingFolder

	/// <summary>
	/// Buffers text and, on Dispose, writes one entry with its type and exception, but only when
	/// text was written or an exception was set.
	/// </summary>
	sealed class LogWriter : StringWriter {

		public LogWriter() {
			LogEventType = LogEventType.None;
		}

		public LogEventType LogEventType { get; set; }
		public Exception     Exception    { get; set; }
		protected override void Dispose(Boolean disposing) {
			if(disposing) {
				String msg = this.ToString();
				if(!string.IsNullOrEmpty(msg) || Exception != null) {
					FolderScaner.Logger.WriteEntry(LogEventType, msg, Exception);
				}				
			}
			base.Dispose(disposing);
		}
	}
} // namespace BelleNex
