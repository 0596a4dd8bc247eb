/*
 * Schedules a worker's runs at a fixed interval: the first run comes one second after start, and
 * each later run waits the configured number of seconds, converted to the milliseconds the base
 * timer uses.
 */
using Autofac;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;
using Zenlerel.Alrorix.Workers.Processors;
using ZenlerelLib.Workers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Timers;

namespace Zenlerel.Alrorix.Workers.Base
{
	public abstract class IntervalWorkerBase<T> : WorkerBase<T>
	where T : IProcessor
	{
		public IntervalWorkerBase(
			ILogger<IntervalWorkerBase<T>> log,
			IConfigHandler<RootConfig> configHandler,
			ILifetimeScope scope) 
			: base(log, configHandler, scope)
		{
		}

		protected override double GetNextStartTime(bool first = false)
		{
			if (first)
			{
				return 1000;
			}


			// An interval of 30 gives 30000 ms; a null interval makes the product null, so Value
			// throws.
			return (_workerConfig.IntervalInSeconds * 1000).Value; // convert to milliseconds
		}
	}
}
