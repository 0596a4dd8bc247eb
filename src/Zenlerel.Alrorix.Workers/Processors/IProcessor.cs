namespace Zenlerel.Alrorix.Workers.Processors
{
	/// <summary>
	/// The work a worker runs: once when it starts, on each run, and once when it stops.
	/// </summary>
	public interface IProcessor
	{
		Task Process();
		Task StartupWork();
		Task ShutdownWork();
	}
}
