/*
 * Tests AsyncPriorityQueue on its own. Items come out by priority, with arrival order kept among
 * equal priorities. The tests also cover removal, a Dequeue that waits for the next item,
 * per-priority counts read while another thread writes, and a JSON round trip of typed requests.
 */
using MauiRouteApp.Datatier.Messages;
using Xunit;

namespace MauiRouteApp.Tests;

public class QueueRulesTests
{
    [Fact]
    public async Task HigherPrioritiesComeFirstAndEqualOnesKeepTheirOrder()
    {
        var queue = new AsyncPriorityQueue<string>();
        queue.Enqueue("other", 0);
        queue.Enqueue("track", 100);
        queue.Enqueue("photo", 200);
        queue.Enqueue("other2", 0);

        // other and other2 both have priority 0 and keep their arrival order behind the higher
        // ones.
        Assert.Equal(new[] { "photo", "track", "other", "other2" }, queue.ToArray());
        Assert.Equal("photo", await queue.Peek());
        // Peek leaves photo at the head; Remove takes track out from the middle.
        Assert.True(queue.Remove("track"));
        Assert.Equal("photo", await queue.Dequeue());
        Assert.Equal(new[] { "other", "other2" }, queue.ToArray());
    }

    [Fact]
    public async Task AWaitingDequeueGetsTheNextEnqueuedItem()
    {
        var queue = new AsyncPriorityQueue<string>();
        // Dequeue on an empty queue returns a pending task; the next Enqueue goes straight to it
        // and leaves Count at 0.
        var waiting = queue.Dequeue();
        Assert.False(waiting.IsCompleted);

        queue.Enqueue("late", 0);

        Assert.Equal("late", await waiting);
        Assert.Equal(0, queue.Count);
    }

    [Fact]
    public async Task AnItemQueuedTwiceKeepsItsPriorityUntilItsLastCopyLeaves()
    {
        var queue = new AsyncPriorityQueue<string>();
        // Three copies at priority 5: Remove takes one and Dequeue another, so one is left.
        for (var i = 0; i < 3; i++) queue.Enqueue("twice", 5);
        Assert.True(queue.Remove("twice"));
        Assert.Equal("twice", await queue.Dequeue());

        queue.Enqueue("next", 0);

        Assert.Equal(new[] { "twice", "next" }, queue.ToArray());
        // The remaining copy still reports priority 5 and sorts ahead of next at 0.
        Assert.Equal(5, queue.GetPriority("twice"));
    }

    [Fact]
    public void PriorityCountsCanBeReadWhileAnotherThreadQueues()
    {
        var queue = new AsyncPriorityQueue<int>();
        // These 1000 items at priority 1 never change while the writer adds and removes items at
        // priority 0, so every read must give exactly 1000.
        for (var i = 0; i < 1000; i++) queue.Enqueue(i, 1);
        var writer = Task.Run(() =>
        {
            for (var i = 1000; i < 50000; i++) { queue.Enqueue(i, 0); queue.Remove(i); }
        });

        while (!writer.IsCompleted) Assert.Equal(1000, queue.GetCountWithPriority(1));
        // Rethrows, as an AggregateException, anything the writer threw.
        writer.Wait();
    }

    [Fact]
    public void RequestsRoundTripThroughJsonWithTheirTypesAndPriorities()
    {
        var queue = new AsyncPriorityQueue<Request>();
        var endRoute = new EndRouteRequest { route_id = "r1" };
        var trackPoints = new SubmitTrackPointsRequest { route_id = "r1" };
        queue.Enqueue(endRoute, 0);
        queue.Enqueue(trackPoints, 100);

        var restored = new AsyncPriorityQueue<Request>();
        // ToJson and FromJson rebuild each request as its concrete type, with its priority.
        restored.FromJson(queue.ToJson());

        var items = restored.ToArray();
        // Track points at 100 come back first although they were queued second.
        var restoredTrackPoints = Assert.IsType<SubmitTrackPointsRequest>(items[0]);
        var restoredEndRoute = Assert.IsType<EndRouteRequest>(items[1]);
        Assert.Equal(100, restored.GetPriority(restoredTrackPoints));
        Assert.Equal(endRoute.requestID, restoredEndRoute.requestID);
        Assert.Equal("r1", restoredEndRoute.route_id);
        Assert.Equal(Datatier.Command.endRoute, restoredEndRoute.Command);
    }
}
