using System.Collections.Generic;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// How serials are asked for when selling an item: how many of them,
/// which ones are already taken, and what to type back to confirm one.
/// </summary>
/// <param name="Need">
/// The number of serials to pick for the line being added, or
/// <c>null</c> when no fixed number is asked for.
/// </param>
/// <param name="Open">
/// Whether the cashier may pick among serials.
/// </param>
/// <param name="Taken">The serials already taken.</param>
/// <param name="Confirm">
/// The phrase to type back to confirm a serial; <c>null</c> when no
/// confirmation is needed.
/// </param>
public sealed record SerialRules(
    int? Need,
    bool Open,
    IReadOnlySet<string> Taken,
    string? Confirm);
