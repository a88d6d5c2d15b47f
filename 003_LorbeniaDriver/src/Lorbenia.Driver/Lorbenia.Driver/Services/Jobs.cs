using Lorbenia.Hardware;

namespace Lorbenia.Driver.Services;

/// <summary>Where the queue hands each job to be printed.</summary>
public interface IJobSink
{
    Task Send(Job job, CancellationToken ct);
}

/// <summary>A label job drawn by the Windows printer driver rather than sent as printer language.</summary>
public sealed record GdiJob(LabelTemplate Template, IReadOnlyList<LabelItem> Items);
