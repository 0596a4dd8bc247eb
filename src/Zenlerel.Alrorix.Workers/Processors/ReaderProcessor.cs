/*
 * Runs the client wrapper's reader processing on each run, logging any exception with its message
 * rather than passing it on; startup and shutdown are no-ops that complete at once.
 */
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Common.Workers;
using log4net;
using Microsoft.Extensions.Logging;

namespace Zenlerel.Alrorix.Workers.Processors
{
	public class ReaderProcessor : IProcessor
	{
		private static readonly ILog _uptimeLogger = LogManager.GetLogger("UptimeLogger");
		private ILogger _log;
		private readonly IConfigHandler<RootConfig> _configHandler;
		private RootConfig _config = new RootConfig();
		private SydetixClientWrapper _sydetixClientWrapper;

		public ReaderProcessor(ILogger<ReaderProcessor> log, IConfigHandler<RootConfig> configHandler, SydetixClientWrapper sydetixClientWrapper)
		{
			_log = log;
			_configHandler = configHandler;
			_sydetixClientWrapper = sydetixClientWrapper;
		}

		public async Task Process()
		{
			try
			{
				await _sydetixClientWrapper.ProcessReaders();
			}
			catch (Exception e)
			{
				// The message goes in as a structured log value named Message, as well as through
				// the attached exception.
				_log.LogError(e, "Error in ReaderProcessor Process: {Message}", e.Message);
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
