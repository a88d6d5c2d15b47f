using Lorbenia.Core.Text;
using Lorbenia.Driver.Services;
using Lorbenia.Driver.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Driver;

[Collection("driver")]
public sealed class ScreenTests(DriverFixture f)
{
    [Fact]
    public async Task PrintersScreenSavesAPrinterTestsItAndOpensTheDrawer()
    {
        await f.Paired();
        // The first editor is the receipt printer, as the settings check below shows.
        var receipt = new PrintersViewModel().Editors[0];
        receipt.Kind = "network";
        receipt.Target = $"127.0.0.1:{f.PrinterPort}";
        receipt.Width = "58";
        // Each field is saved as soon as it is set, and the width text becomes a number.
        Assert.Equal(("network", $"127.0.0.1:{f.PrinterPort}", 58), (Hub.Settings.Printer("receipt").Kind, Hub.Settings.Printer("receipt").Target, Hub.Settings.Printer("receipt").Width));
        var before = f.Jobs().Length;

        await receipt.TestCommand.ExecuteAsync(null);
        Assert.Equal(L.T("driver.test.ok"), receipt.Message);
        await receipt.OpenCommand.ExecuteAsync(null);
        // The test page prints first and the drawer second.
        var jobs = await f.Printed(before, 2);
        Assert.Equal(2, jobs.Count);
        // The second job is the drawer command.
        Assert.StartsWith("\x1B@\x1Bp", jobs[1]);
    }

    [Fact]
    public async Task LabelsScreenDesignsSearchesAndPrints()
    {
        await f.Paired();
        f.UsePrinter("label");
        var labels = new LabelsViewModel();
        labels.NewCommand.Execute(null);
        labels.Name = "Rak depan";
        labels.AddCommand.Execute("qr");
        labels.SaveCommand.Execute(null);
        var saved = Assert.Single(Hub.Settings.Templates, t => t.Name == "Rak depan");
        // An added element goes last.
        Assert.Equal("qr", saved.Items[^1].Type);
        Assert.Equal(saved.Id, labels.Selected!.Id);
        Assert.Equal(saved.Items.Count, labels.Preview.Items.Count);

        labels.Search = "8991234567895";
        await labels.FindCommand.ExecuteAsync(null);
        var row = Assert.Single(labels.Products);
        Assert.Equal("Rp 25.000", row.Price);
        row.Quantity = 2;
        var before = f.Jobs().Length;
        await labels.PrintCommand.ExecuteAsync(null);
        Assert.Equal(L.T("driver.job.printed"), labels.Message);
        Assert.Contains("Kopi Susu Gula Aren", Assert.Single(await f.Printed(before, 1)));

        // Deletes the selected template, the one just saved.
        labels.DeleteCommand.Execute(null);
        Assert.DoesNotContain(Hub.Settings.Templates, t => t.Name == "Rak depan");
    }
}
