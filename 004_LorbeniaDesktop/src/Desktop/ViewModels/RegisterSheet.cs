/*
 * Reads the opening drawer amount, converts it to minor units and asks the PosViewModel to open
 * the register. Any message that comes back is shown as Error.
 */
using System;
using System.Threading.Tasks;
using Lorbenia.Core.Text;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Drawer closed, nothing rings: the sheet the cashier opens
/// the day from.</summary>
public sealed partial class RegisterSheet : ObservableObject
{
    public RegisterSheet(PosViewModel pos) { this.pos = pos; opening = ""; error = ""; }

    private PosViewModel pos;

    [ObservableProperty]
    private string opening;
    [ObservableProperty]
    private string error;
    [ObservableProperty]
    private bool busy;

    [RelayCommand]
    private async Task Open()
    {
        long minor;
        // Blank or whitespace-only input opens with 0. A format or overflow failure sets the
        // localized amount error and returns without calling the POS.
        try { minor = Opening.Trim().Length == 0 ? 0 : Settings.ParseMinor(Opening); }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        { Error = L.T("pos.err.amount"); return; }
        Busy = true;
        // A null result means success and clears Error. Busy stays set for as long as the call is
        // awaited.
        var err = await pos.OpenRegister(minor);
        Error = err ?? "";
        Busy = false;
    }
}
