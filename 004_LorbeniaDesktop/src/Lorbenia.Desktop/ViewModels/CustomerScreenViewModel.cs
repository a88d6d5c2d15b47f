using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lorbenia.Core.Pos;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Core.Net;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Desktop.ViewModels;

public sealed record ScreenLine(string Name, string Qty, string Total);

/// <summary>The idle state rotates the outlet's own ad images (URL lists,
/// fetched once — /pos/display). With nothing configured, it stays plain.</summary>
public sealed partial class CustomerScreenViewModel : ObservableObject
{
    public ObservableCollection<ScreenLine> Lines { get; } = [];
    public string Store => Session.Binding?.StoreName ?? "";

    [ObservableProperty] private string total = "";
    [ObservableProperty] private string change = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Promo))] private bool thanks;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasQr), nameof(Promo), nameof(ShowItems))] private Bitmap? qr;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Promo))] private Bitmap? slide;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Promo), nameof(ShowItems))] private bool idle = true;
    [ObservableProperty] private string message = "";
    public bool HasQr => Qr is not null;
    /// <summary>The cart is up but hasn't turned to QRIS yet.</summary>
    public bool ShowItems => !Idle && Qr is null;
    /// <summary>
    /// The promo slide shows only while idle, with no thank-you, no QR and a loaded slide. Every
    /// one of those properties notifies Promo.
    /// </summary>
    public bool Promo => Idle && !Thanks && Qr is null && Slide is not null;

    private readonly DispatcherTimer rotate = new();
    private List<string> images = [];
    private int index;

    public CustomerScreenViewModel()
    {
        rotate.Tick += async (_, _) => await Next();
    }

    /// <summary>Fetch the configured slideshow. Called on open — not at
    /// construction, since opening the secondary window lazily must not make a
    /// network call behind the cashier's back.</summary>
    public async Task Media()
    {
        try
        {
            var d = Json.Obj(await Api.Get("/pos/display"), "display");
            images = Json.Bool(d, "enabled")
                ? (d["images"] as System.Text.Json.Nodes.JsonArray ?? [])
                    .Select(n => n?.ToString() ?? "").Where(u => u.Length > 0).ToList()
                : [];
            Message = Json.Str(d, "message");
            // A missing or out-of-range interval is clamped to 3–120 seconds. For example, 0
            // becomes 3 and 600 becomes 120.
            rotate.Interval = TimeSpan.FromSeconds(
                Math.Clamp(Json.Long(d, "interval_seconds"), 3, 120));
        }
        catch (ApiException) { images = []; }

        // With nothing to rotate, the timer stops and Slide is cleared, so Promo turns false.
        if (images.Count == 0) { rotate.Stop(); Slide = null; return; }
        await Next();
        rotate.Start();
    }

    private async Task Next()
    {
        if (images.Count == 0) return;
        // The index advances before loading, so the first slide shown is images[1] when there are
        // several. The modulo also keeps a stale index in range after a re-fetch shortens the
        // list, e.g. (5 + 1) % 2 = 0.
        index = (index + 1) % images.Count;
        // Keep the current slide on a failed fetch rather than going blank.
        Slide = await ImageCache.Load(images[index], 1600) ?? Slide;
    }

    /// <summary>The cart, as the cashier is building it.</summary>
    public void Show(PosViewModel pos)
    {
        Lines.Clear();
        foreach (var r in pos.Rows)
            Lines.Add(new ScreenLine(r.Line.Name, r.Qty, r.Total));
        Total = pos.TotalText;
        Thanks = false;
        Qr = null;
        // An empty cart counts as idle, so the promo can return.
        Idle = Lines.Count == 0;
        // Store has no backing field, so its change is raised by hand to pick up a new Session
        // binding.
        OnPropertyChanged(nameof(Store));
    }

    /// <summary>The code to pay, shown as a QR with its amount.</summary>
    public void ShowQris(string text, long amount)
    {
        Qr = QrImage.From(text);
        Total = Fmt.Money(amount);
        Thanks = false;
        Idle = false;
    }

    public void Done(Receipt receipt)
    {
        Total = Fmt.Money(receipt.Total);
        Change = Fmt.Money(receipt.Change);
        // Clearing the QR hides it, and Thanks then keeps Promo off even though Idle is false.
        Qr = null;
        Thanks = true;
        Idle = false;
    }
}
