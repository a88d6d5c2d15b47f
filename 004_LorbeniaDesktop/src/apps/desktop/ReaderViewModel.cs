/*
 * Fetches an article through the chat client, parses its markdown into paragraphs and exposes them
 * as display rows for a reader view. Load drives Loading and Failed, from which Ready is derived;
 * Retry runs Load again and Back invokes the supplied close callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/** One reader paragraph; the bullet rides in the text, the flags drive styling. */
public sealed class PieceRow
{
    public PieceRow(Piece piece)
    {
        // List items get a bullet prefix and other kinds keep their text unchanged; since Kind
        // holds one value, at most one flag is true.
        Shown = piece.Kind == Block.Item ? "•  " + piece.Text : piece.Text;
        Heading = piece.Kind == Block.Heading;
        Code = piece.Kind == Block.Code;
        Quote = piece.Kind == Block.Quote;
    }

    public string Shown { get; }

    public bool Heading { get; }

    public bool Code { get; }

    public bool Quote { get; }
}

/** The browsable reader: prose, not a conversation. */
public sealed partial class ReaderViewModel : ViewModelBase
{
    private readonly ChatClient client;
    private readonly string path;
    private readonly string fallback;
    private readonly Action close;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ready))]
    private bool loading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ready))]
    private bool failed;

    public ObservableCollection<PieceRow> Pieces { get; } = new();

    public ReaderViewModel(ChatClient client, string path, string fallback, Action close)
    {
        this.client = client;
        this.path = path;
        this.fallback = fallback;
        this.close = close;
        // The fallback title shows until an article loads, and it also replaces an empty article
        // title.
        title = fallback;
    }

    public bool Ready => !Loading && !Failed;

    public async Task Load()
    {
        Loading = true;
        Failed = false;
        try
        {
            // Only ApiException is caught: the previous title and pieces stay, and Failed turns
            // true.
            var doc = await client.Article(path);
            Title = doc.Title.Length > 0 ? doc.Title : fallback;
            Pieces.Clear();
            foreach (var piece in Reader.Read(doc.Markdown))
                Pieces.Add(new PieceRow(piece));
        }
        catch (ApiException)
        {
            Failed = true;
        }
        // Reached after success or an ApiException, so Ready becomes true only after a successful
        // load.
        Loading = false;
    }

    [RelayCommand]
    private void Back() => close();

    [RelayCommand]
    private Task Retry() => Load();
}
