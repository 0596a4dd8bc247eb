using Autofac;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Workers.Processors;
using ZenlerelLib.Workers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Timers;

namespace Zenlerel.Alrorix.Workers.Base
{
	/// <summary>
	/// Runs processor T on a one-shot timer. After each run the timer is re-armed with the delay
	/// the subclass computes, and a new scope and processor are created for every call.
	/// </summary>
	public abstract class WorkerBase<T> : IWorker
	where T : IProcessor
	{
		protected readonly ILogger _log;
		private readonly System.Timers.Timer _workerTimer;

		private readonly IConfigHandler<RootConfig> _configHandler;
		private readonly ILifetimeScope _scope;
		private bool _isRunning;

		protected abstract WorkerConfig GetFromConfig(RootConfig config);
		protected abstract double GetNextStartTime(bool first=false);
		protected WorkerConfig _workerConfig = new WorkerConfig();
		protected RootConfig _config = new RootConfig();
		private SemaphoreSlim _runMutex = new SemaphoreSlim(1, 1);

		protected WorkerBase(
			ILogger<WorkerBase<T>> log,
			IConfigHandler<RootConfig> configHandler,
			ILifetimeScope scope)
		{
			_log = log;
			_configHandler = configHandler;
			_scope = scope;
			// AutoReset is off, so each run must start the timer again itself; a run that returns
			// without restarting it stops the schedule.
			_workerTimer = new System.Timers.Timer { Interval = 10000,  AutoReset = false };
			_workerTimer.Elapsed += _workerTimer_Elapsed;
		}

		public bool IsRunning()
		{
			return _isRunning;
		}
		
		public virtual async Task ConfigChanged()
		{
			var newConfig = _configHandler.Get(true);
			var newWorkerConfig = GetFromConfig(newConfig);

			_config = newConfig;
			_workerConfig = newWorkerConfig;

			// Runs after the new config is stored, so the rescheduled delay is worked out from the
			// new worker config.
			if(_workerTimer.Enabled)
			{
				_workerTimer.Stop();
				_workerTimer.Interval = GetNextStartTime();
				_workerTimer.Start();
			}
			
			// Only the change of the WorkerOn flag starts or stops the worker; a config change
			// alone doesn't restart it.
			if (_isRunning && newWorkerConfig.WorkerOn == false)
			{
				await StopWorker();
			}
			else if(!_isRunning && newWorkerConfig.WorkerOn == true)
			{
				await StartWorker();
			}
		}

		public virtual async Task StartWorker()
		{
			_config = _configHandler.Get(false);
			_workerConfig = GetFromConfig(_config);
			if (!_workerConfig.WorkerOn)
			{
				_log.LogInformation("Worker [" + this.GetType().Name + "] is not enabled, not starting");
				return;
			}

			// The running flag is set before startup work, so a failed StartupWork still leaves
			// the worker counted as running, with the timer armed.
			_isRunning = true;
			_log.LogInformation("Starting Worker<" + GetType().Name + ">...");
			try
			{
				await using var scope = _scope.BeginLifetimeScope();
				var processor = scope.Resolve<T>();
				await processor.StartupWork();
			}
			catch (Exception e)
			{
				_log.LogError(e, "Exception caught running Worker<" + GetType().Name + ">");
			}
			_workerTimer.Interval = GetNextStartTime(first: true);
			_workerTimer.Start();
		}

		public virtual async Task StopWorker()
		{
			_log.LogInformation("Stopping Worker<" + GetType().Name + ">...");
			_isRunning = false;
			_workerTimer.Stop();
			try
			{
				await using var scope = _scope.BeginLifetimeScope();
				var processor = scope.Resolve<T>();
				await processor.ShutdownWork();
			}
			catch (Exception e)
			{
				_log.LogError(e, "Exception caught running Worker<" + GetType().Name + ">");
			}
		}

		/// <summary>
		/// async void: the catch blocks in RunAsync must keep exceptions out of here, or they would
		/// be unobserved on a timer thread.
		/// </summary>
		private async void _workerTimer_Elapsed(object sender, ElapsedEventArgs e) => await RunAsync();

		public async Task RunAsync()
		{
			// Waits only 100 ms; if another run still holds the lock, this tick is dropped and the
			// timer isn't rearmed by it, so the running call's finally block reschedules.
			if (!(await _runMutex.WaitAsync(100)))
			{
				return;
			}

			try
			{
				_config = _configHandler.Get(false);
			}
			catch (Exception e)
			{
				_log.LogError(e, "Failed to get the config from the database");
				// The config read failed, so a running worker's timer is restarted with its existing
				// interval to retry, and the lock is released by hand because this return bypasses
				// the finally below.
				if (_isRunning)
				{
					_workerTimer.Start();
				}
				_runMutex.Release();
				return;
			}

			try
			{
				using var scope = _scope.BeginLifetimeScope();
				var processor = scope.Resolve<T>();
				await processor.Process();
			}
			catch (Exception e)
			{
				_log.LogError(e, "Exception caught running Worker<" + GetType().Name + ">");
			}
			finally
			{
				// The finally block releases the lock and, while the worker runs, re-arms the timer
				// even when Process throws; a next start that can't be worked out (no interval or
				// run time) is logged and leaves the timer stopped.
				_runMutex.Release();
				try
				{
					if (_isRunning)
					{
						_workerTimer.Interval = GetNextStartTime();
						_workerTimer.Start();
					}
				}
				catch (Exception e)
				{
					_log.LogError(e, "Failed to schedule the next run of Worker<" + GetType().Name + ">");
				}
			}
		}
	}


}
