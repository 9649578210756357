namespace BOSService
{
	using System;
	using System.Security.Permissions;
	using System.ServiceProcess;
	using System.Threading;
	using RendaLia;

	/// <summary>
	/// Service for bos server
	/// </summary>
	public class BOSService : ServiceBase
	{
	 #region inner variables
		private RendaLiaMain mCMServer;
		/// <summary>
		/// Volatile so the worker thread sees the stop request written by OnStop or OnShutdown.
		/// </summary>
		private volatile bool serviceStarted;
		private Thread workerThread;
	 #endregion

	 #region cunstructor
		/// <summary>
		/// Constructor for bos service
		/// </summary>
		[SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
		public BOSService()
		{
			ServiceName = "RenriLia bOS Service";
			CanPauseAndContinue = false;
			CanHandleSessionChangeEvent = false;
			CanShutdown = true;
			CanStop = true;
			CanHandlePowerEvent = false;
		}
	 #endregion

		/// <summary>
		/// Service entry point
		/// </summary>
		[STAThread]
		public static void Main()
		{
			ServiceBase.Run(new BOSService());
		}

		/// <summary>
		/// Service start. Initilize and start server
		/// </summary>
		protected override void OnStart(string[] args)
		{
			ThreadStart myThreadDelegate = new ThreadStart(WorkerFunction);	
			workerThread = new Thread(myThreadDelegate);
			// Set before the thread starts so the worker loop does not see false and exit at once.
			serviceStarted = true;
			workerThread.Start();
		}

		/// <summary>
		/// Stop service server
		/// </summary>
		protected override void OnStop()
		{
			serviceStarted = false;
			// Waits at most 1 second for the worker to close the server; OnStop returns after that
			// even if the worker is still running.
			workerThread.Join(new TimeSpan(0, 0, 1));
		}

		/// <summary>
		/// Down service server
		/// </summary>
		protected override void OnShutdown()
		{
			serviceStarted = false;
			workerThread.Join(new TimeSpan(0, 0, 1));
		}

		/// <summary>
		/// Thread function, main bos server function
		/// </summary>
		private void WorkerFunction()
		{
			this.mCMServer = new RendaLiaMain();
			this.mCMServer.Load();

			// Polled every 100 ms, so a stop request takes up to about 100 ms to be seen before
			// the server is closed.
			while (this.serviceStarted)
			{
				if (serviceStarted)
				{
					Thread.Sleep(100);
				}
			}

			this.mCMServer.Close();
			Thread.CurrentThread.Abort();
		}
	}
}
