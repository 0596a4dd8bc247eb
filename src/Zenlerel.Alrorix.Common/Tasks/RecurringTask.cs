/*
 * Runs an action once when Start is called, then again on every timer tick, logging each run. An
 * exception from the action is logged and ends the task through Destroy. Destroy cancels the
 * shared token source, stops the timer and marks the task inactive. Ticks that fire after
 * cancellation throw before running the action.
 */
using System.Reflection;
using System.Timers;
using log4net;
using Zenlerel.Alrorix.Common;
using Timer = System.Timers.Timer;

namespace Zenlerel.Alrorix.Common.Tasks;

public class RecurringTask
{
    private static readonly ILog log = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);
    private Timer timer = null!;
    private Action action = null!;
    private CancellationTokenSource parentTokenSource = null!;
    private string name = "";
    private bool active = true;

    public RecurringTask(string name, Action action, CancellationTokenSource tokenSource, int frequencyInSeconds = 60)
    {
        this.name = name;
        // The timer interval is in milliseconds, so the default of 60 seconds gives 60000.
        timer = new Timer(frequencyInSeconds * 1000);
        timer.Elapsed += Timer_Elapsed;
        parentTokenSource = tokenSource;
        this.action = action;
    }

    ~RecurringTask()
    {
        if (timer != null)
        {
            timer.Stop();
            timer.Elapsed -= Timer_Elapsed;
        }
    }

    public void Start()
    {        

        log.Debug($"{name} -> Execute Action Upon Start at " + DateTime.Now.ToString("h:mm:ss tt"));
        Exec();
        
        // A failed first run has ended the task, so the timer is started only while it is active.
        if (active)
        {
            timer?.Start();
        }
    }

    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        // Once the shared token is cancelled, each later tick throws here instead of running the
        // action.
        parentTokenSource.Token.ThrowIfCancellationRequested();

        log.Debug($"{name} -> Execute Action Upon Timer Elapsed at " + DateTime.Now.ToString("h:mm:ss tt"));
        Exec();        
    }

    private void Exec()
    {
        try
        {
            action.Invoke();
        }
        catch (Exception e)
        {
            log.Error("Critical error on " + name + " task" , e);            
            Destroy();
        }
    }

    public bool IsActive() => active;

    public void Destroy()
    {
        // This cancels the caller's token source, so one failing task also signals everything else
        // that shares it.
        parentTokenSource.Cancel();
        timer?.Stop();
        active = false;
    }

}
