/*
 * Shows the print queue as rows, turning each Job into display text and flags. The list is rebuilt
 * on the UI thread whenever the queue reports a change. Retry and Remove act on the queue by job
 * id and rely on that same Changed event to refresh the list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using Lorbenia.Core.Text;
using Lorbenia.Driver.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Driver.ViewModels;

/// One queued job as it is shown.
public sealed class JobRow {
    public JobRow(Job job) {
        Id = job.Id;
        Function = L.T("driver.fn." + job.Function);
        State = L.T("driver.job." + job.State);
        // Printed jobs show no reason, and every other state shows its reason text.
        Reason = job.State == "printed" ? "" : Ui.Reason(job.Reason);
        At = job.Created.ToLocalTime().ToString("dd/MM HH:mm:ss");
        Attempts = job.Attempts > 0 ? L.T("driver.job.attempts", job.Attempts) : "";
        Ok = job.State == "printed";
        Bad = job.State == "failed";
        // Retry is offered only for failed and queued jobs.
        CanRetry = job.State is "failed" or "queued";
    }

    public string Id { get; }
    public string Function { get; }
    public string State { get; }
    public string Reason { get; }
    public string At { get; }
    public string Attempts { get; }
    public bool Ok { get; }
    public bool Bad { get; }
    public bool CanRetry { get; }
}

public sealed partial class QueueViewModel : ViewModelBase {
    public ObservableCollection<JobRow> Jobs { get; } = [];

    public QueueViewModel() {
        Reload();
        Hub.Print.Queue.Changed += () => Dispatcher.UIThread.Post(Reload);
    }

    private void Reload() {
        Jobs.Clear();
        // At most the first 100 jobs, in the queue's own order, are shown.
        foreach (var job in Hub.Print.Queue.All.Take(100)) Jobs.Add(new JobRow(job));
        Empty = Jobs.Count == 0;
    }

    [RelayCommand]
    private void Retry(JobRow row) => Hub.Print.Queue.Retry(row.Id);

    [RelayCommand]
    private void Remove(JobRow row) => Hub.Print.Queue.Remove(row.Id);

    [ObservableProperty] private bool empty;
}
