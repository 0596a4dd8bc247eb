/*
 * Binds each worker class to its processor type and to the WorkerConfig section it takes from
 * RootConfig; the interval scheduling comes from IntervalWorkerBase. Program registers all four as
 * single instances through assembly scanning.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Workers.Base;
using Zenlerel.Alrorix.Workers.Processors;

namespace Zenlerel.Alrorix.Workers
{
	/// <summary>Sends the heartbeat; settings section HeartbeatWorker.</summary>
	public class HeartbeatIntervalWorker : IntervalWorkerBase<HeartbeatProcesor>
	{
		public HeartbeatIntervalWorker(ILogger<HeartbeatIntervalWorker> log, IConfigHandler<RootConfig> configHandler, ILifetimeScope scope)
			: base(log, configHandler, scope)
		{
		}

		/// <summary>
		/// Returns the section object itself, here HeartbeatWorker with its WorkerOn,
		/// IntervalInSeconds and RunTime values. A new worker class needs its own section property
		/// in RootConfig.
		/// </summary>
		protected override WorkerConfig GetFromConfig(RootConfig config) => config.HeartbeatWorker;
	}

	/// <summary>Sends the queued access and security events; settings section QueueToSydetixWorker.</summary>
	public class QueueToSydetixIntervalWorker : IntervalWorkerBase<QueueToSydetixProcessor>
	{
		public QueueToSydetixIntervalWorker(ILogger<QueueToSydetixIntervalWorker> log, IConfigHandler<RootConfig> configHandler, ILifetimeScope scope)
			: base(log, configHandler, scope)
		{
		}

		protected override WorkerConfig GetFromConfig(RootConfig config) => config.QueueToSydetixWorker;
	}

	/// <summary>Caches and sends the readers; settings section ReaderWorker.</summary>
	public class ReaderIntervalWorker : IntervalWorkerBase<ReaderProcessor>
	{
		public ReaderIntervalWorker(ILogger<ReaderIntervalWorker> log, IConfigHandler<RootConfig> configHandler, ILifetimeScope scope)
			: base(log, configHandler, scope)
		{
		}

		/// <summary>
		/// ReaderProcessor runs under the ReaderWorker settings, separate from the event queue
		/// worker's timing.
		/// </summary>
		protected override WorkerConfig GetFromConfig(RootConfig config) => config.ReaderWorker;
	}

	/// <summary>Fetches the agent configuration; settings section AlrorixConfigWorker.</summary>
	public class AlrorixConfigWorker : IntervalWorkerBase<AlrorixConfigProcessor>
	{
		public AlrorixConfigWorker(ILogger<AlrorixConfigWorker> log, IConfigHandler<RootConfig> configHandler, ILifetimeScope scope)
			: base(log, configHandler, scope)
		{
		}

		protected override WorkerConfig GetFromConfig(RootConfig config) => config.AlrorixConfigWorker;
	}
}
