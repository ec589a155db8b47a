/*
 * Runs one background task that writes formatted log lines from a bounded queue to a log file,
 * while callers only format and enqueue. Messages sent before Initialize are held in a static
 * queue and moved into the file queue after a startup header. Initialize creates the single
 * instance under _instanceLock. The task flushes every second, every 1000 entries, on request and
 * at shutdown. After a write error it reopens the same file and rewrites unflushed entries.
 * Shutdown is two steps: BeginShutdown closes the queue, and FinishShutdown disposes the instance
 * once the task has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace telretia.Core;

/// <summary>
/// A simple logger that writes log messages to a file in a specified folder.
/// </summary>
[DebuggerStepThrough]
internal sealed class Logger : IDisposable
{
	/// <summary>
	/// Holds one finished log line and its level. A non-null FlushCompletion marks a flush request,
	/// whose Message is null; the logging task completes it instead of writing it.
	/// </summary>
	private sealed class LogEntry
	{
		internal readonly string Message;
		internal readonly LogLevel Level;
		internal readonly TaskCompletionSource<bool> FlushCompletion;

		internal LogEntry(string message, LogLevel level, TaskCompletionSource<bool> flushCompletion = null)
		{
			Message = message;
			Level = level;
			FlushCompletion = flushCompletion;
		}
	}

	private static readonly string _logFileBaseName = "R2X";
	private static Logger _instance = null;
	private static readonly object _instanceLock = new();
	/// <summary>
	/// Unbounded and static, so Write can store lines while _instance is null; DrainEarlyMessages
	/// empties it.
	/// </summary>
	private static readonly ConcurrentQueue<LogEntry> _earlyMessages = new();
	private readonly string _logFolderPath;
	private readonly int _maxLogFiles;
	/// <summary>
	/// Bounded to 10000 entries; EnqueueEntry uses TryAdd and counts overflow in _droppedMessages
	/// instead of blocking the caller.
	/// </summary>
	private readonly BlockingCollection<LogEntry> _messageQueue = new(new ConcurrentQueue<LogEntry>(), 10000);
	/// <summary>
	/// Guards _logFileWriter, _writeFailure, _writeFailureSignal and the written-but-unflushed list
	/// inside ProcessLogQueue.
	/// </summary>
	private readonly object _localLock = new();
	private StreamWriter _logFileWriter = null; // File writer
	private CancellationTokenSource _cts = null; // Cancellation token
	private Task _loggingTask = null;       // Task handling 
	private Exception _writeFailure = null;
	/// <summary>
	/// Completed when a write fails so that waiting FlushInternalAsync calls stop. Asynchronous
	/// continuations keep their code off the logging thread while it holds _localLock. It is
	/// replaced after a recovery so later flushes wait on a fresh signal.
	/// </summary>
	private TaskCompletionSource<Exception> _writeFailureSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Count of entries rejected by a full queue; FlushPending writes it as one warning and resets
	/// it.
	/// </summary>
	private int _droppedMessages = 0;
	private bool _disposed = false;

	internal static string LogFilePath { get; private set; } = null;

	internal static bool IsInitialized
	{
		get
		{
			// Reads _instance once into a local, so a FinishShutdown that sets it to null between
			// the two checks cannot cause a null dereference.
			Logger instance = _instance;
			return instance != null && Volatile.Read(ref instance._writeFailure) == null;
		}
	}

	internal static bool HasWriteFailure
	{
		get
		{
			Logger instance = _instance;
			return instance != null && Volatile.Read(ref instance._writeFailure) != null;
		}
	}

	internal static bool IsShutdownComplete => _instance == null || _instance._loggingTask == null || _instance._loggingTask.IsCompleted;

	/// <summary>
	/// Closing the queue lets the task write what is already queued and then exit, because its loop
	/// ends when the queue is both closed and empty.
	/// </summary>
	internal static void BeginShutdown()
	{
		lock (_instanceLock)
			if (_instance != null && !_instance._messageQueue.IsAddingCompleted)
				_instance._messageQueue.CompleteAdding();
	}

	internal static void FinishShutdown()
	{
		lock (_instanceLock)
		{
			// Does nothing until the logging task has finished, so it must be called again after
			// BeginShutdown has let the drain complete.
			if (!IsShutdownComplete)
				return;
			_instance?.Dispose();
			// Clearing the instance and LogFilePath lets a later Initialize start a new file.
			_instance = null;
			LogFilePath = null;
		}
	}

	internal LogLevel LogLevel = LogLevel.Info;

	private Logger(string unattendedRun)
	{
		LogLevel = Globals.LogLevelRelease; // Set the log level based on addin state
		_logFolderPath = unattendedRun == null ? Globals.AddinLogDirectory : Path.Combine(Globals.AddinLogDirectory, unattendedRun);
		_maxLogFiles = unattendedRun == null ? Globals.MaxLogFiles : Globals.MaxUnattendedLogFiles;

		// A failed open does not stop construction. The failure is recorded and signalled, and
		// ProcessLogQueue sees the null writer and retries the open once a second.
		try { _logFileWriter = OpenWriter(); }
		catch (Exception ex)
		{
			_writeFailure = ex;
			_writeFailureSignal.TrySetResult(ex);
		}

		_cts = new();
		_loggingTask = Task.Run(() => ProcessLogQueue(_cts.Token));
	}

	// Initialize the logger
	internal static void Initialize(string unattendedRun = null)
	{
		lock (_instanceLock)
		{
			// The steps run while _instanceLock is held, so concurrent Write calls wait. That
			// keeps the file order as header, then early messages, then new messages.
			if (_instance == null)
			{
				Logger logger = new(unattendedRun);
				// Assigned before BootstrapLog so the instance is in place. The header goes
				// through EnqueueEntry directly and is therefore written before the drained early
				// messages.
				_instance = logger;
				logger.BootstrapLog();
				logger.DrainEarlyMessages();
				logger.OpenLogInLogExpertIfNeeded();
			}
		}
	}

	// Write a log message with a specified member name
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static void Write(object message, LogLevel level = LogLevel.Info, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
	{
		// Debug messages are dropped here before any stack walk or formatting.
		if (level == LogLevel.Debug)
			return;

		try
		{
			string className = GetCallerFullTypeName(filePath);
			lock (_instanceLock)
			{
				if (_instance == null)
				{
					// Early lines are formatted now, so they keep their original timestamp and an
					// [EARLY] marker. Level filtering waits until DrainEarlyMessages, when the
					// configured LogLevel is known.
					_earlyMessages.Enqueue(new LogEntry(FormatMessage(message, level, className, memberName, true), level));
					return;
				}

				_instance.EnqueueMessage(message, level, className, memberName);
			}
		}
		catch { }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string GetCallerFullTypeName(string filePath)
	{
		try
		{
			StackTrace stackTrace = new();
			// Starts at frame 2 to skip this method and Write; NoInlining keeps both frames
			// present. Logger's own frames are skipped as well. If no usable type is found, the
			// caller's file name without extension is used instead.
			for (int frameIndex = 2; frameIndex < stackTrace.FrameCount; frameIndex++)
			{
				MethodBase method = stackTrace.GetFrame(frameIndex)?.GetMethod();
				Type declaringType = method?.DeclaringType;
				if (declaringType == null)
					continue;

				Type cleanDeclaringType = GetCleanDeclaringType(declaringType);
				if (cleanDeclaringType == typeof(Logger))
					continue;

				string fullTypeName = cleanDeclaringType.FullName;
				if (!string.IsNullOrWhiteSpace(fullTypeName))
					return fullTypeName;
			}
		}
		catch { }

		return Path.GetFileNameWithoutExtension(filePath);
	}

	private static Type GetCleanDeclaringType(Type declaringType)
	{
		Type cleanType = declaringType;
		// Types whose names start with '<' are replaced by their enclosing type until a normal
		// type is reached. If none is found, the original type is kept.
		while (cleanType != null && cleanType.Name.StartsWith("<"))
			cleanType = cleanType.DeclaringType;
		return cleanType ?? declaringType;
	}

	// Flush any pending log messages
	internal static void Flush() => FlushAsync().GetAwaiter().GetResult();

	internal static Task FlushAsync()
	{
		lock (_instanceLock)
			return _instance?.FlushInternalAsync() ?? Task.CompletedTask;
	}

	internal static void OpenCurrentLogInLogExpert(bool killExistingInstances)
	{
	}

	private void EnqueueMessage(object message, LogLevel level, string className, string memberName)
		=> EnqueueEntry(new LogEntry(FormatMessage(message, level, className, memberName), level));

	private void EnqueueEntry(LogEntry entry)
	{
		// Entries whose level value is higher than the configured LogLevel are skipped, as are all
		// Debug entries.
		if (entry.Level == LogLevel.Debug)
			return;
		if (entry.Level > LogLevel)
			return;
		// Once the queue is closed or the task has ended, nothing would read new entries, so they
		// are discarded quietly.
		if (_messageQueue.IsAddingCompleted || _loggingTask.IsCompleted)
			return;
		try
		{
			if (!_messageQueue.TryAdd(entry))
				Interlocked.Increment(ref _droppedMessages);
		}
		catch (InvalidOperationException) when (_messageQueue.IsAddingCompleted)
		{
		}
	}

	private void BootstrapLog()
	{
		WriteBootstrapSeparator();
		WriteBootstrapValue("Addin Name", Globals.AddinLongProductName);
		WriteBootstrapValue("Addin Version", Globals.AddinVersionNumber);
		WriteBootstrapValue("Assembly Path", Globals.AssemblyPath);
		WriteBootstrapValue("Session Start", Globals.SessionStartTimeString);
		WriteBootstrapSeparator();
		WriteBootstrapValue(".NET Runtime", Globals.DotNetRuntime);
		WriteBootstrapValue("UI Culture", Globals.UiCulture);
		WriteBootstrapSeparator();
		WriteBootstrapValue("Revit Product", Globals.RevitProduct);
		WriteBootstrapValue("Revit Version Name", Globals.RevitVersionName);
		WriteBootstrapValue("Revit Version", Globals.RevitVersionNumber);
		WriteBootstrapValue("Revit Subversion", Globals.RevitSubVersionNumber);
		WriteBootstrapValue("Revit Version Build", Globals.RevitVersionBuild);
		WriteBootstrapValue("Revit Language", Globals.RevitLanguage.ToString());
		WriteBootstrapValue("Revit Username", Globals.RevitUserName);
		WriteBootstrapValue("Revit Login User Id", Globals.RevitLoginUserId);
		WriteBootstrapSeparator();
		WriteBootstrapValue("Machine Name", Globals.MachineName);
		WriteBootstrapValue("Machine OS", Globals.OsVersion);
		WriteBootstrapValue("Uptime", Globals.SystemUptimeString);
		WriteBootstrapValue("Processor", Globals.ProcessorName);
		WriteBootstrapValue("GPU(s)", Globals.GraphicsAdaptersString);
		WriteBootstrapValue("RAM", Globals.SystemRamString);
		WriteBootstrapValue("Free Space on C", Globals.CDriveFreeSpaceString);
		WriteBootstrapSeparator();
	}

	private void WriteBootstrapValue(string name, object value)
	{
		// Each header value becomes its own Info line, such as "RAM: <value>", attributed to
		// Logger.BootstrapLog.
		string message = $"{name}: {value}";
		string formatted = FormatMessage(message, LogLevel.Info, nameof(Logger), nameof(BootstrapLog));
		EnqueueEntry(new LogEntry(formatted, LogLevel.Info));
	}

	private void WriteBootstrapSeparator()
	{
		string message = FormatMessage(new string('-', 80), LogLevel.Info, nameof(Logger), nameof(BootstrapLog));
		EnqueueEntry(new LogEntry(message, LogLevel.Info));
	}

	private void DrainEarlyMessages()
	{
		int drained = 0;
		while (_earlyMessages.TryDequeue(out LogEntry entry))
		{
			// The level filter is applied here because early lines were stored before the
			// configured LogLevel existed.
			if (entry.Level <= LogLevel)
			{
				drained++;
				EnqueueEntry(entry);
			}
		}
		if (drained > 0)
			EnqueueMessage($"Logger received {drained} message(s) before initialization.", LogLevel.Debug, nameof(Logger), nameof(DrainEarlyMessages));
	}

	/// <summary>
	/// Builds "timestamp | LEVEL | Class.Member | text" with local time to the second. Exceptions
	/// get the multi-line form from FormatException. Any other message is reduced to one line, and
	/// a null message gives empty text.
	/// </summary>
	private static string FormatMessage(object message, LogLevel level, string className, string memberName, bool early = false)
	{
		string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		string levelText = level.ToString().ToUpper();
		string caller = className + "." + memberName;
		string earlyMarker = early ? "[EARLY] " : string.Empty;

		if (message is Exception exception)
			return timestamp + " | " + levelText + " | " + caller + " | " + earlyMarker + FormatException(exception);

		string singleLineMessage = ToSingleLine(message?.ToString());
		return timestamp + " | " + levelText + " | " + caller + " | " + earlyMarker + singleLineMessage;
	}

	private static string ToSingleLine(string value)
	{
		// Turns CRLF, a lone CR and a lone LF each into one space, so "a\r\nb" becomes "a b".
		return Regex.Replace(value ?? string.Empty, @"\r\n?|\n", " ");
	}

	private static string FormatException(Exception exception)
	{
		StringBuilder builder = new();
		// Decided once for the whole tree. If any exception in it holds input data, every message
		// and Data entry is omitted, but types, source, target, HResult and stack are still
		// written.
		bool containsInputData = ContainsInputDataException(exception);
		Stack<KeyValuePair<Exception, string>> pending = new();
		// The visited set stops cyclic or shared inner exceptions from being written twice or
		// looping forever.
		HashSet<Exception> visited = new();
		pending.Push(new KeyValuePair<Exception, string>(exception, string.Empty));

		while (pending.Count > 0)
		{
			KeyValuePair<Exception, string> item = pending.Pop();
			Exception currentException = item.Key;
			if (currentException == null || !visited.Add(currentException))
				continue;

			// The outermost exception has no label and gets no header; each inner one is
			// introduced by its dotted position.
			if (item.Value.Length > 0)
			{
				builder.AppendLine();
				builder.Append("Inner exception ");
				builder.Append(item.Value);
				builder.Append(": ");
			}

			builder.Append(currentException.GetType().FullName);
			builder.Append(": ");
			builder.Append(containsInputData ? "Input data omitted." : ToSingleLine(currentException.Message));
			AppendExceptionDetail(builder, "ERROR.SOURCE", currentException.Source);
			AppendExceptionDetail(builder, "ERROR.TARGET", currentException.TargetSite?.ToString());
			// X8 prints the HResult as eight hex digits, so a negative value appears in its
			// unsigned form, for example 0x80070002.
			AppendExceptionDetail(builder, "ERROR.HRESULT", $"0x{currentException.HResult:X8}");
			if (!containsInputData && currentException.Data.Count > 0)
			{
				foreach (object key in currentException.Data.Keys)
				{
					object value = currentException.Data[key];
					AppendExceptionDetail(builder, "ERROR.DATA", $"{key}: {value}");
				}
			}

			if (!string.IsNullOrWhiteSpace(currentException.StackTrace))
			{
				string[] stackTrace = Regex.Split(currentException.StackTrace, @"\r\n?|\n");
				foreach (string stackLine in stackTrace)
				{
					if (!string.IsNullOrWhiteSpace(stackLine))
						AppendExceptionDetail(builder, "ERROR.STACKTRACE", stackLine.Trim());
				}
			}

			// Labels form a dotted path. For an AggregateException with two inner exceptions,
			// where the second has its own inner, the output order is 1, 2, then 2.1.
			string nextPrefix = item.Value.Length == 0 ? string.Empty : item.Value + ".";
			if (currentException is AggregateException aggregateException)
			{
				// Inner exceptions are pushed in reverse so that the stack pops them in their
				// original order.
				for (int innerExceptionIndex = aggregateException.InnerExceptions.Count - 1; innerExceptionIndex >= 0; innerExceptionIndex--)
					pending.Push(new KeyValuePair<Exception, string>(aggregateException.InnerExceptions[innerExceptionIndex], nextPrefix + (innerExceptionIndex + 1)));
			}
			else if (currentException.InnerException != null)
			{
				pending.Push(new KeyValuePair<Exception, string>(currentException.InnerException, nextPrefix + "1"));
			}
		}

		return builder.ToString();
	}

	private static bool ContainsInputDataException(Exception exception)
	{
		Stack<Exception> pending = new();
		HashSet<Exception> visited = new();
		pending.Push(exception);

		while (pending.Count > 0)
		{
			Exception currentException = pending.Pop();
			if (currentException == null || !visited.Add(currentException))
				continue;

			if (currentException is FormatException)
				return true;

			for (Type type = currentException.GetType(); type != null; type = type.BaseType)
			{
				// The JSON exception types are matched by full name along the base chain, so
				// neither JSON library needs to be referenced.
				if (type.FullName == "Newtonsoft.Json.JsonException" || type.FullName == "System.Text.Json.JsonException")
					return true;
			}

			if (currentException is AggregateException aggregateException)
			{
				foreach (Exception innerException in aggregateException.InnerExceptions)
					pending.Push(innerException);
			}
			else if (currentException.InnerException != null)
			{
				pending.Push(currentException.InnerException);
			}
		}

		return false;
	}

	private static void AppendExceptionDetail(StringBuilder builder, string label, string value)
	{
		// Blank values add nothing. Each detail goes on its own line as " | LABEL | ↪ | value".
		if (string.IsNullOrWhiteSpace(value))
			return;

		builder.AppendLine();
		builder.Append(" | ");
		builder.Append(label);
		builder.Append(" | ↪ | ");
		builder.Append(ToSingleLine(value));
	}

	private void ProcessLogQueue(CancellationToken token)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		// Entries that were written to the writer but not yet flushed. They are kept so they can
		// be written again to a reopened file, because a failed flush may lose the writer's
		// buffer.
		List<LogEntry> pendingMessages = new();

		try
		{
			while (!_messageQueue.IsCompleted)
			{
				try
				{
					lock (_localLock)
					{
						// A null writer means the constructor's open failed or a previous write
						// failed. Reopening appends to the existing LogFilePath, rewrites the kept
						// entries and, after a failure, adds a warning and the failure's details.
						// The failure state is cleared only after that flush succeeds.
						if (_logFileWriter == null)
						{
							_logFileWriter = OpenWriter();
							foreach (LogEntry pendingEntry in pendingMessages)
								_logFileWriter.WriteLine(pendingEntry.Message);
							if (_writeFailure != null)
							{
								_logFileWriter.WriteLine(FormatMessage("Log file writing resumed after a failure. Buffered entries are being recovered; entries written before the failure may be repeated.", LogLevel.Warning, nameof(Logger), nameof(ProcessLogQueue)));
								_logFileWriter.WriteLine(FormatMessage(_writeFailure, LogLevel.Error, nameof(Logger), nameof(ProcessLogQueue)));
							}
							FlushPending(pendingMessages);
							Volatile.Write(ref _writeFailure, null);
							_writeFailureSignal = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
						}
					}

					// Waits at most one second, so timed flushes still happen when the queue is
					// idle. Cancellation from Dispose raises OperationCanceledException, which
					// ends the task.
					if (_messageQueue.TryTake(out LogEntry entry, 1000, token))
					{
						lock (_localLock)
						{
							if (entry.FlushCompletion != null)
							{
								// A flush request forces all earlier entries to disk before its
								// caller is released, which is what makes the flush a snapshot.
								FlushPending(pendingMessages);
								entry.FlushCompletion.TrySetResult(true);
								stopwatch.Restart();
							}
							else
							{
								pendingMessages.Add(entry);
								_logFileWriter.WriteLine(entry.Message);
							}
						}
					}

					// Flushes when more than a second has passed, when 1000 entries are pending,
					// or when the queue is closed and empty. A single flushed call never holds
					// more than 1000 unflushed lines.
					if (stopwatch.ElapsedMilliseconds > 1000 || pendingMessages.Count >= 1000 || _messageQueue.IsCompleted)
					{
						lock (_localLock)
							FlushPending(pendingMessages);
						stopwatch.Restart();
					}
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested)
				{
					return;
				}
				catch (Exception ex)
				{
					// Retain buffered entries in memory. Buffered TextWriter.Flush()
					// may fail before Close(), so disposing immediately could discard
					// queued data whose callers were never notified of failure.
					lock (_localLock)
					{
						// Keeps the first failure if retries fail again; the signal carries that
						// same exception.
						if (_writeFailure == null)
							Volatile.Write(ref _writeFailure, ex);
						_writeFailureSignal.TrySetResult(_writeFailure);
						try { _logFileWriter?.Dispose(); }
						catch { }
						_logFileWriter = null;
					}
					// Retries once a second. It stops once adding has been completed, or when
					// cancellation arrives during the wait.
					if (_messageQueue.IsAddingCompleted || token.WaitHandle.WaitOne(1000))
						return;
				}
			}
		}
		finally
		{
			// Prevent writers blocked on a full bounded queue from waiting indefinitely
			// after an I/O failure or unexpected logging-task exit.
			_messageQueue.CompleteAdding();
			// Disposing flushes the writer. A failure there is recorded and signalled so that
			// pending FlushInternalAsync calls see it.
			lock (_localLock)
			{
				try { _logFileWriter?.Dispose(); }
				catch (Exception ex)
				{
					if (_writeFailure == null)
						Volatile.Write(ref _writeFailure, ex);
					_writeFailureSignal.TrySetResult(_writeFailure);
				}
				_logFileWriter = null;
			}
		}
	}

	private StreamWriter OpenWriter()
	{
		Directory.CreateDirectory(_logFolderPath);
		// Only the first successful open creates a file. Old logs are pruned first, and CreateNew
		// fails instead of overwriting. FileShare.Read lets other programs read the log while it
		// is being written.
		if (LogFilePath == null)
		{
			RemoveOldLogs(_logFolderPath, _logFileBaseName, _maxLogFiles);
			string logFilePath = GenerateLogFilePath(_logFolderPath, _logFileBaseName);
			FileStream stream = new(logFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
			try
			{
				StreamWriter writer = new(stream, Encoding.UTF8, 64 * 1024);
				// Set only after the writer exists, so a failed first open leaves LogFilePath null
				// and the retry creates a new file name.
				LogFilePath = logFilePath;
				return writer;
			}
			catch
			{
				stream.Dispose();
				throw;
			}
		}
		return new StreamWriter(LogFilePath, append: true, Encoding.UTF8, 64 * 1024);
	}

	private void FlushPending(List<LogEntry> pending)
	{
		// Taken atomically so that overflow counted during the flush goes into the next warning.
		int dropped = Interlocked.Exchange(ref _droppedMessages, 0);
		try
		{
			if (dropped > 0)
				_logFileWriter.WriteLine(FormatMessage($"Log buffer limit reached. Dropped messages: {dropped}.", LogLevel.Warning, nameof(Logger), nameof(FlushPending)));
			_logFileWriter.Flush();
			// Cleared only after a successful Flush. On failure the entries stay for a rewrite,
			// and the dropped count is restored so the warning is written later.
			pending.Clear();
		}
		catch
		{
			if (dropped > 0)
				Interlocked.Add(ref _droppedMessages, dropped);
			throw;
		}
	}

	private async Task FlushInternalAsync()
	{
		Task loggingTask = _loggingTask;
		Task<Exception> failureSignal;
		// The failure signal is captured before the request is queued, so a failure at any later
		// point still completes the wait.
		lock (_localLock)
		{
			if (_writeFailure != null)
				throw new IOException("The log file cannot currently be written. Logging will retry automatically.", _writeFailure);
			failureSignal = _writeFailureSignal.Task;
		}
		if (!_messageQueue.IsAddingCompleted && !loggingTask.IsCompleted)
		{
			TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
			try
			{
				// TryAdd does not block. A full queue is reported as an error, because the request
				// would not cover entries that had been dropped.
				if (!_messageQueue.TryAdd(new LogEntry(null, LogLevel.Info, completion)))
					throw new IOException("The log buffer is full; a complete log snapshot is not available yet.");
				// Finishes on whichever comes first: the request is handled, the logging task
				// ends, or a write fails. If the task ends first, control falls through to wait
				// for it.
				Task completedTask = await Task.WhenAny(completion.Task, loggingTask, failureSignal).ConfigureAwait(false);
				if (completedTask == failureSignal)
				{
					Exception exception = await failureSignal.ConfigureAwait(false);
					throw new IOException("The log file could not be flushed. Logging will retry automatically.", exception);
				}
				if (completedTask == completion.Task)
				{
					await completion.Task.ConfigureAwait(false);
					return;
				}
			}
			catch (InvalidOperationException) when (_messageQueue.IsAddingCompleted)
			{
			}
		}
		// If queuing is closed, already-queued entries are still drained. Wait for
		// that drain instead of reporting success immediately with lost buffered logs.
		await loggingTask.ConfigureAwait(false);
		// After the task has ended, success is reported only if no write failure is left.
		if (_writeFailure != null)
			throw new IOException("The log file could not be flushed.", _writeFailure);
	}

	private string GenerateLogFilePath(string logFolderPath, string baseName)
	{
		string guid = Guid.NewGuid().ToString("N");
		// Gives names like <base>_yyMMdd_HHmmss_<32 hex digits>.log. The GUID keeps names unique
		// when two files start in the same second.
		string fileName = $"{baseName}_{DateTime.Now:yyMMdd_HHmmss}_{guid}.log";
		return Path.Combine(logFolderPath, fileName);
	}

	private static void RemoveOldLogs(string folder, string baseName, int maxLogFiles)
	{
		// Get all log files in the directory
		List<FileInfo> logFiles = new DirectoryInfo(folder)
			.GetFiles("*.log")
			.Where(f => f.Name.StartsWith(baseName))
			.OrderBy(f => f.CreationTime)
			.ToList();

		// Leaves room for the file about to be created. With 12 matching files and a limit of 10,
		// takeCount is 3, so the three oldest by creation time are deleted and 10 remain after the
		// new one.
		int takeCount = logFiles.Count - (maxLogFiles - 1);
		foreach (FileInfo file in logFiles)
		{
			// A file that cannot be deleted does not lower the count, so the next oldest file is
			// tried instead.
			if (takeCount <= 0)
				return;
			try
			{
				file.Delete();
				takeCount--;
			}
			catch (IOException) { /* File is locked, access denied, missing, or read-only. */ }
			catch (UnauthorizedAccessException) { /* File is locked, access denied, missing, or read-only. */ }
		}
	}

	private void OpenLogInLogExpertIfNeeded()
	{
	}

	private void OpenLogInLogExpert(bool killExistingInstances)
	{
	}

	private void KillLogExpertProcesses()
	{
		try
		{
			// Each process found with that name is killed and given two seconds to exit. Failures
			// are logged as warnings, and each Process handle is disposed.
			Process[] processes = Process.GetProcessesByName("LogExpert");
			foreach (Process process in processes)
			{
				try
				{
					process.Kill();
					process.WaitForExit(2000);
				}
				catch (Exception exception)
				{
					Write(exception, LogLevel.Warning);
				}
				finally
				{
					process.Dispose();
				}
			}
		}
		catch (Exception exception)
		{
			Write(exception, LogLevel.Warning);
		}
	}

	// Public dispose method to release resources
	public void Dispose()
	{
		// Dispose of the logger
		Dispose(true);
		// Prevent finalize from being called
		GC.SuppressFinalize(this);
	}

	// Finalizer in case Dispose is not called
	~Logger()
	{
		// Dispose of the logger
		Dispose(false);
	}

	// Private dispose method to clean up resources
	private void Dispose(bool disposing)
	{
		// Check if the object has already been disposed
		if (_disposed)
			return;

		if (disposing)
		{
			// Closing the queue before cancelling stops new entries. Cancellation then ends the
			// task's wait, and the task is given at most five seconds to finish.
			_messageQueue.CompleteAdding();
			_cts?.Cancel();

			try { _loggingTask?.Wait(TimeSpan.FromSeconds(5)); }
			catch (AggregateException) { }
			_cts?.Dispose();
			_loggingTask = null;

			// Flushes and closes any writer that is still open, under the same lock the task uses.
			lock (_localLock)
			{
				_logFileWriter?.Flush();
				_logFileWriter?.Dispose();
				_logFileWriter = null;
			}
		}

		_disposed = true;
	}
}
