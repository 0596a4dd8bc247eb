/*
 * Runs one configuration refresh per call: it fetches from the API, stores the result through the
 * database client, then applies the filter list to the PACS client. The startup and shutdown hooks
 * do nothing.
 */
using Microsoft.Extensions.Logging;
using Zenlerel.Alrorix.Common.Integrations;
using Zenlerel.Alrorix.Common.Models.Api;
using Zenlerel.Alrorix.Export.Pacs.Ccure9000;

namespace Zenlerel.Alrorix.Workers.Processors
{
	/// <summary>
	/// Fetches the agent configuration from the integration platform, stores it and hands its
	/// event filter to the CCure client.
	/// </summary>
	public class AlrorixConfigProcessor : IProcessor
	{
		private readonly ILogger _log;
		private readonly IpaasRestApiClient _ipaasClient;
		private readonly SydetixDbClient _dbClient;
		private readonly CCureClient _pacsClient;

		public AlrorixConfigProcessor(ILogger<AlrorixConfigProcessor> log, IpaasRestApiClient ipaasClient, SydetixDbClient dbClient, CCureClient pacsClient)
		{
			_log = log;
			_ipaasClient = ipaasClient;
			_dbClient = dbClient;
			_pacsClient = pacsClient;
		}

		public async Task Process()
		{
			var config = await _ipaasClient.GetConfig();
			// A null from GetConfig covers any failure or non-200 reply. Returning here keeps the
			// stored configuration and the current filter.
			if (config == null)
			{
				_log.LogWarning("No agent configuration received");
				return;
			}

			await _dbClient.SetConfig(config);
			// Assigned only after SetConfig completes, so if storing throws, the old filter stays
			// in place.
			_pacsClient.HardwareEventFilter = config.filterEvents;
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
