// Stand-in for an ESC/POS receipt printer on the network, a device these machines lack. It listens
// on 127.0.0.1 at the port on its command line (9100 by default), reads the ESC/POS it is sent, and
// writes each cut ticket's raster as a PBM image (P4) into the folder on its command line.
//
//   dotnet run --project stubs/EscPosPrinter -- [port] [folder]
using System.Net;
using System.Net.Sockets;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "tickets");
Directory.CreateDirectory(folder);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"ESC/POS printer on 127.0.0.1:{port}, tickets into {folder}");

var printed = 0;
while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    using var received = new MemoryStream();
    await client.GetStream().CopyToAsync(received);

    foreach (var (widthBytes, rows) in Tickets(received.ToArray()))
    {
        var path = Path.Combine(folder, $"ticket-{++printed:D3}.pbm");
        var height = rows.Length / widthBytes;
        using (var file = File.Create(path))
        {
            file.Write(Encoding.ASCII.GetBytes($"P4\n{widthBytes * 8} {height}\n"));
            file.Write(rows);
        }
        Console.WriteLine($"ticket {printed}: {widthBytes * 8} x {height} dots -> {path}");
    }
}

// Splits the stream at each cut (GS V) into tickets, each the rows of its GS v 0 images, one bit a
// dot, 1 for black, as P4 also has them. Feeds, resets and any other byte leave no dots.
static IEnumerable<(int WidthBytes, byte[] Rows)> Tickets(byte[] data)
{
    var rows = new MemoryStream();
    var widthBytes = 0;
    for (var i = 0; i < data.Length;)
    {
        if (data[i] == 0x1D && i + 7 < data.Length && data[i + 1] == 0x76 && data[i + 2] == 0x30)
        {
            widthBytes = data[i + 4] | data[i + 5] << 8;
            var size = widthBytes * (data[i + 6] | data[i + 7] << 8);
            rows.Write(data, i + 8, Math.Min(size, data.Length - i - 8));
            i += 8 + size;
        }
        else if (data[i] == 0x1D && i + 2 < data.Length && data[i + 1] == 0x56)
        {
            // GS V m, with a feed amount n after it for m 65 and 66.
            i += data[i + 2] is 65 or 66 ? 4 : 3;
            if (rows.Length > 0)
                yield return (widthBytes, rows.ToArray());
            rows.SetLength(0);
        }
        else if (data[i] == 0x1B && i + 1 < data.Length)
        {
            // ESC @ resets; ESC d n feeds n lines.
            i += data[i + 1] == 0x64 ? 3 : 2;
        }
        else
        {
            i++;
        }
    }
}
