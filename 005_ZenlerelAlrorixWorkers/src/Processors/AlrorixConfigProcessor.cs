using Microsoft.Extensions.Logging;
using Zenlerel.Alrorix.Common.Integrations;
using Zenlerel.Alrorix.Common.Models.Api;

namespace Zenlerel.Alrorix.Workers.Processors
{
	/// <summary>
	/// Fetches the agent configuration from the integration platform and stores it.
	/// </summary>
	public class AlrorixConfigProcessor : IProcessor
	{
		private readonly ILogger _log;
		private readonly IpaasRestApiClient _ipaasClient;
		private readonly SydetixDbClient _dbClient;

		public AlrorixConfigProcessor(ILogger<AlrorixConfigProcessor> log, IpaasRestApiClient ipaasClient, SydetixDbClient dbClient)
		{
			_log = log;
			_ipaasClient = ipaasClient;
			_dbClient = dbClient;
		}

		public async Task Process()
		{
			var config = await _ipaasClient.GetConfig();
			if (config == null)
			{
				_log.LogWarning("No agent configuration received");
				return;
			}

			await _dbClient.SetConfig(config);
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
