/*
 * Builds and sends a health report on each run. The report starts healthy only if the access
 * control client says its API and both event listeners are online. It then gains an error for each
 * resolved worker, other than the heartbeat worker, that isn't running. Any error, including the
 * access control one, adds a general agent error and marks the target connection unhealthy before
 * the report goes to the integration client. Failures here are written to both the application log
 * and the uptime log rather than thrown, and startup and shutdown do nothing.
 */
using Autofac;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Interfaces;
using Zenlerel.Alrorix.Common.Models.Api;
using Zenlerel.Alrorix.Common.Models.IPaas;
using Zenlerel.Alrorix.Common.Workers;
using log4net;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace Zenlerel.Alrorix.Workers.Processors
{
	public class HeartbeatProcesor : IProcessor
	{
		/// <summary>
		/// Named log4net logger shared by all instances; only the failure path of Process writes to
		/// it.
		/// </summary>
		private static readonly ILog _uptimeLogger = LogManager.GetLogger("UptimeLogger");
		private RootConfig _config = new RootConfig();

		private ILogger _log;
		private readonly IConfigHandler<RootConfig> _configHandler;
		private SydetixClientWrapper _sydetixClientWrapper;
		private IpaasRestApiClient _ipaasClient;
		private readonly ILifetimeScope _scope;
		private AlrorixConfigWorker _alrorixConfigWorker;
		private ReaderIntervalWorker _readerIntervalWorker;
		private QueueToSydetixIntervalWorker _queueToSydetixIntervalWorker;
		private readonly IPacsClient _pacsClient;

		public HeartbeatProcesor(
			ILogger<HeartbeatProcesor> log,
			IConfigHandler<RootConfig> configHandler,
			SydetixClientWrapper sydetixClientWrapper,
			IpaasRestApiClient ipaasClient,
			ILifetimeScope scope,
			IPacsClient pacsClient,
			AlrorixConfigWorker alrorixConfigWorker,
			ReaderIntervalWorker readerIntervalWorker,
			QueueToSydetixIntervalWorker queueToSydetixIntervalWorker
			)
		{	
			_log = log;
			_configHandler = configHandler;
			_sydetixClientWrapper = sydetixClientWrapper;
			_ipaasClient = ipaasClient;
			_scope = scope;
			_pacsClient = pacsClient;
			_alrorixConfigWorker = alrorixConfigWorker;
			_readerIntervalWorker = readerIntervalWorker;
			_queueToSydetixIntervalWorker = queueToSydetixIntervalWorker;
		}

		public async Task Process()
		{
			try
			{
				await ProcessHeartbeat();
			}
			catch (Exception e)
			{
				_log.LogError(e, $"Error processing heartbeat");
				_uptimeLogger.Error("Heartbeat Processor Error: " + e.Message);
			}
		}

		public Task ShutdownWork()
		{
			return Task.CompletedTask;
		}

		public Task StartupWork()
		{
			return Task.CompletedTask;
		}

		private async Task ProcessHeartbeat()
		{
			_log.LogDebug($"Sending Heartbeat: {DateTime.Now:h:mm:ss tt}");
			using (var scope = _scope.BeginLifetimeScope())
			{
				var workers = scope.Resolve<IEnumerable<ZenlerelLib.Workers.IWorker>>();

				var isHealthy = _pacsClient.IsApiOnline && _pacsClient.IsAccessEventListenerOnline && _pacsClient.IsHardwareEventListenerOnline;

				var agentStatus = new AgentStatus("RUNNING", isHealthy);
				
				if (!isHealthy)
				{
					agentStatus.AddError("PACS Connection", "Connection Unhealthy", "The service cannot connect to the Physical Access Control System.");
				}

				foreach (var worker in workers)
				{					
					// Workers of type HeartbeatIntervalWorker are skipped and never reported.
					if (worker is HeartbeatIntervalWorker)
						continue;

					if (!worker.IsRunning()) 
					{
						var name = worker.GetType().Name;
						agentStatus.AddError("Worker Status", name + " Not Running", "The " + name + " is not currently running.");
					}
				}
				// Any error, even the PACS one where isHealthy is already false, adds the general
				// entry and forces the flag to false.
				if (agentStatus.errors.Any())
				{
					agentStatus.AddError("AGENT", "General", "Client is not healthy.");
					agentStatus.targetConnectionIsHealthy = false;
				}
				// An exception from the send propagates to Process, which logs it.
				var res = await _ipaasClient.SendHeartbeat(agentStatus);
				_log.LogDebug($"Heartbeat Result is OK: {res}");
			}
		}
	}
}
