// Serial stand-in: a plain replacement for a scale, a serial barcode scanner or a pole display, on one end of a
// pseudo-terminal pair from socat; the till opens the other end as its serial port:
//   socat pty,raw,echo=0,link=/tmp/till-scale pty,raw,echo=0,link=/tmp/dev-scale &
// Usage: SerialStandIn scale <port> [kg=1.250]  answers each "W" request with a stable "ST,GS,+1.250kg" frame;
//                                               a number typed on its input becomes the new weight
//        SerialStandIn scanner <port> [code]    sends the code as one scanned line every 2 s, else each typed line
//        SerialStandIn pole <port> [file]       keeps the two rows the display was last sent in the file (and prints them)
using System.Globalization;
using System.Text;

var (kind, port) = (args[0], args[1]);
var arg = args.Length > 2 ? args[2] : null;
using var device = new FileStream(port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
Console.WriteLine($"{kind} stand-in on {port}");
void Send(string line) { device.Write(Encoding.ASCII.GetBytes(line + "\r\n")); device.Flush(); }

if (kind == "scanner")
{
    while (true)
    {
        var code = arg ?? Console.ReadLine();
        if (code is null) return;
        if (arg is not null) await Task.Delay(2000);
        Send(code);
    }
}

var kg = double.Parse(kind == "scale" ? arg ?? "1.250" : "0", CultureInfo.InvariantCulture);
if (kind == "scale")
    _ = Task.Run(() => { while (Console.ReadLine() is { } typed) double.TryParse(typed, CultureInfo.InvariantCulture, out kg); });
var rows = new[] { "", "" };
var input = new List<byte>();
var buffer = new byte[256];
int n;
while ((n = device.Read(buffer)) > 0)
{
    input.AddRange(buffer[..n]);
    if (kind == "scale")
    {
        // One request a line: "W" asks for the weight.
        int end;
        while ((end = input.IndexOf((byte)'\n')) >= 0)
        {
            var line = Encoding.ASCII.GetString([.. input[..end]]).Trim();
            input.RemoveRange(0, end + 1);
            if (line == "W") Send($"ST,GS,+{kg.ToString("0.000", CultureInfo.InvariantCulture)}kg");
        }
        continue;
    }
    // Pole display: ESC @ resets, FF clears, US $ 1 n moves to row n, followed by the row's 20 characters.
    var changed = false;
    while (input.Count > 0)
    {
        if (input[0] == 0x1B && input.Count >= 2) { input.RemoveRange(0, 2); continue; }
        if (input[0] == 0x0C) { rows = ["", ""]; input.RemoveAt(0); changed = true; continue; }
        if (input[0] == 0x1F && input.Count >= 24)
        {
            rows[Math.Clamp(input[3] - 1, 0, 1)] = Encoding.ASCII.GetString([.. input[4..24]]).TrimEnd();
            input.RemoveRange(0, 24);
            changed = true;
            continue;
        }
        if (input[0] is 0x1B or 0x1F) break;   // a command still arriving
        input.RemoveAt(0);
    }
    if (!changed) continue;
    Console.WriteLine(rows[0] + " | " + rows[1]);
    if (arg is not null) File.WriteAllText(arg, rows[0] + "\n" + rows[1] + "\n");
}
