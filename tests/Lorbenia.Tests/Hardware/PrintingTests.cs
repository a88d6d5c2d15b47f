using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Lorbenia.Core.Pos;
using Lorbenia.Hardware;
using Xunit;

namespace Lorbenia.Tests.Hardware;

public class PrintingTests
{
    static Receipt Sale(string method) => new("Toko Maju", "Cabang Utama", "Jl. Merdeka 1", "021-555", "Sampai jumpa", "TM-000042",
        "2026-12-10 10:00", "Ani", "", "",
        [new ReceiptLine("Kopi Susu Gula Aren", 2, "", 18000, 36000, 0, "", [new ReceiptMod("Extra shot", 5000)], Serials: ["IMEI351234560001"])],
        36000, 0, 0, 0, 36000, 50000, 14000, [new ReceiptPayment(method, 50000)], "IDR", false);

    /// <summary>
    /// "N0" under the invariant culture groups with commas, e.g. 5000 gives "Rp5,000".
    /// </summary>
    static string Money(long v) => "Rp" + v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns -1 when the sequence is absent.
    /// </summary>
    static int Find(byte[] data, params byte[] seq) => data.AsSpan().IndexOf(seq);

    [Fact]
    public void ReceiptRendersTextLogoCutAndDrawerKick()
    {
        var logo = new ReceiptLogo([0xFF, 0x00, 0x81, 0x7E], 2, 2);
        var style = new ReceiptStyle(new JsonObject { ["paper_size"] = "58" }, Logo: logo);
        var printer = new ReceiptPrinter(new PrinterConfig("network", "127.0.0.1", 58));
        var bytes = printer.Render(Sale("cash"), Money, style, firstPrint: true);
        var text = Encoding.ASCII.GetString(bytes);

        // ESC @ resets the printer before anything else.
        Assert.Equal(0, Find(bytes, 0x1B, 0x40));
        // GS v 0 raster: mode 0, 2 bytes per row, 2 rows, then the logo's four bytes as given.
        Assert.True(Find(bytes, 0x1D, 0x76, 0x30, 0x00, 2, 0, 2, 0, 0xFF, 0x00, 0x81, 0x7E) > 0);
        Assert.Contains("TM-000042", text);
        Assert.Contains("    SN IMEI351234560001\n", text);
        // 58 mm rows are 32 columns, the amount on the right edge.
        Assert.Contains("\n  + Extra shot" + new string(' ', 32 - 14 - 7) + "Rp5,000\n", text);
        // ESC p 0: the drawer pulse, sent only on the first print of a cash sale.
        Assert.True(Find(bytes, 0x1B, 0x70, 0x00) > 0);
        // GS V 66 0, feed and cut, is always the last four bytes.
        Assert.Equal([0x1D, 0x56, 0x42, 0x00], bytes[^4..]);

        // A reprint, or a card sale, leaves the drawer shut; 76 mm impact printers get no raster.
        Assert.Equal(-1, Find(printer.Render(Sale("cash"), Money, style), 0x1B, 0x70));
        Assert.Equal(-1, Find(printer.Render(Sale("card"), Money, style, true), 0x1B, 0x70));
        var impact = new ReceiptPrinter(new PrinterConfig("network", "127.0.0.1", 76)).Render(Sale("cash"), Money, style with { Fields = [] });
        Assert.Equal(-1, Find(impact, 0x1D, 0x76, 0x30));
    }

    [Fact]
    public void RowsAndWrapKeepToTheColumns()
    {
        Assert.Equal(["Cafe Creme a", "la maison", "tres bon"], EscPos.Wrap("Café Crème à la maison\ntrès bon", 12));
        Assert.Equal(["abcdefgh", "ij"], EscPos.Wrap("abcdefghij", 8));
        var row = Encoding.ASCII.GetString(new EscPos(58).Size(2, 2).Row("Total belanja hari ini", "Rp100").Build());
        Assert.Equal("\x1D!\x11Total belanja\nhari ini\n           Rp100\n", row);
    }

    [Fact]
    public async Task PrintsOverTheNetworkAndReadsItsStatus()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The host may carry its port as "host:port".
        var config = new PrinterConfig("network", $"127.0.0.1:{port}", 80);

        var job = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var into = new MemoryStream();
            // CopyToAsync ends only when the printer side closes the connection, so the job holds
            // everything that was sent.
            await client.GetStream().CopyToAsync(into);
            return into.ToArray();
        });
        await new ReceiptPrinter(config).OpenDrawer();
        // Opening the drawer sends the kick bytes and nothing else.
        Assert.Equal(ReceiptRenderer.Kick(), await job);

        // A status query: DLE EOT 1 and 4, answered with paper out.
        var status = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            // Two three-byte queries, DLE EOT 1 then DLE EOT 4.
            var query = new byte[6];
            await client.GetStream().ReadExactlyAsync(query);
            // One status byte per query. The second one reads as paper out.
            await client.GetStream().WriteAsync(new byte[] { 0x16, 0x72 });
            return query;
        });
        Assert.Equal(PrinterState.PaperOut, await PrinterProbe.Check(config, otherJobProgressed: true));
        Assert.Equal([0x10, 0x04, 0x01, 0x10, 0x04, 0x04], await status);

        listener.Stop();
        // With the listener stopped, the connection is refused. The probe reports Offline, and a
        // test print throws.
        Assert.Equal(PrinterState.Offline, await PrinterProbe.Check(config, otherJobProgressed: true));
        await Assert.ThrowsAsync<HardwareException>(() => new ReceiptPrinter(config).TestPrint());
    }
}
