// Printer stand-in: a plain replacement for a receipt, kitchen or label printer on a raw TCP port
// (JetDirect, 9100), so that printing runs without a printer. Each connection is a job; its bytes
// are kept in a file of the jobs folder. A connection that opens with an ESC/POS real-time status
// query (DLE EOT n) is the status probe: each query is answered "online, paper present".
// Usage: PrinterStandIn [port=9100] [folder=./prints]
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "prints");
Directory.CreateDirectory(folder);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"printer stand-in on 127.0.0.1:{port}, jobs in {folder}");
var jobs = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            var stream = client.GetStream();
            var data = new MemoryStream();
            var buffer = new byte[8192];
            var status = false;
            try
            {
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                {
                    if (data.Length == 0 && n >= 2 && buffer[0] == 0x10 && buffer[1] == 0x04) status = true;
                    if (!status) { data.Write(buffer, 0, n); continue; }
                    // DLE EOT 1: printer status (online); DLE EOT 4: roll paper sensor (paper present).
                    var answer = new List<byte>();
                    for (var i = 0; i + 2 < n; i++)
                        if (buffer[i] == 0x10 && buffer[i + 1] == 0x04) answer.Add(buffer[i + 2] == 4 ? (byte)0x12 : (byte)0x16);
                    await stream.WriteAsync(answer.ToArray());
                }
            }
            catch (IOException) { }
            if (status || data.Length == 0) return;
            var file = Path.Combine(folder, $"job-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref jobs):0000}.bin");
            // Written aside and moved in whole, so a reader of the folder never sees a job half written.
            var part = Path.GetTempFileName();
            await File.WriteAllBytesAsync(part, data.ToArray());
            File.Move(part, file);
            Console.WriteLine($"job of {data.Length} bytes -> {file}");
        }
    });
}
