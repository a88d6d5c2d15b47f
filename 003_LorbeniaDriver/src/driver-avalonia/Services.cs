using System.Collections.Concurrent;
using System.Text.Json;
using Lorbenia.Hardware;

namespace Lorbenia.Driver.Services;

/// <summary>
/// Durable queue of print jobs for one driver process.
///
/// Entries are written to queue.json through an atomic rename, so a restart
/// loses nothing. Per printer function the driver works jobs in the order they
/// arrived. A failing job is retried with a growing delay; after thirty tries
/// it is marked failed. The most recent hundred printed and failed jobs are kept.
/// </summary>
public sealed class JobQueue
{
    public const int MaxAttempts = 30;
    public const int History = 100;

    private readonly IJobSink sink;
    private readonly Func<DateTime> clock;
    private List<Job> jobs;
    private readonly JsonFile<List<Job>> file = new("queue.json");
    private readonly object gate = new();
    private readonly Dictionary<string, TaskCompletionSource> waiting = new();
    private readonly SemaphoreSlim wake = new(0);
    private readonly HashSet<string> running = [];

    public JobQueue(IJobSink sink, Func<DateTime>? clock = null)
    {
        this.sink = sink;
        this.clock = clock ?? (() => DateTime.UtcNow);
        jobs = file.Load();
        // A crash between persist and send leaves a job in "printing". It was never confirmed, so it goes back to the line.
        for (var i = 0; i < jobs.Count; i++)
            if (jobs[i].State == "printing") jobs[i] = jobs[i] with { State = "queued" };
    }

    public event Action? Changed;

    public IReadOnlyList<Job> All { get { lock (gate) { return [.. jobs.OrderByDescending(j => j.Created)]; } } }
    public int Pending { get { lock (gate) return jobs.Count(j => j.State is "queued" or "printing"); } }
    public int Failed { get { lock (gate) return jobs.Count(j => j.State == "failed"); } }

    /// <summary>True when every job is finished and none was created within <paramref name="span"/>.</summary>
    public bool QuietFor(TimeSpan span)
    {
        lock (gate) return jobs.All(j => (j.State is "printed" or "failed") && j.Created + span <= clock());
    }

    /// <summary>5s after the first failure, doubling with each next one, capped at one minute.</summary>
    public static TimeSpan Backoff(int attempts) =>
        TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, Math.Max(0, attempts - 1))));

    public async Task Run(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Pump is not awaited, so a slow print never holds up this loop. Its faults are
                // only logged. The running set keeps a function from getting a second worker while
                // one is in flight.
                _ = Pump(ct).ContinueWith(t => Log.Write("queue", t.Exception!.ToString()), TaskContinuationOptions.OnlyOnFaulted);
                // The loop wakes on Enqueue or Retry, or after one second at most. A job whose
                // backoff has expired is therefore picked up within about a second.
                try { await wake.WaitAsync(TimeSpan.FromSeconds(1), ct); }
                catch (OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    public Job Enqueue(string id, string function, string kind, byte[] data, IReadOnlyList<string>? warnings = null)
    {
        Job job;
        lock (gate)
        {
            // Enqueue is idempotent by id: a repeated id returns the stored job unchanged, even if
            // the data differs. An empty id gets a fresh GUID.
            if (!string.IsNullOrEmpty(id) && jobs.FirstOrDefault(j => j.Id == id) is { } previous) return previous;
            job = new Job(string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id, function, kind, data, clock(), 0, "queued", "", null, null, warnings);
            jobs.Add(job);
            // Settled waits on this. It completes once the first attempt ends, whether that
            // attempt finished the job or rescheduled it.
            waiting[job.Id] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Persist();
        }
        // These run outside the lock, so handlers run without holding the queue's gate.
        Changed?.Invoke();
        wake.Release();
        return job;
    }

    public Job? Find(string id) { lock (gate) return jobs.FirstOrDefault(j => j.Id == id); }

    /// <summary>
    /// Waits up to <paramref name="limit"/> for the job's first attempt to
    /// finish, then returns the job as it stands.
    /// </summary>
    public async Task<Job?> Settled(string id, TimeSpan limit)
    {
        Task? done;
        // There is no waiter for an unknown id, for a job loaded from disk, or once the first
        // attempt has ended. In those cases the current job is returned at once.
        lock (gate) done = waiting.GetValueOrDefault(id)?.Task;
        if (done is not null)
            try { await done.WaitAsync(limit); }
            catch (TimeoutException) { }
        return Find(id);
    }

    public void Retry(string id)
    {
        // Resetting Attempts gives the job the full thirty tries again. No waiter is recreated, so
        // Settled returns at once for it.
        Update(id, j => j with { State = "queued", Attempts = 0, Next = null, Reason = "", Done = null }, notify: true);
        wake.Release();
    }

    public void Remove(string id)
    {
        lock (gate) { jobs.RemoveAll(j => j.Id == id); Persist(); }
        Changed?.Invoke();
    }

    /// <summary>Starts a worker for every function that has work waiting and no worker yet.</summary>
    public async Task Pump(CancellationToken ct)
    {
        List<Job> queued;
        lock (gate)
        {
            var now = clock();
            // Only the oldest queued job per function is considered. If that job is not due yet,
            // the whole function waits, so newer jobs never overtake it.
            queued = jobs.Where(j => j.State == "queued" && !running.Contains(j.Function))
                .GroupBy(j => j.Function).Select(g => g.OrderBy(j => j.Created).First())
                .Where(j => j.Next is null || j.Next <= now).ToList();
            // Claiming functions under the same lock stops a concurrent Pump from starting a
            // second worker for them.
            foreach (var job in queued) running.Add(job.Function);
        }
        await Task.WhenAll(queued.Select(j => Attempt(j, ct)));
    }

    private async Task Attempt(Job job, CancellationToken ct)
    {
        try
        {
            // Persisting "printing" before the send means a crash is recovered at start-up.
            Update(job.Id, j => j with { State = "printing" }, notify: false);
            await sink.Send(job, ct);
            // Printed: the document itself is no longer needed.
            Finish(job.Id, j => j with { State = "printed", Done = clock(), Data = null, Reason = "" });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutting down: whatever the printer did is unknown, so the job waits for the next start-up.
            Update(job.Id, j => j with { State = "queued" }, notify: false);
        }
        catch (PermanentFailure ex)
        {
            // A permanent failure skips the retries, and its Code becomes the reason.
            Finish(job.Id, j => j with { State = "failed", Done = clock(), Reason = ex.Code, Attempts = j.Attempts + 1 });
        }
        catch (Exception ex)
        {
            Log.Write("queue", $"{job.Function} {job.Id}: {ex.Message}");
            // The count comes from the snapshot taken in Pump. With the backoff, attempts 1, 2, 3,
            // 4 wait 5, 10, 20 and 40s; from the fifth on, the wait is 60s.
            var attempts = job.Attempts + 1;
            if (attempts >= MaxAttempts)
                Finish(job.Id, j => j with { State = "failed", Done = clock(), Reason = ex.Message, Attempts = attempts });
            else
            {
                Update(job.Id, j => j with { State = "queued", Reason = ex.Message, Attempts = attempts, Next = clock() + Backoff(attempts) }, notify: true);
                // The waiter is released after the first failure, so a Settled caller sees the
                // reason without sitting through every retry.
                Settle(job.Id);
            }
        }
        finally { lock (gate) running.Remove(job.Function); }
    }

    /// <summary>
    /// Removing the waiter means only the first completion is signalled.
    /// </summary>
    private void Settle(string id) { lock (gate) if (waiting.Remove(id, out var t)) t.TrySetResult(); }

    private void Update(string id, Func<Job, Job> change, bool notify)
    {
        lock (gate)
        {
            var i = jobs.FindIndex(j => j.Id == id);
            if (i < 0) return;
            jobs[i] = change(jobs[i]);
            Persist();
        }
        if (notify) Changed?.Invoke();
    }

    private void Finish(string id, Func<Job, Job> change)
    {
        Update(id, change, notify: false);
        lock (gate)
        {
            // Only the newest History finished jobs, ordered by Done, are kept. Queued and
            // printing jobs are never trimmed.
            var finished = jobs.Where(j => j.State is "printed" or "failed").OrderByDescending(j => j.Done).Skip(History).Select(j => j.Id).ToHashSet();
            if (finished.Count > 0) { jobs.RemoveAll(j => finished.Contains(j.Id)); Persist(); }
        }
        Settle(id);
        Changed?.Invoke();
    }

    private void Persist() => file.Save(jobs);
}

/// <summary>A serial device's port and baud rate.</summary>
public sealed record DevicePort(string Port = "", int Baud = 9600);
