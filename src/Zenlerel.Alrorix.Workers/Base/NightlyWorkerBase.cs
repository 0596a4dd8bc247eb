/*
 * Schedules a worker once a day at the configured time of day, giving the base timer the
 * milliseconds until the next such moment; the first-run flag changes nothing.
 */
using Autofac;
using ZenlerelLib.Workers;
using Zenlerel.Alrorix.Workers.Processors;
using Microsoft.Extensions.Logging;
using System.Timers;
using Zenlerel.Alrorix.Common.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;

namespace Zenlerel.Alrorix.Workers.Base
{
	public abstract class NightlyWorkerBase<T> : WorkerBase<T>
	where T : IProcessor
	{
		public NightlyWorkerBase(
			ILogger<NightlyWorkerBase<T>> log,
			IConfigHandler<RootConfig> configHandler,
			ILifetimeScope scope) 
			: base(log, configHandler, scope)
		{
		}
		protected override double GetNextStartTime(bool first=false)
		{
			var nextRun = DateTime.Now.Date.Add(_workerConfig.RunTime.Value.TimeOfDay);
			// At 23:00 with a run time of 02:00, today's 02:00 has passed, so the run moves to
			// tomorrow, three hours away.
			if(nextRun < DateTime.Now)
			{
				nextRun = nextRun.AddDays(1);
			}
			_log.LogInformation($"I'll be back. Next run time is @ '{nextRun}' ...");
			return (nextRun - DateTime.Now).TotalMilliseconds;
		}
	}
}
