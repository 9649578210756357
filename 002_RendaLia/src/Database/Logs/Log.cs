/*
 * Routes log entries to five SQLite-backed tables. AddItem writes Admin, Devices and Users entries
 * at once as fire-and-forget tasks, while Debug and Monitor entries go into one shared concurrent
 * queue. A five-second timer, the Debug and Monitor readers, and any outside caller drain that
 * queue through FlushAsync, and a semaphore lets only one flush run at a time. Each buffered table
 * trims itself after every 1000 buffered writes. DisconnectDatabase cancels the token that pending
 * writes and flushes use, and ConnectDatabase replaces it.
 */
using System.Collections.Concurrent;

using BOSCommon;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Log.Filters;

using RendaLia.Database.Logs.Tables;

using Timer = System.Timers.Timer;
using Monitor = RendaLia.Database.Logs.Tables.Monitor;
using Debug = RendaLia.Database.Logs.Tables.Debug;

namespace RendaLia.Database.Logs
{
	public class Log
	{
		//* These logs will go to the Log.db
		public Admin Admin { get; set; }

		public Debug Debug { get; set; }

		public Devices Devices { get; set; }

		public Monitor Monitor { get; set; }

		public Users Users { get; set; }

		//* These are the limits for tables
		private int _logTableRowsLimit = 500000;
		/// <summary>
		/// Counts buffered rows written since each table's last trim. Example: flushes of 300, 400
		/// and 350 Debug rows reach 1050, which triggers a trim and resets the count to 0.
		/// </summary>
		private int _debugWritesCount;
		private int _monitorWritesCount;

		//* Only Monitor and Debug Logs are not sent to the database immediately
		private Timer _flushTimer;
		/// <summary>
		/// Holds both DebugLog and MonitorLog entries; FlushAsync sorts them back out by type.
		/// </summary>
		private ConcurrentQueue<LogDataCommon> _buffer = new ConcurrentQueue<LogDataCommon>();
		private readonly SemaphoreSlim _flushLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// DisconnectDatabase cancels this and ConnectDatabase replaces it; each write and each
		/// timer flush reads the token current when it starts.
		/// </summary>
		private CancellationTokenSource _shutdownTokenSource = new CancellationTokenSource();//* in case the server shuts down;.

		//* need a parameterless constructor for Log Client
		public Log()
		{
			Admin = new Admin();
			Debug = new Debug();
			Devices = new Devices();
			Monitor = new Monitor();
			Users = new Users();

			// Fires every 5000 ms and repeats. The timer discards the Task the handler returns, so
			// FlushTimer_Elapsed catches every exception itself.
			_flushTimer = new Timer(5000);
			_flushTimer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) => FlushTimer_Elapsed(sender, e);
			_flushTimer.AutoReset = true;
			_flushTimer.Start();
		}

		private async Task FlushTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				// Cancellation after DisconnectDatabase is expected and ignored; other failures
				// are only reported, and the timer keeps running.
				await FlushAsync(_shutdownTokenSource.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				Helpers.OutputHelper.Exception(ex, "Error flushing log buffer");
			}
		}

		public async Task FlushAsync(CancellationToken cancellationToken)
		{
			// Cheap early exit, so an idle tick never touches the semaphore.
			if (_buffer.IsEmpty)
			{
				return;
			}

			//* flushes can come from: shutdown, /logs filter request, timer. Only one should be able to flush at a time.
			try
			{
				//* do not wait for the lock
				if (false == await _flushLock.WaitAsync(0, cancellationToken))
				{
					// Another flush holds the lock, so this call returns at once instead of
					// waiting; entries queued meanwhile stay in the queue for a later flush.
					return;
				}
			}
			catch (OperationCanceledException)
			{
				// WaitAsync throws on a cancelled token; that is treated as nothing to flush.
				return;
			}

			try
			{
				// Checked again under the lock, because the flush that held it may have drained
				// the queue.
				if (_buffer.IsEmpty)
				{
					return;
				}

				List<DebugLog> debugLogs = [];
				List<MonitorLog> monitorLogs = [];

				// Dequeues until the queue is empty, which includes entries added while the loop
				// runs; AddItem only ever queues these two types.
				while (_buffer.TryDequeue(out LogDataCommon logDataCommon))
				{
					if (logDataCommon is DebugLog debugLog)
					{
						debugLogs.Add(debugLog);
					}
					else if (logDataCommon is MonitorLog monitorLog)
					{
						monitorLogs.Add(monitorLog);
					}
				}
				if (debugLogs.Count > 0)
				{
					await Debug.AddItemsAsync(debugLogs, cancellationToken);
					_debugWritesCount += debugLogs.Count;
					// The trim runs only once the running count reaches 1000, not on every flush;
					// the count resets only after the trim returns.
					if (_debugWritesCount >= 1000)
					{
						await Debug.DeleteExceedingByTimeAsync(_logTableRowsLimit, cancellationToken);
						_debugWritesCount = 0;
					}
				}

				if (monitorLogs.Count > 0)
				{
					// Same batching and trim rule as the Debug branch, with its own counter.
					await Monitor.AddItemsAsync(monitorLogs, cancellationToken);
					_monitorWritesCount += monitorLogs.Count;
					if (_monitorWritesCount >= 1000)
					{
						await Monitor.DeleteExceedingByTimeAsync(_logTableRowsLimit, cancellationToken);
						_monitorWritesCount = 0;
					}
				}
			}
			finally
			{
				_flushLock.Release();
			}
		}

		public async Task EnsureCreatedAsync(CancellationToken cancellationToken)
		{
			// Creates the five tables concurrently; the combined task faults if any one of them
			// fails.
			await Task.WhenAll(
				Admin.EnsureCreatedAsync(cancellationToken),
				Debug.EnsureCreatedAsync(cancellationToken),
				Devices.EnsureCreatedAsync(cancellationToken),
				Monitor.EnsureCreatedAsync(cancellationToken),
				Users.EnsureCreatedAsync(cancellationToken)
			);
		}

		public void AddItem(LogDataCommon logData)
		{
			switch (logData)
			{
				case AdminLog adminLog:
					// Written to the database and trimmed on every entry. The task is not awaited,
					// so faults reach only this continuation and never the caller.
					Admin.AddItemAndDeleteExceedingAsync(adminLog, _logTableRowsLimit, _shutdownTokenSource.Token).ContinueWith(t =>
					{
						Helpers.OutputHelper.Exception(t.Exception?.Flatten().InnerException, "Error adding AdminLog item");
					}, TaskContinuationOptions.OnlyOnFaulted);
					break;
				case DebugLog debugLog:
					// Queued instead of written; UpdateLastTime is called here at enqueue time,
					// before the row reaches the database.
					_buffer.Enqueue(debugLog);
					debugLog.UpdateLastTime(DateTime.Now);
					break;
				case DevicesLog devicesLog:
					Devices.AddItemAndDeleteExceedingAsync(devicesLog, _logTableRowsLimit, _shutdownTokenSource.Token).ContinueWith(t =>
					{
						Helpers.OutputHelper.Exception(t.Exception?.Flatten().InnerException, "Error adding DevicesLog item");
					}, TaskContinuationOptions.OnlyOnFaulted);
					break;
				case MonitorLog monitorLog:
					_buffer.Enqueue(monitorLog);
					monitorLog.UpdateLastTime(DateTime.Now);
					break;
				case UsersLog usersLog:
					Users.AddItemAndDeleteExceedingAsync(usersLog, _logTableRowsLimit, _shutdownTokenSource.Token).ContinueWith(t =>
					{
						Helpers.OutputHelper.Exception(t.Exception?.Flatten().InnerException, "Error adding UsersLog item");
					}, TaskContinuationOptions.OnlyOnFaulted);
					break;
			}
		}

		//* We allow the client to clear messages
		public async Task ClearMessageLogAsync(string table, CancellationToken cancellationToken)
		{
			// A name that matches none of the five tables leaves every table untouched.
			if (table == Admin.Table)
			{
				await Admin.ClearAsync(cancellationToken);
			}
			else if (table == Debug.Table)
			{
				await Debug.ClearAsync(cancellationToken);
			}
			else if (table == Devices.Table)
			{
				await Devices.ClearAsync(cancellationToken);
			}
			else if (table == Monitor.Table)
			{
				await Monitor.ClearAsync(cancellationToken);
			}
			else if (table == Users.Table)
			{
				await Users.ClearAsync(cancellationToken);
			}
		}

		//* LogClient Request uses these for "LoadInitialLog" in LogDatabaseTable
		public List<DevicesLog> GetDeviceLogMessages(LogFilter filter)
		{
			return Devices.GetItemsFiltered(filter);
		}

		//* LogClient Request uses these for "LoadInitialLog" in LogDatabaseTable
		public List<AdminLog> GetAdminLogMessages(LogFilter filter)
		{
			return Admin.GetItemsFiltered(filter);
		}

		public List<UsersLog> GetUsersLogMessages(LogFilter filter)
		{
			return Users.GetItemsFiltered(filter);
		}

		//* LogClient Request uses these for "LoadInitialLog"
		public List<MonitorLog> GetMonitorLogMessages(LogFilter filter)
		{
			// Blocks until a flush ends, so buffered Monitor rows can be queried. If another flush
			// holds the lock, this returns at once and rows that flush is still writing may be
			// missing.
			FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
			return Monitor.GetItemsFiltered(filter);
		}

		//* LogClient Request uses these for "LoadInitialLog"
		public List<DebugLog> GetDebugLogMessages(LogFilter filter)
		{
			// Same blocking flush-before-read as GetMonitorLogMessages.
			FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
			return Debug.GetItemsFiltered(filter);
		}

		//* On start-up and after sleep if time is before the current time
		public void ClockSentBackInTime(DateTime currentTime)
		{
			LogUpdates.ClockSentBackInTime(currentTime);
		}

		public void DisconnectDatabase()
		{
			// Cancels pending fire-and-forget writes, and makes later flushes return early until
			// ConnectDatabase installs a new token.
			_shutdownTokenSource?.Cancel();

			Admin.DisconnectDatabases();
			Debug.DisconnectDatabases();
			Devices.DisconnectDatabases();
			Monitor.DisconnectDatabases();
			Users.DisconnectDatabases();
		}

		public void ConnectDatabase()
		{
			// A cancelled source cannot be reset, so a fresh one is needed before writes can be
			// cancelled again.
			_shutdownTokenSource = new CancellationTokenSource();

			Admin.ConnectDatabases();
			Debug.ConnectDatabases();
			Devices.ConnectDatabases();
			Monitor.ConnectDatabases();
			Users.ConnectDatabases();
		}
	}
}
