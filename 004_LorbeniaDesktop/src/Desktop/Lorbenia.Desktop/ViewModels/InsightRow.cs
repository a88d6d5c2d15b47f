/*
 * Immutable row pairing a title and detail text with an integer tone.
 */
namespace Lorbenia.Desktop.ViewModels;

public sealed record InsightRow(string Title, string Detail, int Tone);
