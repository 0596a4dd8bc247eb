/*
 * Checks RecurringTask's lifecycle. Start runs the action once right away, and ticks repeat it
 * every second. The third run throws, which ends the task and cancels the token it was given.
 */
using Xunit;
using Zenlerel.Alrorix.Common.Tasks;

namespace Zenlerel.Alrorix.Tests;

/// <summary>RecurringTask.</summary>
public class RecurringTaskTests
{
    [Fact]
    public async Task Runs_at_start_and_on_each_tick_until_a_run_fails_and_then_cancels_its_token()
    {
        var runs = 0;
        using var token = new CancellationTokenSource();
        var task = new RecurringTask("test", () =>
        {
            if (++runs == 3)
            {
                throw new InvalidOperationException("third run fails");
            }
        }, token, frequencyInSeconds: 1);

        task.Start();
        Assert.Equal(1, runs);
        Assert.True(task.IsActive());

        await Harness.Until(() => !task.IsActive(), 10);
        Assert.True(token.IsCancellationRequested);
        // Waiting past one more interval shows that no run follows the failure, because the count
        // stays at 3.
        await Task.Delay(1500);
        Assert.Equal(3, runs);
    }
}
