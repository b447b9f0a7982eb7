/*
 * Checks that PrintQueue runs one printer's jobs in order, goes on after one of them throws, and
 * runs another printer's jobs without waiting.
 */
using PeltaZa.LPS.Core.Printing.Jobs;

namespace PeltaZa.LPS.Tests;

public class PrintQueueTests
{
    [Fact]
    public async Task Runs_one_printers_jobs_in_order_past_a_failed_one()
    {
        var queue = new PrintQueue();
        var order = new List<int>();
        var release = new TaskCompletionSource();

        var first = queue.Enqueue("net:desk", async () => { await release.Task; order.Add(1); });
        var failed = queue.Enqueue("net:desk", () => { order.Add(2); throw new InvalidOperationException("jam"); });
        var third = queue.Enqueue("net:desk", () => { order.Add(3); return Task.CompletedTask; });
        var other = queue.Enqueue("net:bar", () => { order.Add(4); return Task.CompletedTask; });

        // The first desk job is still blocked here, so finishing the bar job shows that printers
        // have separate queues; the order [4, 1, 2, 3] confirms it.
        await other; // another printer does not wait for this one
        release.SetResult();
        await first;
        await Assert.ThrowsAsync<InvalidOperationException>(() => failed);
        await third;

        Assert.Equal([4, 1, 2, 3], order);
    }
}
