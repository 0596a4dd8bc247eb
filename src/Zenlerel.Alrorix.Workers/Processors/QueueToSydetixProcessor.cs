/*
 * Exports access events and then security events through the client wrapper on each run. Each
 * export has its own try block, so a failure in the first is logged and the second still runs.
 * Neither error reaches the caller, and startup and shutdown do nothing.
 */
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Models.Api;
using Zenlerel.Alrorix.Common.Workers;
using log4net;
using Microsoft.Extensions.Logging;
using Zenlerel.Alrorix.Common.Models.IPaas;

namespace Zenlerel.Alrorix.Workers.Processors
{
	public class QueueToSydetixProcessor : IProcessor
	{
		private static readonly ILog _uptimeLogger = LogManager.GetLogger("UptimeLogger");

		private readonly IConfigHandler<RootConfig> _configHandler;
		private RootConfig _config = new RootConfig();
		private SydetixClientWrapper _sydetixClientWrapper;
		private ILogger _log;

		public QueueToSydetixProcessor(ILogger<QueueToSydetixProcessor> log, IConfigHandler<RootConfig> configHandler, SydetixClientWrapper sydetixClientWrapper)
		{
			_log = log;
			_configHandler = configHandler;
			_sydetixClientWrapper = sydetixClientWrapper;
		}




		public async Task Process()
		{
			_log.LogInformation("Exporting Access Events to IPaas");

			try
			{
				await _sydetixClientWrapper.ProcessAccessEvents();

			}
			catch (Exception e)
			{
				_log.LogError(e, "Error Exporting Ipaas Event Exports");
			}

			// Runs whether or not the access event export above succeeded.
			_log.LogInformation("Exporting Ipaas Security Events");
			try
			{
				await _sydetixClientWrapper.ProcessSecurityEvents();
			}
			catch (Exception e)
			{
				_log.LogError(e, "Error Exporting Ipaas Security Events");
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
	}
}
