using Lorbenia.Core.Text;
using Lorbenia.Driver.Services;
using Lorbenia.Driver.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Driver;

[Collection("driver")]
public sealed class QueueTests(DriverFixture f)
{
    private sealed class Sink : IJobSink
    {
        public Func<Job, Task> Next = _ => Task.CompletedTask;
        public int Calls;
        public Task Send(Job job, CancellationToken ct) { Calls++; return Next(job); }
    }

    private static (string, int, string, DateTime?) Row(JobQueue queue) =>
        queue.Find("a") is { } j ? (j.State, j.Attempts, j.Reason, j.Next) : default;

    [Fact]
    public void FailedJobsBackOffRetryAndAreKeptOnDisk() => DriverFixture.Aside(dir =>
    {
        // A fixed clock is passed in so each retry time can be checked exactly.
        var now = new DateTime(2026, 12, 10, 9, 0, 0, DateTimeKind.Utc);
        var sink = new Sink { Next = _ => throw new IOException("offline") };
        var queue = new JobQueue(sink, () => now);
        queue.Enqueue("a", "receipt", "raw", [1]);

        queue.Pump(CancellationToken.None).Wait();
        // The first failure keeps the job queued, with its next try 5 s later.
        Assert.Equal(("queued", 1, "offline", now.AddSeconds(5)), Row(queue));
        // Before that time comes, pumping does not call the sink again.
        queue.Pump(CancellationToken.None).Wait();
        Assert.Equal(1, sink.Calls);
        now = now.AddSeconds(5);
        queue.Pump(CancellationToken.None).Wait();
        // The wait is 5 s after the first attempt, 10 s after the second, and 60 s by the ninth.
        Assert.Equal(("queued", 2, "offline", now.AddSeconds(10)), Row(queue));
        Assert.Equal(TimeSpan.FromSeconds(60), JobQueue.Backoff(9));

        // A permanent failure fails the job at once instead of queueing it again.
        sink.Next = _ => throw new PermanentFailure("not_configured");
        now = now.AddMinutes(1);
        queue.Pump(CancellationToken.None).Wait();
        Assert.Equal("failed", queue.Find("a")!.State);
        Assert.Equal(1, queue.Failed);

        sink.Next = _ => Task.CompletedTask;
        queue.Retry("a");
        Assert.Equal(0, queue.Find("a")!.Attempts);
        queue.Pump(CancellationToken.None).Wait();
        // A fresh queue reads the same files, so the printed state was saved to disk.
        Assert.Equal("printed", new JobQueue(sink).Find("a")!.State);
        // Quiet time runs on the injected clock from the last job's activity.
        Assert.False(queue.QuietFor(TimeSpan.FromMinutes(10)));
        now = now.AddMinutes(10);
        Assert.True(queue.QuietFor(TimeSpan.FromMinutes(10)));
    });

    [Fact]
    public void HistoryKeepsTheLastHundredAndInterruptedJobsGoBackInLine() => DriverFixture.Aside(dir =>
    {
        var queue = new JobQueue(new Sink());
        // Five more jobs than History; only the last History are kept.
        for (var i = 0; i < JobQueue.History + 5; i++)
        {
            queue.Enqueue("", "receipt", "raw", [1]);
            queue.Pump(CancellationToken.None).Wait();
        }
        Assert.Equal(JobQueue.History, queue.All.Count);

        // A send that never completes leaves the job printing.
        var stuck = new JobQueue(new Sink { Next = _ => Task.Delay(-1) });
        stuck.Enqueue("b", "kitchen", "raw", [1]);
        _ = stuck.Pump(CancellationToken.None);
        Assert.Equal("printing", stuck.Find("b")!.State);
        // A queue opened on the same files puts an interrupted job back in line.
        Assert.Equal("queued", new JobQueue(new Sink()).Find("b")!.State);
    });

    [Fact]
    public async Task QueueScreenListsRetriesAndRemoves()
    {
        await f.Paired();
        f.UsePrinter("bar");
        var job = Hub.Print.Queue.Enqueue("", "bar", "gdi", [1]);
        var failed = (await Hub.Print.Queue.Settled(job.Id, TimeSpan.FromSeconds(10)))!;
        var screen = new QueueViewModel();
        var row = screen.Jobs.First(j => j.Id == job.Id);
        Assert.Equal((L.T("driver.fn.bar"), L.T("driver.reason.driver_needs_windows_printer"), true),
            (row.Function, row.Reason, row.Bad));

        screen.RetryCommand.Execute(row);
        // A changed Done time shows a new attempt rather than the first failure.
        bool Again() => Hub.Print.Queue.Find(job.Id) is { State: "failed" } j && j.Done != failed.Done;
        for (var i = 0; i < 50 && !Again(); i++) await Task.Delay(100);
        Assert.True(Again(), "a retried job is sent again");
        screen.RemoveCommand.Execute(row);
        Assert.Null(Hub.Print.Queue.Find(job.Id));
    }
}
